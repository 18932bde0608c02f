using System;
using System.IO;
using System.Xml;

namespace Quamelor
{
	/// <summary>
	/// Login module "PWFILE": the user logs in with a password from the file Passwords.config in the
	/// server's folder, <passwords><user name="..." password="..."/></passwords>.
	/// </summary>
	public class PasswordFileLoginModule : PasswordLoginModule
	{
		public PasswordFileLoginModule(LoginModule module) : base(module) {}

		public override string ModuleID
		{
			get { return PasswordFile; }
		}

		protected override string CheckPassword(ref string username, string password)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(Settings.Path, "Passwords.config"));
			foreach (XmlNode node in doc.DocumentElement.SelectNodes("user"))
			{
				if (node.Attributes["name"] != null && node.Attributes["name"].Value == username)
				{
					if (node.Attributes["password"] != null && node.Attributes["password"].Value == password)
					{
						return null;
					}
					return GetLocalString("Rejected");
				}
			}
			return string.Format(GetLocalString("User doesn't exist"), username);
		}
	}
}
