using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Security;
using System.ComponentModel;
using Microsoft.Win32.Security;
using Microsoft.Win32;
using System.DirectoryServices;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// The installer for Quamelor Mobile Admin. This class will be run by the .net framwork when 
	/// Quamelor Mobile Admin is being installed or uninstalled.
	/// </summary>
	[RunInstaller( true )]
	public class MobileAdminInstaller : Installer
	{
		// The install/uninstall instance of this class need to know where the Quamelor Mobile Admin
		// files are located on the disk
		private string homeDirectory = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public MobileAdminInstaller()
			: base()
		{
		}

		private void Initialize()
		{
			// The path of the Quamelor Mobile Admin bin directory is in the custom parameter called AssemblyPath. Go through
			// this path to get the Quamelor Mobile Admin home directory
			string assemblyPath = Context.Parameters[ "assemblypath" ];
			FileInfo assemblyFile = new FileInfo( assemblyPath );
			homeDirectory = assemblyFile.Directory.Parent.FullName;
		}

		/// <summary>
		/// This method is called when Quamelor Mobile Admin is being installed
		/// </summary>
		/// <param name="state">Any saved state that was created during the installation. This param allows a rollback to occur</param>
		public override void Install( IDictionary state )
		{
			base.Install( state );

			// Delete any marker files that this installer could have left on disk last time it ran
			try
			{
				File.Delete( "Quamelor.MobileAdmin.dll.InstallError" );
			}
			catch( Exception )
			{
			}

			try
			{
				File.Delete( "Quamelor.MobileAdmin.dll.InstallCancel" );
			}
			catch( Exception )
			{
			}


			try
			{
				Initialize();

				MigrateSettings();
				DeleteIISDirs();
				CreateEventLogCategory();
				SetMobileAdminDirectoryPermissions(); 
				CheckEnableRSA();

				WriteEventLogEntry( "Install succeeded", EventLogEntryType.Information );
			}
			catch( Exception exc )
			{
				WriteEventLogEntry( exc.Message + " " + exc.GetType().FullName + " " + exc.StackTrace, EventLogEntryType.Error );
				MessageBox.Show( "Unexpected error occurred during install. See the Application Event Log for more information.", "Unexpected Error" );

				FileStream writeHandle = File.OpenWrite( "Quamelor.MobileAdmin.dll.InstallError" );
				writeHandle.WriteByte( (byte)UnicodeEncoding.ASCII.GetBytes( "a" )[ 0 ] );
				writeHandle.Close();

				throw exc;
			}
		}

		/// <summary>
		/// Writes a message to the Application Event Log. If the event log is full, a message is displayed to the user
		/// </summary>
		/// <param name="message"></param>
		/// <param name="entryType"></param>
		public void WriteEventLogEntry( string message, EventLogEntryType entryType )
		{
			try
			{
				EventLog.WriteEntry( INSTALLER_EVENT_SOURCE_NAME, message, entryType );
			}
			catch( Win32Exception )
			{
				MessageBox.Show( "The Application Event Log was full when trying to log the following message:\n\n" + message, "Event Log Full" );
			}
			// Report errors
			if( entryType == EventLogEntryType.Error )
			{
				ErrorReporter.SendError( message );
			}
		}

		/// <summary>
		/// This method is called when the install is committed
		/// </summary>
		/// <param name="state">Any saved state that was created during the installation. This param allows a rollback to occur</param>
		public override void Commit( IDictionary state )
		{
			base.Commit( state );
		}

		/// <summary>
		/// This method is called when the install has been rolled back
		/// </summary>
		/// <param name="state">Any saved state that was created during the installation. This param allows a rollback to occur</param>
		public override void Rollback( IDictionary state )
		{
			base.Rollback( state );

			if( errorString == null || errorString.Length == 0 )
			{
				errorString = "Error configuring Quamelor Mobile Admin";
			}

			FileStream writeHandle = File.OpenWrite( "Quamelor.MobileAdmin.dll.InstallError" );
			byte[] bytes = Encoding.ASCII.GetBytes( errorString );
			writeHandle.Write( bytes, 0, bytes.Length );
			writeHandle.Close();
		}
		
		/// <summary>
		/// This method is called when Quamelor Mobile Admin is being uninstalled
		/// </summary>
		/// <param name="state">Any saved state that was created during the uninstall</param>
		public override void Uninstall( IDictionary state )
		{
			base.Uninstall( state );
		}

		/// <summary>
		/// Migrates mobile admin configuration settings from the old location (MobileAdmin.config) to the current location
		/// The current location depends on whether settings are stored in SQL or in the registry
		/// </summary>
		private void MigrateSettings()
		{
			if( File.Exists( Path.Combine( homeDirectory, "MobileAdmin.config" ) ) )
			{
				OldMobileAdminSettings oldMobileAdminSettings = new OldMobileAdminSettings( homeDirectory );
				oldMobileAdminSettings.UpgradeRegistrySettings();
				oldMobileAdminSettings.UpgradeServerSettings();
				lock( typeof( MobileAdminSettings ) )
				{
					File.Delete( Path.Combine( homeDirectory, "MobileAdmin.config" ) );
				}
			}
		}

		/// <summary>
		/// Creates the Quamelor Mobile Admin category in the Application Event Log, if it hasn't been created before
		/// </summary>
		private void CreateEventLogCategory() 
		{
			if( EventLog.SourceExists( "Quamelor Mobile Admin" ) )
			{
				EventLog.DeleteEventSource( "Quamelor Mobile Admin" );
			}
			EventLog.CreateEventSource( "Quamelor Mobile Admin", "Application" );
		}

		/// <summary>
		/// Sets the permissions of the Quamelor Mobile Admin directory so that the aspnet process
		/// can access it
		/// </summary>
		private void SetMobileAdminDirectoryPermissions()
		{
			SecurityDescriptor descriptor = SecurityDescriptor.GetFileSecurity( homeDirectory );

			Sid usersSid = Sids.Users;
			Dacl dacl = descriptor.Dacl;

			// These next lines do this
			// 1) Find the ACE in the DACL that grants the Users group access to the directory
			// 2) If that ACE doesn't grant full access, remove it and add a new one below.

			// Find the ACE for the Users group
			bool validAceFound = false;
			foreach( Ace ace in dacl )
			{
				if( ace.Sid.Equals( usersSid ) )
				{
					if( ace.Type != AceType.Allow ||
						( (int)ace.AccessType & (int)AccessType.GenericAll ) != (int)AccessType.GenericAll )
					{
						dacl.RemoveAces( usersSid );
						validAceFound = false;
						break;
					}
					else
					{
						validAceFound = true;
					}
				}
			}

			// The current ACE wasn't valid. The ACE was removed, so add a new one
			if( !validAceFound )
			{
				AceAccessAllowed newAce = new AceAccessAllowed( 
					usersSid, 
					AccessType.GenericAll, 
					AceFlags.ObjectInherit | AceFlags.ContainerInherit );

				dacl.AddAce( newAce );
				descriptor.Dacl = dacl;
				descriptor.SetFileSecurity( homeDirectory, SECURITY_INFORMATION.DaclSecurityInformation );
			}
		}

		/// <summary>
		/// Ask the server admin if they want to enable RSA SecurID support if the ACE Server Agent is installed
		/// but the RSA key has not been configured
		/// </summary>
		private void CheckEnableRSA()
		{
			MobileAdminSettings settings = new MobileAdminSettings();

			if( settings.SecurID )
			{
				if( !File.Exists( Path.Combine( Environment.SystemDirectory, "sdconf.rec" ) ) )
				{
					DialogRSAConfiguration rsaConfig = new DialogRSAConfiguration();
					if( rsaConfig.ShowDialog() == DialogResult.OK )
					{
						RegistryKey communityTracRegKey = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\Quamelor Mobile\\Mobile Admin", true );
						settings.SecurID = true;
					}
					else
					{
						settings.SecurID = false;
					}
				}
				else
				{
					settings.SecurID = true;
				}
			}

			SetRegistryPermissions( settings.SecurID );
		}

		/// <summary>
		/// Modify a registry key and all its subkeys to grant the ASP.NET process Users
		/// permission to that registry key
		/// </summary>
		/// <param name="registryKey">The path of the registry key to inherit permissions</param>
		private void SetASPNETRegistryPermissions( string registryKey )
		{
			// Open the registry key so that its security can be changed
			// Without advapi32 (Mono on Linux) the handle stays zero and the key's security is kept by Microsoft.Win32.Security.
			IntPtr handle = IntPtr.Zero;
			try
			{
				RegOpenKeyEx( (uint)REG_PREDEFINED.REG_HKEY_LOCAL_MACHINE, registryKey, 0, STANDARD_RIGHTS_REQUIRED, out handle );
			}
			catch( DllNotFoundException )
			{
			}

			SecurityDescriptor sdReg = SecurityDescriptor.GetRegistryKeySecurity( handle, SECURITY_INFORMATION.DaclSecurityInformation );
			Sid usersSid = Sids.Users;
			Dacl dacl = sdReg.Dacl;

			// These next lines do this
			// 1) Find the ACE in the DACL that grants the Users group access to the registry key
			// 2) If that ACE doesn't grant the required rights, remove it and add a new one below.

			// Find the ACE for the users account
			bool validAceFound = false;
			foreach( Ace ace in dacl )
			{
				if( ace.Sid.Equals( usersSid ) )
				{
					if( ace.Type != AceType.Allow ||
						( (int)ace.AccessType & (int)( AccessType.GenericAll | AccessType.StandardRightsRequired ) ) != (int)( AccessType.GenericAll | AccessType.StandardRightsRequired ) )
					{
						dacl.RemoveAces( usersSid );
						break;
					}

					validAceFound = true;
				}
			}

			// The current ACE wasn't valid. The ACE was removed, so add a new one
			if( !validAceFound )
			{
				AceAccessAllowed newAce = new AceAccessAllowed(
					usersSid,
					AccessType.GenericAll | AccessType.StandardRightsRequired,
					AceFlags.ContainerInherit );

				dacl.AddAce( newAce );

				sdReg.Dacl = dacl;
				sdReg.SetRegistryKeySecurity( handle, SECURITY_INFORMATION.DaclSecurityInformation );			
			}

			// And close the registry handle
			if( handle != IntPtr.Zero )
				RegCloseKey( handle );
		}

		private void SetRegistryPermissions( bool setRSAPermissions )
		{
			// Modify the SDTI registry keys to grant the ASP.NET process the server Users group
			// permissions to the key. 
			if( setRSAPermissions )
			{
				try
				{
					RegistryKey sdtiRegKey = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\SDTI", true );
					if( sdtiRegKey == null )
					{
						sdtiRegKey = Registry.LocalMachine.CreateSubKey( "SOFTWARE\\SDTI" );
					}
					RegistryKey aceClientRegKey = sdtiRegKey.OpenSubKey( "ACECLIENT", true );
					if( aceClientRegKey == null )
					{
						aceClientRegKey = sdtiRegKey.CreateSubKey( "ACECLIENT" );
						aceClientRegKey.SetValue( "MajorVersion", 5 );
						aceClientRegKey.SetValue( "MinorVersion", 0 );
					}

					SetASPNETRegistryPermissions( "SOFTWARE\\SDTI\\ACECLIENT" );
				}
				catch( System.Security.SecurityException )
				{
				}
			}

			try
			{
				// Do the Mobile Admin reg key
				RegistryKey communityTracRegKey = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\Quamelor Mobile", true );
				if( communityTracRegKey == null )
				{
					communityTracRegKey = Registry.LocalMachine.CreateSubKey( "SOFTWARE\\Quamelor Mobile" );
				}
				RegistryKey miRegKey = communityTracRegKey.OpenSubKey( "Mobile Admin", true );
				if( miRegKey == null )
				{
					miRegKey = communityTracRegKey.CreateSubKey( "Mobile Admin" );
				}
				SetASPNETRegistryPermissions( "SOFTWARE\\Quamelor Mobile\\Mobile Admin" );
			}
			catch( System.Security.SecurityException )
			{
			}
		}

		/// <summary>
		/// Deletes the IIS applications
		/// </summary>
		private void DeleteIISDirs()
		{
			MobileAdminSettings settings = new MobileAdminSettings();
			
			// Use the website that is specified in the configuration file
			string website = settings.Website ?? "1";

			try
			{
				DirectoryEntry rootDirectory = new DirectoryEntry( "IIS://localhost/W3SVC/" + website + "/ROOT" );
				try
				{
					DirectoryEntry appChild= rootDirectory.Children.Find( "mobileadmin", "" );
					rootDirectory.Children.Remove( appChild );
				}
				catch( System.IO.DirectoryNotFoundException )
				{
					// The directory might not exist if this is the first time this server has been
					// installed
				}

				try
				{
					DirectoryEntry appChild= rootDirectory.Children.Find( "quamelorserver", "" );
					appChild.Invoke( "AppDeleteRecursive" );
					rootDirectory.Children.Remove( appChild );
				}
				catch( System.IO.DirectoryNotFoundException )
				{
					// The directory might not exist if this is the first time this server has been
					// installed
				}

				try
				{
					DirectoryEntry appChild= rootDirectory.Children.Find( "quamelor", "" );
					appChild.Invoke( "AppDeleteRecursive" );
					rootDirectory.Children.Remove( appChild );
				}
				catch( System.IO.DirectoryNotFoundException )
				{
					// The directory might not exist if this is the first time this server has been
					// installed
				}
			}
			catch( Exception )
			{
			}
		}

		/// <summary>
		/// The source name to use when writing to the app event log
		/// </summary>
		private const string INSTALLER_EVENT_SOURCE_NAME = "Quamelor Mobile Admin Installer";

		/// <summary>
		/// The access rights requested when opening a registry key to change its security
		/// </summary>
		private const uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;

		/// <summary>
		/// If an error occurs in Install / Commit then set this to an error string.
		/// During Rollback this error will be written to the Quamelor.MobileAdmin.dll.InstallError
		/// marker file and replace the generic message that lets users know that an error occurred.
		/// </summary>
		private string errorString = null;

		[DllImport( "advapi32.dll" )]
		private static extern Int32 RegOpenKeyEx( UInt32 key, String subKey, UInt32 options, UInt32 samDesired, out IntPtr handle);

		[DllImport( "advapi32.dll" )]
		private static extern Int32 RegCloseKey( IntPtr handle );
	}
}
