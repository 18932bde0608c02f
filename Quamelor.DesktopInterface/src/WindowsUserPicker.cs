#pragma warning disable 1591

using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Quamelor.DesktopInterface
{
	public class WindowsUserPicker
	{
		public WindowsUserPicker()
		{
		}

		public delegate void AddUsersDelegate(string[] users);

		/// <summary>
		/// Set by ShowObjectPickerDialog. doAddUsers shows its warnings over this form.
		/// </summary>
		private Form form;
		public event AddUsersDelegate UsersAdded;	

		/// <summary>
		/// Given to BeginInvoke as the callback, with the delegate as state, so the same delegate
		/// is recovered here for EndInvoke. EndInvoke rethrows any exception that escaped
		/// doAddUsers.
		/// </summary>
		public void DoAddUsersCallback(IAsyncResult ar)
		{
			DoAddUsersDelegate del = (DoAddUsersDelegate) ar.AsyncState;
			del.EndInvoke(ar);
		}

		public delegate void DoAddUsersDelegate(ObjectPickerHelper.CADObjectColl coll);
		
		private void doAddUsers(ObjectPickerHelper.CADObjectColl coll)
		{
			System.Collections.ArrayList addedUsers             = new System.Collections.ArrayList();

			foreach(ObjectPickerHelper.CADObjectInfo objSelected in coll)
			{
				string displayName                              = null;			
				string adsPath                                  = objSelected.ADPath; //Full ADPath of the selected Object
			
				try
				{
					if(adsPath.ToLower().StartsWith("winnt://"))
					{
						displayName = adsPath.Substring(adsPath.LastIndexOf("/", adsPath.LastIndexOf("/")-1)+1);
						displayName = displayName.Replace("/", "\\");
					}
					else
					{
						string domainName = null;
						// Other paths are bound as directory entries to read the account name and
						// look up the domain's short name.
						using(DirectoryEntry us = new DirectoryEntry(adsPath))
						{
						string samAccountName = us.Properties["sAMAccountName"][0].ToString();
						string partitionsPath = us.Properties["objectCategory"][0].ToString();
						partitionsPath = adsPath.Substring(0, adsPath.IndexOf("/",7)+1)+"CN=Partitions,"+
										partitionsPath.Substring(partitionsPath.IndexOf("CN=Configuration"));
						using(DirectoryEntry configPartitions = new DirectoryEntry(partitionsPath))
						{
						string subPath = adsPath.Substring(adsPath.IndexOf("DC="));
						// The partition whose nCName equals the entry's DC= suffix supplies the
						// NetBIOS name. Partitions lacking either property are skipped.
						foreach(DirectoryEntry entry in configPartitions.Children)
						using(entry)
						{
							if(entry.Properties["nETBIOSName"].Count > 0 &&
								entry.Properties["nCName"].Count > 0)
							{
								string compPath = entry.Properties["nCName"][0].ToString();
								if(compPath == subPath)
								{
									domainName = entry.Properties["nETBIOSName"][0].ToString();
									break;
								}
							}
						}
						// Used when no partition matches: the first DC= label of the distinguished
						// name is taken, so CN=A,OU=B,DC=corp,DC=com gives corp.
						if(domainName == null)
						{
							domainName = us.Properties["distinguishedName"][0].ToString();
							domainName = domainName.Substring(domainName.IndexOf("DC=")+3);
							if(domainName.IndexOf(',') > 0)
								domainName = domainName.Substring(0,domainName.IndexOf(','));
						}
			
						displayName = domainName+'\\'+samAccountName;
						}
						}
					}
					addedUsers.Add(displayName);
				}
				catch(System.Runtime.InteropServices.COMException exc)
				{
					// A failing entry is reported and left out, and the loop goes on with the
					// rest. Only COM failures are caught here, and the two listed codes get the
					// permissions message.
					if(exc.ErrorCode == unchecked((int)0x80005000) ||
						exc.ErrorCode == unchecked((int)0x80072020))
					{
						showWarning(String.Format("Unable to add the user {0}.  Ensure that you have administration rights for the domain or computer that you are attempting to add the user from.", adsPath)); 
					}
					else
					{
						showWarning(String.Format("Unable to add the user {0} because an unexpected error ({1:X}) occurred. {2}", adsPath, exc.ErrorCode, exc.Message));
					}
				}
			}
			
			string[] s = (string[]) addedUsers.ToArray(typeof(string));
			// Raised once with every resolved name, even when the array is empty.
			form.Invoke(UsersAdded, new object[]{s});
		}

		private delegate void ShowWarningDelegate(string text);

		private void showWarning(string text)
		{
			if(form.InvokeRequired)
			{
				form.Invoke(new ShowWarningDelegate(showWarning), new object[]{text});
				return;
			}
			MessageBox.Show(form, text, "Unable to add user", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		
		public ObjectPickerHelper.CADObjectColl ShowObjectPickerDialog(Form form, bool multiselect, uint uplevelFilterFlagsBoth, uint downlevelFilterFlags, uint scopeTypeFlags)
		{
			this.form = form;
			ObjectPickerHelper.CADObjectPicker objPicker = null;
			try
			{
				objPicker = new ObjectPickerHelper.CADObjectPickerClass();
			} 
			catch(Exception exc)
			{
				// The registration attempt happens only when the creation failure's message
				// contains this identifier string after its first character. Any other failure
				// leaves objPicker null.
				if(exc.Message.IndexOf("0A386264-8872-483F-85B8-84F83F30AB49") > 0)
				{
					MobileAdminSettings mobileAdminSettings = new MobileAdminSettings();
					string mobileadminPath = (string)mobileAdminSettings.GetRegValue("Path", typeof(string));
					mobileadminPath = System.IO.Path.Combine(mobileadminPath, "bin");
					if(System.IO.File.Exists(System.IO.Path.Combine(mobileadminPath, "ObjectPickerHelper.dll")))
					{
						// Registration runs silently in a separate process that is not waited for,
						// which is why the retries below are needed.
						System.Diagnostics.Process.Start("regsvr32", "/s \""+System.IO.Path.Combine(mobileadminPath, "ObjectPickerHelper.dll")+"\"");
					}
					// Up to five tries, one second apart. A missing component therefore costs
					// about five seconds before the message below, even when the DLL file was not
					// found.
					for (int i=0;i<5;i++)
					{
						System.Threading.Thread.Sleep(1000);
						try
						{
							objPicker = new ObjectPickerHelper.CADObjectPickerClass();
							break;
						}
						catch(Exception)
						{
							objPicker = null;
						}
					}
				}
			}
			if(objPicker != null)
			{
				objPicker.ScopeFlags = 1u;
				// A zero scope-type value keeps the component's own setting. Only the filter for
				// both domain modes is taken from the caller; the mixed and native filters are
				// cleared.
				if(scopeTypeFlags != 0)
					objPicker.ScopeTypeFlags = scopeTypeFlags;
				objPicker.UplevelFilterFlags_Both = uplevelFilterFlagsBoth;
				objPicker.UplevelFilterFlags_Mixed = 0;
				objPicker.UplevelFilterFlags_Native = 0;
				objPicker.DownLevelFilterFlags = downlevelFilterFlags;
				if(multiselect)
					objPicker.InitInfo_OptionFlags = (uint) ObjectPickerHelper.CADDSOPOptions.DSOP_FLAG_MULTISELECT;
				else
					objPicker.InitInfo_OptionFlags = 0;
				objPicker.InvokeDialog(form.Handle.ToInt32());
				// The selection is read from ADObjectsColl after InvokeDialog returns.
				ObjectPickerHelper.CADObjectColl cadObjectColl = (ObjectPickerHelper.CADObjectColl) objPicker.ADObjectsColl;
				return cadObjectColl;
			}
			else
			{
				// Reached when creation failed even after the retries. The message names the
				// expected DLL under the bin folder of the registry Path value.
				MobileAdminSettings mobileAdminSettings = new MobileAdminSettings();
				string mobileadminPath = (string)mobileAdminSettings.GetRegValue("Path", typeof(string));
				mobileadminPath = System.IO.Path.Combine(mobileadminPath, "bin");
				MessageBox.Show(form, "The DLL "+System.IO.Path.Combine(mobileadminPath, "ObjectPickerHelper.dll")+" must be registered in order to add users."+Environment.NewLine+"To register run: regsvr32 ObjectPickerHelper.dll from the "+mobileadminPath+" directory", "DLL not registered", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return null;
			}
		}
		
		public string[] GetServers(Form form)
		{
			ObjectPickerHelper.CADObjectColl cadObjectColl = ShowObjectPickerDialog
				(
					form,
					true,
					0x800u,
					0x80000008u,
					894u
				);
			System.Collections.ArrayList servers = new System.Collections.ArrayList();
			// When the component could not be created, the result is an empty array rather than
			// null.
			if(cadObjectColl == null)
				return (string[]) servers.ToArray(typeof(string));
			foreach(ObjectPickerHelper.CADObjectInfo objSelected in cadObjectColl)
			{
				servers.Add(objSelected.Name);
			}
			return (string[]) servers.ToArray(typeof(string));
		}

		public void ShowUsersDialog(Form form, bool multiselect)
		{
			ObjectPickerHelper.CADObjectColl cadObjectColl = ShowObjectPickerDialog
				(
					form,
					multiselect,
					0x2u,
					0x80000001u,
					0
				);
			if(cadObjectColl != null)
			{
				// doAddUsers runs through the delegate's asynchronous call. This method therefore
				// returns before any name is resolved, and results come only through UsersAdded.
				DoAddUsersDelegate deleg = new DoAddUsersDelegate(doAddUsers);						
				deleg.BeginInvoke(cadObjectColl, new AsyncCallback(DoAddUsersCallback), deleg);					
				System.Threading.Thread.Sleep(0);
			}
		}
	}
}
#pragma warning restore 1591
