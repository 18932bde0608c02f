/*
 * Appends timestamped text lines to a per-day log file in a logs folder under homeDir, taking the
 * folder and the highest level to record from settings read on first use. Every event overload
 * funnels into the params overload, which drops any line whose level exceeds maxLogLevel and
 * prefixes non-zero levels with LEVELn. Debug lines go to the same file, but calls to them are
 * removed from builds without DEBUG. Each writer holds its own lock, and any failure while loading
 * settings, opening or writing is swallowed, so logging does not throw to its caller.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;
using Novell.Directory.Ldap;

namespace Quamelor
{
    public class AuditLog
    {

        private static object eventLock = new object();
        private static object debugLock = new object();

        /// <summary>
        /// Null until LoadSettings succeeds; each log call reloads settings for as long as it is
        /// still null.
        /// </summary>
        public static string homeDir = null;
        /// <summary>
        /// Messages with a level above this are dropped; with the default 0, only level-0 messages
        /// pass until settings are read.
        /// </summary>
        public static int maxLogLevel = 0; 

        private static void LoadSettings()
        {
            MobileAdminSettings settings = new MobileAdminSettings();

            maxLogLevel = settings.LogLevel;
            homeDir = settings.Path;
            // When no path is configured, the parent of the application's base directory is used;
            // combining it with an empty string leaves that path unchanged.
            if (homeDir == null)
            {
                DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                homeDir = Path.Combine(di.Parent.FullName, "");
            }
        }
        
        public static void LogEvent(string strComponent, string strUser, string strServer, string strDescription)
        {
            // Five arguments bind to the (int, string, string, string, string) overload rather
            // than the params one, so this logs at level 0 with user and server in the line.
            LogEvent(0, strComponent, strUser, strServer, strDescription);
        }


        /// <summary>
        /// With Conditional, the compiler drops calls to this method unless DEBUG is defined, so
        /// their arguments are not even evaluated in other builds.
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogDebug(string strComponent, string strDescription, params object[] args)
        {
            lock (debugLock)
            {
                try
                {

                    if (homeDir == null)
                    {
                        LoadSettings();
                    }
                        
                    // The MM-d-yyyy name pads the month to two digits but not the day, giving one
                    // file per calendar day.
                    string dir1 = Path.Combine(Path.Combine(homeDir, "logs"), "mobileadmin-" + DateTime.Today.ToString("MM-d-yyyy") + ".log");

                    // FileMode.Append creates the file but not the logs folder; if the folder is
                    // missing, the open throws and the line is lost in the catch.
                    FileStream f = new FileStream(dir1, FileMode.Append, FileAccess.Write);
                    StreamWriter s = new StreamWriter(f);

                    // Without args the description is written as is, so braces in it need no
                    // escaping here.
                    if (args == null || args.Length == 0)
                        s.WriteLine("DEBUG: " + DateTime.Now + " - " + strComponent + " - " + strDescription);
                    else
                        s.WriteLine("DEBUG: " + DateTime.Now + " - " + strComponent + " - " + string.Format(strDescription, args));

                    s.Close();
                    f.Close();
                }
                catch
                { }
            }
        }

        public static void LogEvent(int logLevel, string strComponent, string strDescription, params object[] args )
        {
            lock (eventLock)
            {
                try
                {
                    if (homeDir == null)
                    {
                        LoadSettings();
                    }

                    // A level-2 message is written only when maxLogLevel is 2 or more.
                    if (logLevel <= maxLogLevel)
                    {
                        string dir1 = Path.Combine(Path.Combine(homeDir, "logs"), "mobileadmin-" + DateTime.Today.ToString("MM-d-yyyy") + ".log");

                        FileStream f = new FileStream(dir1, FileMode.Append, FileAccess.Write);
                        StreamWriter s = new StreamWriter(f);

                        if (logLevel > 0)
                            s.Write("LEVEL"+logLevel+": ");
                        // Unlike LogDebug, the description always goes through string.Format, so
                        // literal braces must be doubled or the format throws and the catch drops
                        // the line.
                        s.WriteLine(DateTime.Now + " - " + strComponent + " - " + string.Format( strDescription , args ) );

                        s.Close();
                        f.Close();
                    }
                }
                catch (Exception) 
                { }
            }
        }

        public static void LogEvent(int logLevel, string strComponent, string strUser, string strServer, string strDescription)
        {
            // Packs user, server and description into one format string, so the line reads
            // component - user - server - description.
            LogEvent(logLevel, strComponent, "{0} - {1} - {2}", strUser, strServer, strDescription);
        }
    }

}
