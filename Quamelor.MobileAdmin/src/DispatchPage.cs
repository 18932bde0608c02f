/*
 * Answers each web request by authenticating it, choosing a Windows account and running the work
 * in a separate worker executable, with data passed through a named shared memory segment.
 * ProcessRequest stamps a per-thread start time, picks the thread culture, builds a chain of login
 * modules from the settings and authenticates, then derives the account name, domain and password
 * before calling RunWorkProcess. RunWorkProcess makes up to three attempts to start the worker,
 * each with a fresh segment name given to it as its command line. It then writes the service
 * assembly and type found by GetPageType in Services.config, the credentials and the serialized
 * request into the segment, and waits for whatever time is left of the request timeout. The
 * worker's serialized response is copied to the client, and the worker is waited for or killed and
 * its handles closed.
 */
using System;
using System.Web;
using System.Text.RegularExpressions;
using Quamelor.SharedMemory;
using System.Runtime.InteropServices;
using Quamelor.MobileAdmin;
using System.Xml;
using System.IO;
using System.Security.Principal;
using System.Diagnostics;
using System.Resources;
using System.Globalization;
using System.Threading;

namespace Quamelor.MobileAdmin
{
    /// <summary>
    /// The DispatchPage decides which handler should respond and forwards the request to the worker process.
    /// </summary>
    public class DispatchPage : IHttpHandler
    {
        /// <summary>
        /// Created on the first call to GetLocalString and then kept, so on a reused handler
        /// instance later requests use the same manager.
        /// </summary>
        private ResourceManager resourceManager;
        /// <summary>
        /// Static but marked ThreadStatic, so each request thread keeps its own value;
        /// RunWorkProcess subtracts it from the current time to get the time already spent.
        /// </summary>
        [ThreadStatic]
        private static long requestStartTime;

        /// <summary>
        /// Used only on the path where the handler runs as SYSTEM, to get a token for the target
        /// account before CreateProcessAsUser.
        /// </summary>
        [DllImport("Advapi32.dll")]
        static extern bool LogonUser(
            String username,
            String domain,
            String password,
            int logonType,
            int logonProvider,
            out IntPtr token);

