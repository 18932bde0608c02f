// Stand-in for the ObjectPickerHelper COM library (the Windows directory object picker): a plain
// dialog that lists the users, groups or computer of this machine (from /etc/passwd and
// /etc/group), as the filter flags ask, and hands back the picked ones as WinNT:// entries.
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace ObjectPickerHelper
{
	public enum CADDSOPOptions : uint
	{
		DSOP_FLAG_MULTISELECT = 0x1
	}

	public class CADObjectInfo
	{
		public string ADPath;
		public string Name;
	}

	public class CADObjectColl : IEnumerable
	{
		internal ArrayList items = new ArrayList();

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public interface CADObjectPicker
	{
		uint ScopeFlags { get; set; }
		uint ScopeTypeFlags { get; set; }
		uint UplevelFilterFlags_Both { get; set; }
		uint UplevelFilterFlags_Mixed { get; set; }
		uint UplevelFilterFlags_Native { get; set; }
		uint DownLevelFilterFlags { get; set; }
		uint InitInfo_OptionFlags { get; set; }
		object ADObjectsColl { get; }
		void InvokeDialog(int hwnd);
	}

	public class CADObjectPickerClass : CADObjectPicker
	{
		public uint ScopeFlags { get; set; }
		public uint ScopeTypeFlags { get; set; }
		public uint UplevelFilterFlags_Both { get; set; }
		public uint UplevelFilterFlags_Mixed { get; set; }
		public uint UplevelFilterFlags_Native { get; set; }
		public uint DownLevelFilterFlags { get; set; }
		public uint InitInfo_OptionFlags { get; set; }

		private CADObjectColl picked = new CADObjectColl();

		public object ADObjectsColl
		{
			get { return picked; }
		}

		private static void AddNames(ListBox list, string file)
		{
			foreach (string line in File.ReadAllLines(file))
				if (line.IndexOf(':') > 0)
					list.Items.Add(line.Substring(0, line.IndexOf(':')));
		}

		/// <summary>
		/// Shows the picker over the window hwnd; the picked objects are then in ADObjectsColl
		/// (none when it is cancelled).
		/// </summary>
		public void InvokeDialog(int hwnd)
		{
			uint both = UplevelFilterFlags_Both | UplevelFilterFlags_Mixed | UplevelFilterFlags_Native;
			Form dialog = new Form();
			dialog.Text = "Select Users, Computers, or Groups";
			dialog.Size = new System.Drawing.Size(320, 300);
			ListBox list = new ListBox();
			list.Dock = DockStyle.Fill;
			list.SelectionMode = (InitInfo_OptionFlags & (uint)CADDSOPOptions.DSOP_FLAG_MULTISELECT) != 0 ? SelectionMode.MultiExtended : SelectionMode.One;
			// Windows filter flags: users 0x2 (downlevel 0x1), groups 0x4 (downlevel 0x2, 0x4), computers 0x800 (downlevel 0x8).
			if ((both & 0x2) != 0 || (DownLevelFilterFlags & 0x1) != 0)
				AddNames(list, "/etc/passwd");
			if ((both & 0x4) != 0 || (DownLevelFilterFlags & 0x6) != 0)
				AddNames(list, "/etc/group");
			if ((both & 0x800) != 0 || (DownLevelFilterFlags & 0x8) != 0)
				list.Items.Add(Environment.MachineName);
			Button ok = new Button();
			ok.Text = "OK";
			ok.Dock = DockStyle.Bottom;
			ok.DialogResult = DialogResult.OK;
			dialog.Controls.Add(list);
			dialog.Controls.Add(ok);
			dialog.AcceptButton = ok;
			picked = new CADObjectColl();
			if (dialog.ShowDialog(Control.FromHandle(new IntPtr(hwnd))) == DialogResult.OK)
			{
				foreach (string name in list.SelectedItems)
				{
					CADObjectInfo info = new CADObjectInfo();
					info.Name = name;
					info.ADPath = "WinNT://" + Environment.MachineName + "/" + name;
					picked.items.Add(info);
				}
			}
			dialog.Dispose();
		}
	}
}
