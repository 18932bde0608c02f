using System;
using System.Collections;
using System.IO;
using System.Configuration.Install;
using System.Runtime.Serialization.Formatters.Soap;
using System.Windows.Forms;
namespace EvdeTia
{
	/// <summary>
	/// EvdeTia provides a command line interface and process invocation mechanism to
	/// initiate the installation of a .NET component and its subcomponents (including other .NET
	/// components and Win32 DLLs).
	/// 
	/// Usage:
	///		EvdeTia.exe [/u] assemblyname
	/// 
	/// This utility internally employs the 
	/// <see cref="System.Configuration.Install.AssemblyInstaller">
	/// System.Configuration.Install.AssemblyInstaller</see> class to initiate the installation.
	/// When EvdeTia.exe is invoked:
	///     <list type="number">
	///        <item>
	///        a file called "&lt;assemblyname&gt;.InstallState" is beside the assembly. This file contains
	///        information saved by other installers to aid in committing or rolling back an installation.
	///        This information is saved as a soap-serialized object (in the http schemas) because all
	///        Installer/Installation Component objects are serializable.
	///        </item>
	///        <item>
	///        a file called "&lt;assemblyname&gt;.InstallLog" is beside the assembly. This is the log
	///        for the installation.
	///        </item>
	///     </list>
	/// </summary>
	public class EvdeTia
	{
		#region constructors
		#endregion //constructors
		
		#region constants
		private const string USAGE_INFO = @"Usage: EvdeTia.exe [/u] assemblyname";
		#endregion //constants
		
		#region methods
		private static int DoUninstall(string strAssembly)
		{
			int nRetCode = 0;
			
			try
			{
				if(File.Exists(strAssembly))
				{
					Hashtable savedState = null;
					FileStream fs = null;
					
					try
					{
						/*
						 * extract the state from the .InstallState file
						 */
						if(File.Exists(strAssembly + @".InstallState"))
						{
							fs = new FileStream(strAssembly + @".InstallState",FileMode.Open);
							SoapFormatter sf = new SoapFormatter();
							savedState = (Hashtable)sf.Deserialize(fs);
						}//if
					}
					catch(Exception)
					{
						savedState = new Hashtable();
					}//catch
					finally
					{
						if(fs != null)
							fs.Close();
					}//finally
					
					string[] commandLine;
					AssemblyInstaller ai;

					commandLine = new string[]{"/LogFile="+strAssembly+".InstallLog"};

					ai = new RunInstallerAssemblyInstaller(strAssembly,commandLine);
					ai.UseNewContext = true;

					try
					{
						ai.Uninstall(savedState);
					}
					catch(Exception e)
					{
						nRetCode = 1;
						StreamWriter sw = 
							new StreamWriter(new FileStream("Uninstall.error",FileMode.Create));
						sw.WriteLine("Uninstall exception: "+e.Message);
						sw.WriteLine("  stack trace: "+e.StackTrace);
						sw.Close();
					}
					finally
					{
						if(fs != null)
							fs.Close();
					}//finally
					
					if(File.Exists(strAssembly + @".InstallState"))
					{
						File.Delete(strAssembly + @".InstallState");
					}//if

				}//if
			}
			catch(Exception e)
			{
				nRetCode = 1;
				MessageBox.Show("EvdeTia unexpected exception thrown during uninstall: "+e.Message+"\n"+e.StackTrace);
				Console.WriteLine("EvdeTia unexpected exception thrown during uninstall: "+e);
			}
			
			return nRetCode;
		}
		
		private static int DoInstall(string strAssembly, string[] commandLine)
		{
			int nRetCode = 0;
			
			try
			{
				if(File.Exists(strAssembly))
				{
					string fName = strAssembly + @".InstallState";
					FileStream fs = null;
					SoapFormatter sf = new SoapFormatter();
					Hashtable state = new Hashtable();

					string[] commandLine2;
					FileInfo fi;
					AssemblyInstaller ai;

					/* 
					 * Provide the assembly path as an installation parameter,
					 * the assembly installer will look for an assembly dependent
					 * installer relative to that path
					 */
					commandLine2 = new string[]{"/LogFile="+strAssembly+".InstallLog"};
					fi = new FileInfo(strAssembly);

					ai = new RunInstallerAssemblyInstaller(strAssembly,commandLine2);
					ai.Context = new InstallContext(strAssembly+@".InstallLog",commandLine);
					ai.Context.Parameters.Add("assemblypath",fi.FullName);
					ai.UseNewContext = false;
					
					try
					{
						ai.Install(state);
						ai.Commit(state);
						fs = new FileStream(fName,FileMode.Create);
						sf.Serialize(fs,state);
					}
					catch(Exception e)
					{
						WriteExceptionToErrorFile("--Install Exception-- at "+DateTime.Now.ToString(),e);
						
						nRetCode = 1;
						
						/* Now Rollback */
						try
						{
							ai.Rollback(state);
						}
						catch(Exception ex)
						{
							WriteExceptionToErrorFile("--Rollback Exception-- at "+DateTime.Now.ToString(),ex);
						}
					}//catch
					finally
					{
						if(fs != null)
							fs.Close();
					}//finally
				}//if
			}
			catch(Exception e)
			{
				nRetCode = 1;
				Console.WriteLine("EvdeTia unexpected exception thrown during install: "+e);
			}
			
			return nRetCode;
		}


		private static void WriteExceptionToErrorFile(string strMessage, Exception ex)
		{
			/*hack*/
			StreamWriter sw = new StreamWriter(new FileStream("Install.error",FileMode.Append));
			sw.WriteLine(strMessage);
			sw.WriteLine(ex.Message);
			sw.WriteLine("  stack trace: "+ex.StackTrace);
			sw.Close();				
		}//WriteExceptionToErrorFile

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			int nRetCode = 0;
			
			if(args.Length == 0)
			{
				Console.WriteLine(USAGE_INFO);
			}
			else if(args[0].Equals("/u"))
			{
				if(args.Length > 1)
				{
					nRetCode = DoUninstall(args[1]);
				}
				else
				{
					Console.WriteLine(USAGE_INFO);
				}//else
			}
			else
			{
				nRetCode = DoInstall(args[0],args);
			}//else
			
			return nRetCode;
		}
		#endregion //methods
	}
}