        /// <summary>
        /// Releases the logon token and the process and thread handles returned in
        /// PROCESS_INFORMATION.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Declared as a class, so the native calls get a pointer to it; the process id and handles
        /// are read back from it after the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// The string fields are marshaled as ANSI; cb must hold the structure size before it is
        /// passed to a native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private class STARTUPINFO
        {
            public int cb;
            public string reserved1;
            public string desktop;
            public string title;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public UInt16 wShowWindow;
            public Int16 reserved2;
            public int reserved3;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [Flags]
        enum LogonFlags
        {
            LOGON_WITH_PROFILE = 0x00000001,
            LOGON_NETCREDENTIALS_ONLY = 0x00000002,
        }

        [Flags]
        enum CreationFlags
        {
            CREATE_SUSPENDED = 0x00000004,
            CREATE_NEW_CONSOLE = 0x00000010,
            CREATE_NO_WINDOW = 0x08000000,
            CREATE_NEW_PROCESS_GROUP = 0x00000200,
            CREATE_UNICODE_ENVIRONMENT = 0x00000400,
            CREATE_SEPARATE_WOW_VDM = 0x00000800,
            CREATE_DEFAULT_ERROR_MODE = 0x04000000,
        }

        /// <summary>
        /// The Unicode entry point is bound by its exact name, and SetLastError lets
        /// Marshal.GetLastWin32Error report why a call failed.
        /// </summary>
        [DllImport("advapi32.dll",
           EntryPoint = "CreateProcessWithLogonW",
           ExactSpelling = true,
           CharSet = System.Runtime.InteropServices.CharSet.Unicode,
           SetLastError = true)]
        static extern bool CreateProcessWithLogonW(
           String lpUsername,
           String lpDomain,
           String lpPassword,
           uint dwLogonFlags,
           String lpApplicationName,
           String lpCommandLine,
           uint dwCreationFlags,
           IntPtr lpEnvironment,
           string lpCurrentDirectory,
           STARTUPINFO lpStartupInfo,
           PROCESS_INFORMATION lpProcessInformation);

        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// No CharSet is given, so the default ANSI marshaling applies to the string arguments and
        /// the ANSI form of the function is resolved.
        /// </summary>
        [DllImport("advapi32.dll",
           EntryPoint = "CreateProcessAsUser",
           SetLastError = true)]
        static extern bool CreateProcessAsUser(IntPtr hToken,
           string lpApplicationName,
           string lpCommandLine,
           SECURITY_ATTRIBUTES lpProcessAttributes,
           SECURITY_ATTRIBUTES lpThreadAttributes,
           bool bInheritHandles,
           uint dwCreationFlags,
           IntPtr lpEnvironment,
           string lpCurrentDirectory,
           STARTUPINFO lpStartupInfo,
           PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Gets a local (non-Lotus resource file) string by key
        /// </summary>
        /// <param name="key">The string key to retrieve</param>
        /// <returns>The localized string</returns>
        private string GetLocalString(string key)
        {
            // Lazy creation; the base name points at the Common resources embedded in this
            // assembly.
            if (resourceManager == null)
            {
                resourceManager = new ResourceManager(@"Quamelor.MobileAdmin.Common", GetType().Assembly);
            } // endif

            // Keys are prefixed with the class name, so GetLocalString("Work Process Timeout")
            // looks up "DispatchPage.Work Process Timeout".
            string returnValue = resourceManager.GetString("DispatchPage." + key);

            if (returnValue == null)
            {
                // A missing resource yields a visible placeholder instead of null, so
                // String.Format callers still get a usable format string.
                return "<Unknown string: " + key + ">";
            } // endif

            return returnValue;
        }

        /// <summary>
        /// Sets the default locale/language for the request thread.
        /// </summary>
        /// <param name="languages">The languages requested by the client</param>
        private void SetRequestLanguage(string[] languages)
        {
            // Cycle through the requested languages until one, either complete or neutral, is found.
            CultureInfo ci = null;

            // A null or empty language list leaves the thread cultures unchanged.
            if (languages != null && languages.Length > 0)
            {
                int index = 0;
                // Stops at the first name that builds a CultureInfo; for ["fr", "en-US"], "fr" is
                // accepted as a neutral culture, so only the UI culture becomes French and the
                // formatting culture stays as it was.
                do
                {
                    try
                    {
                        ci = new CultureInfo(languages[index]);
                        Thread.CurrentThread.CurrentUICulture = ci;

                        // A neutral culture has no region, so it cannot serve as the formatting
                        // culture and only sets the UI culture.
                        if (!ci.IsNeutralCulture)
                        {
                            Thread.CurrentThread.CurrentCulture = ci;
                        } // endif
                    } 
                    catch (ArgumentException)
                    {
                        // An unknown culture name throws ArgumentException; the next name in the
                        // list is tried, and if all fail ci stays null and the loop ends.
                        ci = null;
                        index++;
                    }
                } while (ci == null && index < languages.Length);
            } // endif
        } // endmethod

        /// <summary>
        /// Returns true with the type and assembly of the first service whose path pattern matches
        /// the request path below the application path, otherwise false with both outputs null.
        /// </summary>
        private bool GetPageType(HttpContext context, out String type, out String assembly)
        {
            type = null;

            assembly = null;
            XmlDocument serviceDoc = new XmlDocument();
            // Services.config is read from disk on every call, so edits to it apply to the next
            // request.
            serviceDoc.Load(Path.Combine(MobileAdminSettings.Instance.Path, "Services.config"));

            String path;
            String servicePath = context.Request.ApplicationPath;
            // A request path outside the application path matches no service.
            if (context.Request.Path.StartsWith(servicePath))
            {
                // The +1 skips the "/" after the application path, unless the application path
                // already ends with "/", as it does at the site root.
                path = context.Request.Path.Substring(servicePath.EndsWith("/") ? servicePath.Length : servicePath.Length + 1);
                // Nodes are checked in document order and the first match wins; IsMatch finds the
                // pattern anywhere in the path unless it is anchored, so broad patterns should
                // come after narrow ones.
                foreach (XmlNode node in serviceDoc.DocumentElement.SelectNodes("service"))
                {
                    if (Regex.IsMatch(path, node.Attributes["path"].Value, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                    {
                        type = node.Attributes["type"].Value;
                        // A matching service node must carry path, type and assembly attributes; a
                        // missing one makes Attributes return null and throws here.
                        assembly = node.Attributes["assembly"].Value;

                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Authenticates the request and runs it in a work process under the matching Windows account.
        /// </summary>
        /// <param name="context">The HttpContext of the request</param>
        public virtual void ProcessRequest(HttpContext context)
        {
            // The start time is kept in a per-thread field, and the worker timeout is measured from
            // it.
            requestStartTime = DateTime.Now.Ticks;

            SetRequestLanguage(context.Request.UserLanguages);

            // Clears the response charset before anything is written.
            context.Response.Charset = null;
            context.Response.AppendHeader("IdoServer", "Quamelor/" + MobileAdminSettings.Instance.ServerVersion);
            LoginModule loginModule = null;
            // Each constructor receives the module built so far, so modules added later wrap the
            // earlier ones; an unmatched setting leaves null as the innermost module.
            switch (MobileAdminSettings.Instance.AuthenticationModule)
            {
                case "WIN":
                    loginModule = new WindowsLoginModule(loginModule);
                    break;
                case "LDAP":
                    loginModule = new LDAPLoginModule(loginModule);
                    break;
                case "MAPW":
                    loginModule = new PasswordLoginModule(loginModule);
                    break;
                case "PWFILE":
                    loginModule = new PasswordFileLoginModule(loginModule);
                    break;
            } // end switch

            if (MobileAdminSettings.Instance.SecurID)
            {
                loginModule = new RSALoginModule(loginModule);
            }

            if (MobileAdminSettings.Instance.DeviceBasedAuthentication)
            {
                loginModule = new DeviceIDLoginModule(loginModule);
            }

            if ((MobileAdminSettings.Instance.RADIUSServer != null) && (MobileAdminSettings.Instance.RADIUSServer != ""))
            {
                loginModule = new RADIUSLoginModule(loginModule);
            }

            // The server verification proxy is always the outermost wrapper, and the context is
            // set on it only.
            loginModule = new ServerVerificationProxy(loginModule);
            loginModule.Context = context;

            if (!loginModule.Authenticate())
            { // Authenication failed, login form should be sent.
                return;
            } // endif

            // Default the windows account to the configured default or the login id.
            string windowsUsername = MobileAdminSettings.Instance.DefaultWindowsUsername;
            string windowsPassword = MobileAdminSettings.Instance.DefaultWindowsPassword;
            string windowsDomain = null;
            string loginUsername = null;
            string loginPassword = null;
            // Credentials are looked up by the configured module key, so with "LDAP" the values
            // stored under "LDAP" are used.
            loginUsername = (string)loginModule.UserIDs[MobileAdminSettings.Instance.AuthenticationModule];
            loginPassword = (string)loginModule.Passwords[MobileAdminSettings.Instance.AuthenticationModule];

            // With no default Windows account configured, the login credentials become the Windows
            // credentials.
            if (windowsUsername == null)
            {
                windowsUsername = loginUsername;
                windowsPassword = loginPassword;

                if (MobileAdminSettings.Instance.AuthenticationModule == "WIN")
                {
                    windowsDomain = (string)loginModule.ExtraInfo["WIN"];
                    loginUsername = windowsDomain + @"\" + windowsUsername;
                } // end if
            } // end if

            // Split a "DOMAIN\user" Windows name into domain and user,
            // otherwise use the local machine.
            if (windowsDomain == null && windowsUsername != null)
            {
                if (windowsUsername.IndexOf(@"\") > 0)
                {
                    windowsDomain = windowsUsername.Substring(0, windowsUsername.IndexOf(@"\"));
                    windowsUsername = windowsUsername.Substring(windowsUsername.IndexOf(@"\") + 1);
                }
                else
                {
                    windowsDomain = ".";
                } // if endif
            } // end if

            // The response, including any error page, is written inside RunWorkProcess.
            RunWorkProcess(context, windowsUsername, windowsDomain, windowsPassword, loginUsername);
        } // endmethod

        /// <summary>
        /// Returns true when the worker's response was written; writes an error page and returns
        /// false on start failure, unknown path or timeout, and throws for other failures or when
        /// the worker reports an exception.
        /// </summary>
        protected bool RunWorkProcess(HttpContext context, String windowsUsername, String windowsDomain, String windowsPassword, String loginUsername)
        {
            // Path and RequestTimeout are read from this new settings object, not from
            // MobileAdminSettings.Instance.
            MobileAdminSettings settings = new MobileAdminSettings();
            uint workProcessPid = 0;
            String semaphoreIdentifier = null;
            PROCESS_INFORMATION workProcessInfo = new PROCESS_INFORMATION();
            Segment sharedMemoryBlock = null;
            // Set for types containing "domino"; the cleanup below then leaves such a worker
            // running instead of killing it.
            bool skip = false;
            int lastError = 0;
            Exception lastException = null;

            try
            {
                int tries = 0;
                int maxTries = 3;
                bool success = false;
                string error = "";
                // Up to three attempts; each failed one disposes its segment and increments tries.
                while (success == false && tries < maxTries)
                {
                    try
                    {
                        if (tries > 0)
                        {
                            AuditLog.LogEvent(4, "DispatchPage", "ID: {0} Create process retry {1}", workProcessInfo.dwProcessId, tries);
                        }
                        // Create the Process
                        String workProcessPath = Path.Combine(Path.Combine(settings.Path, "bin"), "MobileAdminWorkProcess.exe");
                        String workProcessPath1 = Path.Combine(settings.Path, "bin");
                        // The name joins the thread hash and the current ticks in hex, so a thread
                        // hash of 26 gives "Ido1AT" followed by the ticks; each attempt gets a new
                        // name.
                        semaphoreIdentifier = "Ido" + Thread.CurrentThread.GetHashCode().ToString("X") + "T" + System.DateTime.Now.Ticks.ToString("X");
                        // The segment is opened or created before the worker starts, and its name
                        // is the worker's only command-line argument.
                        sharedMemoryBlock = new Segment(semaphoreIdentifier, SharedMemoryCreationFlag.OpenOrCreate);

                        String type;
                        String assembly;
                        // A request path with no matching service starts no work process; the
                        // Services.config check below answers it.
                        if (!GetPageType(context, out type, out assembly))
                        {
                            // Counts as success with the segment kept, so the check after the loop
                            // calls GetPageType again, gets false and sends the Services.config
                            // error page.
                            success = true;
                            break;
                        }
                        // Case-insensitive check for "domino" anywhere in the type name.
                        if (type.ToLower().IndexOf("domino".ToLower()) != -1)
                        {
                            skip = true;
                        }

                        // Only Windows can start the work process under another account.
                        if (windowsUsername == null || Environment.OSVersion.Platform != PlatformID.Win32NT)
                        {
                            // Started under the handler's own account with no window.
                            ProcessStartInfo info = new ProcessStartInfo(workProcessPath, semaphoreIdentifier);
                            info.CreateNoWindow = true;
                            Process process = Process.Start(info);
                            if (process != null)
                            {
                                success = true;
                            }
                            // When Process.Start returns null, reading Id throws
                            // NullReferenceException, which the catch below handles.
                            workProcessPid = (uint)process.Id;
                            workProcessInfo.dwProcessId = workProcessPid;
                        }
                        else
                        {
                            workProcessInfo.dwProcessId = 0;

                            STARTUPINFO info = new STARTUPINFO();
                            // The native functions require cb to hold the structure size.
                            info.cb = Marshal.SizeOf(info);
                            info.reserved1 = null;
                            info.desktop = null;
                            info.title = null;
                            info.dwFlags = 0;
                            info.reserved2 = 0;
                            info.reserved3 = 0;
                            String currentUsername = WindowsIdentity.GetCurrent().Name;
                            // Running as SYSTEM, the handler logs the account on and creates the
                            // process with that token; otherwise CreateProcessWithLogonW logs on
                            // and creates the process in one call.
                            if (System.Environment.UserName == "SYSTEM")
                            {
                                IntPtr userToken = IntPtr.Zero;
                                success = LogonUser(windowsUsername, windowsDomain, windowsPassword, 2, (int)0, out userToken);
                                if (success)
                                {
                                    // The token is closed right after the call whether or not it
                                    // succeeded; the worker starts in the bin folder with the
                                    // segment name as its command line.
                                    success = CreateProcessAsUser(userToken, workProcessPath, semaphoreIdentifier, null, null, true, 0, IntPtr.Zero, workProcessPath1, info, workProcessInfo);
                                    CloseHandle(userToken);
                                    if (!success)
                                    {
                                        error = "CreateProcessAsUser";
                                    }
                                }
                                else
                                {
                                    error = "LogonUser";
                                }
                            }
                            else
                            {
                                success = CreateProcessWithLogonW(windowsUsername, windowsDomain, windowsPassword, 0, workProcessPath, semaphoreIdentifier, 0, IntPtr.Zero, workProcessPath1, info, workProcessInfo);
                                if (!success)
                                {
                                    error = "CreateProcessWithLogonW";
                                }
                            }

                            if (!success)
                            {
                                // Read at once, so no later call can overwrite the code used for
                                // the error page.
                                lastError = Marshal.GetLastWin32Error();
                            }

                            workProcessPid = workProcessInfo.dwProcessId;
                        }
                        if (!success)
                        {
                            AuditLog.LogEvent(1, "DispatchPage", "PID: {0} Create process failed, error: {1} at: {2}", workProcessPid, lastError, error);
                            // The segment is released before the next attempt, which creates a new
                            // one under a new name.
                            sharedMemoryBlock.Dispose();
                            sharedMemoryBlock = null;
                            tries++;
                        }
                    }
                    catch (NullReferenceException ne)
                    {
                        try
                        {
                            // A zero pid means no worker was started, so the inner catch treats
                            // the attempt as failed.
                            if (workProcessPid == 0)
                            {
                                throw new InvalidOperationException("No work process was created");
                            }
                            // Throws when no process with that id is running; if one is, the
                            // attempt counts as a success.
                            Process.GetProcessById((int)workProcessPid);
                            success = true;
                        }
                        catch (Exception)
                        {
                            semaphoreIdentifier = null;
                            sharedMemoryBlock.Dispose();
                            // The attempt is counted, logged and followed by a one-second pause
                            // before the loop tries again.
                            if (tries++ < maxTries)
                            {
                                AuditLog.LogEvent(1, "DispatchPage", "PID: {0} Exception creating process {1}", workProcessPid, ne.ToString());
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                throw ne;
                            }
                        }
                    }
                } // end while

                if (!success)
                {
                    AuditLog.LogEvent(0, "DispatchPage", "Error creating work process: {0} Windows user: {1}\\{2}", lastError, windowsDomain, windowsUsername);
                    // The popup text follows the Win32 code: a privilege message for 1314, a login
                    // failure naming the account for 1326, and the bare code for any other value.
                    switch (lastError)
                    {
                        case 1314:
                            XmlPopup xmlPopup = new XmlPopup("Error creating work process.  Sufficient privileges not held (1314)");
                            context.Response.StatusCode = 400;
                            xmlPopup.WriteResponse(context.Response);
                            break;
                        case 1326:
                            XmlPopup xmlPopup2 = new XmlPopup("Login failure for {0}\\{1}", windowsDomain, windowsUsername);
                            context.Response.StatusCode = 400;
                            xmlPopup2.WriteResponse(context.Response);
                            break;
                        default:
                            XmlPopup page = new XmlPopup(String.Format("Error creating work process ({0}).", lastError));
                            context.Response.StatusCode = 400;
                            page.WriteResponse(context.Response);
                            break;
                    }
                    return false;
                } // endif

                if (sharedMemoryBlock != null)
                {
                    String type;
                    String assembly;
                    if (GetPageType(context, out type, out assembly))
                    {
                        sharedMemoryBlock.SetData(assembly);
                        sharedMemoryBlock.SetData(type);
                        sharedMemoryBlock.SetData(loginUsername);
                        sharedMemoryBlock.SetData(windowsDomain + @"\" + windowsUsername);
                        sharedMemoryBlock.SetData(windowsPassword);

                        // Serialize the request, it can't be passed directly across process bounderies.
                        HttpRequestWrapper requestWrapper = new HttpRequestWrapper(context.Request);
                        sharedMemoryBlock.SetData(requestWrapper.Serialize());

                        // Remaining time in ticks of 100 ns; with a 30 s timeout and 2 s already
                        // spent, 300,000,000 minus 20,000,000 leaves 280,000,000 ticks.
                        long timeout = settings.RequestTimeout * 10000000L - (DateTime.Now.Ticks - requestStartTime);
                        if (timeout <= 0)
                        {
                            throw new SemaphoreTimeoutException("Timeout before work process returned");
                        }

                        // Inform work process that shared memory setup is complete.
                        // wait for the rest of the request timeout for the work process to run
                        sharedMemoryBlock.WaitForInitialWrite((uint)(timeout / 10000));

                        // Return the result to the requesting client.
                        String sharedMemoryResult = sharedMemoryBlock.GetData();
                        // The first value read back is a status marker; on success the raw data
                        // that follows holds the serialized response.
                        if (sharedMemoryResult == "[SUCCESS]")
                        {
                            HttpResponseWrapper responseWrapper = HttpResponseWrapper.Deserialize(sharedMemoryBlock.GetRawData());
                            responseWrapper.WriteResponse(context.Response);
                        }
                        else
                        {
                            // Method failed in workprocess 
                            success = false;
                            // On failure the next value holds the worker's exception text; it is
                            // rethrown from the finally block after cleanup.
                            String originalException = sharedMemoryBlock.GetData();
                            lastException = new Exception(String.Format("Work process exception:  Original exception {0}", originalException));
                        } // end if
                    }
                    else
                    {
                        // Reached when the service lookup fails, including the case where no
                        // service matched in the loop above.
                        context.Response.StatusCode = 400;
                        XmlPopup popup = new XmlPopup(String.Format("Unable to read path info from Services.config.  Path: {0}", context.Request.Path));
                        popup.WriteResponse(context.Response);
                        return false;
                    } // endif 
                }
                else
                {
                    context.Response.StatusCode = 400;
                    XmlPopup popup = new XmlPopup(String.Format("Unable to create work process, error {0}", lastError));
                    popup.WriteResponse(context.Response);
                    return false;
                } // endif

                return success;
            }
            catch (SemaphoreTimeoutException)
            {
                try
                {
                    // A worker still running at timeout is killed, and its id is cleared so the
                    // finally block does not wait for it.
                    Process workProcess = Process.GetProcessById((int)workProcessInfo.dwProcessId);
                    workProcess.Kill();
                    workProcessInfo.dwProcessId = 0;
                }
                catch (Exception e)
                {
                    AuditLog.LogEvent(4, "DispatchPage", "Failed to kill work process PID {0}: {1}", workProcessInfo.dwProcessId, e.ToString());
                }
                context.Response.StatusCode = 400;
                // The localized text is a format string filled with the "server" query parameter.
                XmlPopup popup2 = new XmlPopup(String.Format(GetLocalString("Work Process Timeout"), context.Request.QueryString["server"]));
                popup2.WriteResponse(context.Response);

                return false;
            }
            catch (Exception e)
            {
                AuditLog.LogEvent(4, "DispatchPage", "Exception running work process: {0}", e);
                // The finally block still runs first, so the segment and handles are released
                // before the new exception leaves.
                throw new Exception("Exception running work process PID: " + workProcessPid + " : " + e.StackTrace);
            }
            finally
            {
                if (sharedMemoryBlock != null)
                {
                    // Disposed on every exit path.
                    sharedMemoryBlock.Dispose();
                }

                if (workProcessInfo.dwProcessId != 0)
                {
                    Process workProcess = null;
                    try
                    {
                        workProcess = Process.GetProcessById((int)workProcessInfo.dwProcessId);

                        try
                        {
                            // Polls every 200 ms; one initial sleep and 49 loop sleeps allow the
                            // worker up to about 10 seconds to exit.
                            Thread.Sleep(200);
                            for (int i = 1; !workProcess.HasExited && i < 50; i++)
                            {
                                AuditLog.LogEvent(6, "DispatchPage", "wait {0} for work process to end", i);
                                Thread.Sleep(200);
                            }
                            if (!workProcess.HasExited)
                            {
                                AuditLog.LogEvent(5, "DispatchPage", "Work process did not exit, attempt to kill it");
                                // A still running worker is killed unless its service type
                                // contained "domino".
                                if (skip == false)
                                {
                                    AuditLog.LogEvent(6, "DispatchPage", "About to workProcess.Kill");
                                    workProcess.Kill();
                                    AuditLog.LogEvent(6, "DispatchPage", "Back from workProcess.Kill");
                                }
                                else
                                {
                                    AuditLog.LogEvent(6, "DispatchPage", "Domino process did not exit");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            AuditLog.LogEvent(4, "DispatchPage", "Failed to kill work process (2) PID {0}: {1}", workProcessInfo.dwProcessId, e.ToString());
                        } // end try
                    }
                    catch
                    {
                        // workprocess id is not valid, just continue
                    }
                }

                // The handles are only set when the worker was started under another account.
                if (workProcessInfo != null && workProcessInfo.hProcess != IntPtr.Zero)
                {
                    // Both handles from the native call are closed once the worker is done with.
                    CloseHandle(workProcessInfo.hProcess);
                    CloseHandle(workProcessInfo.hThread);
                }

                if (lastException != null)
                {
                    // Thrown from the finally block, so a worker exception replaces the return
                    // value after all cleanup has run.
                    throw lastException;
                }
            }
        } // endmethod

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance for several requests; per-request state
        /// is kept in locals and the thread-static start time.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }       
    } // endclass
} // endnamespace
