using System;
using System.Windows.Forms;

namespace GalriVio {
	/// <summary>
	/// This class is used to store Commands. It inherits from MenuItem so it can be used in menus directly.
	/// </summary>
	public class Command : MenuItem {
		public const String typeCancel="cancel";
		public const String typeSelect="select";
		public const String typeDelete="delete";
		public const String typeMenu="menu";

		public String Url=null;
		public String Status="";
		public String ContextID=null;
		public String PostData=null;
		public String Confirm=null;
		public String Type="";
		public ListView refererList=null;

		public Command() {
		}
		/// <summary>
		/// Does this command cancel the current screen (go back)?
		/// </summary>
		public bool IsCancel() {
			return Type == typeCancel;
		}
		/// <summary>
		/// Is this a command to use the context parameters passed to a screen?
		/// </summary>
		public bool IsContext() {
			return ContextID!=null;
		}
		/// <summary>
		/// Clone a Command
		/// </summary>
		public Command Clone() {
			Command cloneCommand = new Command();
			cloneCommand.Text = this.Text;
			cloneCommand.Status = this.Status;
			cloneCommand.Url = this.Url;
			cloneCommand.ContextID = this.ContextID;
			cloneCommand.PostData = this.PostData;
			cloneCommand.Confirm = this.Confirm;
			cloneCommand.Type = this.Type;
			cloneCommand.refererList = this.refererList;
			return cloneCommand;
		}
	}
}
