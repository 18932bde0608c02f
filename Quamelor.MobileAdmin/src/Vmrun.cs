/*
 * Builds the mobile admin pages for managing virtual machines on a server by shelling out to
 * vmware-cmd.bat and a Perl status script under the scripting API install path read from the
 * registry. DisplayServiceHomePage is the entry point: it repairs the Perl script's library paths,
 * checks the install, and seeds or tests the stored credentials before listing VMs. Every command
 * goes through RunVmrunCMD or RunPerlScript, which read the per-server "VMware" credential
 * property and split the command output into lines. Later pages are reached through URLs carrying
 * the query values "vm" (config file path), "dn" (display name) and, for power operations, "cm".
 * Exceptions from any page reach DispatchMethod, which turns them into an error popup, except the
 * config-read failure that DisplayConfiguration raises on purpose.
 */
using System;
using System.IO;
using System.Management;
using Microsoft.Win32;
using Severity = Quamelor.MobileAdminSettings.LogLevelEnum;


namespace Quamelor.MobileAdmin
{
    public class Vmrun : WMIPage
    {
        MobileAdminSettings settings=new MobileAdminSettings();
        /// <summary>
        /// Cache for the install path; stays null until the registry lookup succeeds, so a failed
        /// lookup is retried on the next access.
        /// </summary>
        string _installPath=null;
        private string installPath
        {
            get
            {
                try
                {
                    if (_installPath==null)
                    {
                        // OpenSubKey returns null when the key is absent, so a missing install
                        // surfaces as a NullReferenceException on the next line and lands in the
                        // catch below.
                        Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\VMware, Inc.\\VMware VmPerl Scripting API");
                        _installPath = (string)regKey.GetValue("InstallPath");
                    }
                }
                catch (Exception)
                {
                    // The property then returns null, which callers such as DisplayServiceHomePage
                    // treat as "not installed".
                    LogAudit("Can't find VMware VmPerl Scripting API in registry");
                }
                return _installPath;
            }
        }

        /// <summary>
        /// Wraps the base dispatcher so that any exception thrown by a page handler becomes a 400
        /// error popup instead of an unhandled failure.
        /// </summary>
        override protected void DispatchMethod()
        {
            try
            {
                base.DispatchMethod();
            }
            catch (Exception e)
            {
                // errors reading the configuration file are silenced
                if (e.Message != "Error reading config file")
                {
                    LogAudit("Exception" + e.Message + e.StackTrace,Severity.Error);
                    XmlPopup xmlDoc = new XmlPopup(GetLocalString("Error"), e.Message, null);
                    Response.StatusCode = 400;
                    xmlDoc.WriteResponse(Response);
                }
            }
        }

        override protected MobileAdminDocument DisplayServiceHomePage()
        {
            // Both null (registry lookup failed) and an empty registry value stop the page before
            // any file or command work is done.
            if (installPath == null || installPath=="")
            {
                LogAudit("Cannot find installation of VMware VmPerl Scripting API 3", Severity.Error);
                XmlPopup pxmlDoc=new XmlPopup(GetLocalString("VMware VmPerl Scripting API 3 required."),this.ServerHomePage);
                Response.StatusCode = 400;
                return pxmlDoc;
            }

            // ensure the correct Install path is in the perl script

            string path = Path.Combine(Path.Combine(MobileAdminSettings.Instance.Path,"perlscripts"),"allstatus.pl");
            Stream sr = File.OpenRead(path);
            StreamReader sreader=new StreamReader(sr);
            string text=sreader.ReadToEnd();
            sr.Close();
            // Case-insensitive substring test: if the install path already appears anywhere in
            // allstatus.pl, the script is assumed to have the right library paths and is left
            // alone.
            if (text.ToLower().IndexOf(installPath.ToLower())==-1)
            {
                // read the prepended text
                path = Path.Combine(Path.Combine(MobileAdminSettings.Instance.Path,"perlscripts"),"preallstatus.pl");
                sr =  File.OpenRead(path);
                sreader=new StreamReader(sr);
                string preText=sreader.ReadToEnd();
                // Only the reader is closed here; closing the StreamReader also closes the
                // underlying stream opened above.
                sreader.Close();

                // Prepends a Perl BEGIN block that sets @INC to two directories under the install
                // path. installPath is concatenated with no separator, so the registry value is
                // expected to end with a backslash. The inserted path is also what makes the test
                // above succeed on the next visit.
                string text2 = "BEGIN { if ($^O eq \"MSWin32\") { @INC = (  # Set the path to your VmPerl Scripting directory if different \r\n'"+installPath+"perl5\\site_perl\\5.005',\r\n'"+installPath+"perl5\\site_perl\\5.005\\MSWin32-x86'); } }";

                // Resets path to allstatus.pl so that the script run further down is the rewritten
                // file. In the other branch path already holds this value.
                path = Path.Combine(Path.Combine(MobileAdminSettings.Instance.Path,"perlscripts"),"allstatus.pl");
                // Opened with append set to false, so the file is replaced by the new header
                // followed by the contents of preallstatus.pl.
                StreamWriter sw =new StreamWriter(path, false);
                sw.Write(text2);
                sw.Write(preText);

                sw.Flush();
                sw.Close();
            }

            // check the path is correct
            if (!File.Exists(installPath+"/vmware-cmd.bat"))
            {
                LogAudit("Cannot find vmware-cmd.bat in installation of VMware VmPerl Scripting API 3", Severity.Error);
                XmlPopup pxmlDoc=new XmlPopup(GetLocalString("Cannot find vmware-cmd.bat, successful installation of VMware VmPerl Scripting API 3 required."),this.ServerHomePage);
                Response.StatusCode = 400;
                return pxmlDoc;
            }

            // check the credentials are stored
            string up=this.CurrentUserInfo.GetProperty(this.ServerName,"VMware", true);
            // No stored credentials means the ConnectAs pair is tried first. An empty value saved
            // by DoLogin also lands here, so it is reseeded from ConnectAs on the next home page
            // load.
            if (up==null || up=="")
            {
                LogAudit("VMware credentials set to ConnectAs credentials", Severity.Verbose);
                this.CurrentUserInfo.SetProperty(this.ServerName,"VMware",ConnectAsUsername+":"+ConnectAsPassword, true);
                this.CurrentUserInfo.Save();

                // run the command and see if it authenticates
                string[] outResults=this.RunVmrunCMD(" -l");
                // The "-l" listing is used only as a login probe: any output line containing
                // "Login failed" removes the seeded credentials and sends the user to the login
                // form.
                foreach (string oline in outResults)
                {
                    if (oline.ToLower().IndexOf("Login failed".ToLower())!=-1)
                    {
                        LogAudit("ConnectAs credentials failed to authenticate with VMware", Severity.Verbose);
                        this.CurrentUserInfo.RemoveProperty(this.ServerName, "VMware");
                        this.CurrentUserInfo.Save();
                        return DisplayLogin();
                    }
                }
            }

            // credentials have been set , run the perl script to list the registered VMs
            XmlList xmlDoc =new XmlList(GetLocalString("Registered VMs on {0}", ServerName), "vmware.png");

            // check whether the server reports its resources
            string[] results = this.RunVmrunCMD(" -s getresource system.sys.vmkUptime");
            // Only the first output line is checked; unless it reports VMControl error -10, the
            // server answers resource queries and the Server Info link is offered.
            if (results[0].ToLower().IndexOf("vmcontrol error -10")==-1)
            {
                // server resources are available
                xmlDoc.AddLink(GetLocalString("Server Info"), CreateUrl(new MobileAdminCommand(this.DisplayServerInfo)));
            }

            // Runs allstatus.pl. RunPerlScript appends the server name, user name and password as
            // further arguments.
            results=RunPerlScript("\""+path+"\"");
            for (int i=0;i<results.Length;i++)
            {
                // error
                if (results[i].IndexOf('^')==-1 && (results[i].ToLower().IndexOf("VMControl error".ToLower())!=-1 
                    || results[i].ToLower().IndexOf("Permission Denied".ToLower())!=-1 
                    || results[i].ToLower().IndexOf("No such file".ToLower())!=-1
                    || results[i].ToLower().IndexOf("Error".ToLower())!=-1)) 
                {
                    // authentication failed - display the error and a link to the credentials dialog
                    XmlForm error = new XmlForm(string.Format("VMware error on {0}", ServerName), "vmware.png");
                    error.AddLabel(results[i]);
                    error.AddLink(GetLocalString("Authenticate"), CreateUrl(new MobileAdminCommand(this.DisplayLogin)));
                    error.AddBack(GetLocalString("Back"), this.ServerHomePage);
                    Response.StatusCode = 400;
                    return error;
                }
            }
            
            // This exact first line is how the script reports an empty inventory; the match is
            // exact and case-sensitive.
            if (results[0]=="no registered VMs")
            {
                // no registered vms
                XmlForm noRegVMs = new XmlForm(string.Format("{0}", ServerName), "vmware.png");
                noRegVMs.AddLabel(GetLocalString("No registered guest VMs"));
                noRegVMs.AddBack(GetLocalString("Back"), this.ServerHomePage);
                Response.StatusCode = 400;
                return noRegVMs;
            }
            
            for (int i=0;i<results.Length;i++)
            {
                try 
                {
                    // Each record line has the form path^displayName^state. For example
                    // "C:\vms\a.vmx^Web^VM_EXECUTION_STATE_ON" lists "Web" with the running icon.
                    // A line with fewer than three fields throws, is logged, and is skipped
                    // without stopping the loop.
                    string vm = results[i].Split('^')[0];
                    string displayName= results[i].Split('^')[1];
                    string state= results[i].Split('^')[2];
                    // Icon choice: running gets vmwarer.png, suspended gets vmwares.png, and every
                    // other state gets the plain icon.
                    if (state=="VM_EXECUTION_STATE_ON")
                    {
                        xmlDoc.AddItem(displayName,CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm, "dn",displayName}), "vmwarer.png");
                    }
                    else if (state=="VM_EXECUTION_STATE_SUSPENDED")
                    {
                        xmlDoc.AddItem(displayName,CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm, "dn",displayName}), "vmwares.png");
                    }
                    else
                    {
                        xmlDoc.AddItem(displayName,CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm, "dn",displayName}), "vmware.png");
                    }

                } 
                catch (Exception e2)
                {
                    LogAudit("Exception: cannot parse results , "+e2.Message+", "+results[i], Severity.Error);
                }

            }
            xmlDoc.AddBack(GetLocalString("Back"), this.ServerHomePage);
            return xmlDoc;
        }

        /// <summary>
        /// Queries host resources one at a time and adds a label for each. Every answer is read as
        /// the text after "= " on the first output line.
        /// </summary>
        MobileAdminDocument DisplayServerInfo()
        {
            XmlForm xmlDoc = new XmlForm(GetLocalString("Server Info")+this.ServerName, "vmware.png");
            
            // Starts as a one-element array so the log line in the catch can read results[0] even
            // if the first command throws.
            string[] results=new string[]{""};
            try 
            {
                // uptime of system
                results = this.RunVmrunCMD(" -s getresource system.sys.vmkUptime");
                string res = results[0].Substring(results[0].IndexOf("=")+2);
                // Integer division truncates: "system.sys.vmkUptime = 7200" gives res "7200", and
                // 7200/60/60 shows 2. A value of 7199 would show 1.
                xmlDoc.AddLabel(GetLocalString("VMkernel uptime (hours):"), (int.Parse(res)/60/60).ToString());

                // physical mem available to guests and memory usage
                results = this.RunVmrunCMD(" -s getresource system.mem.avail");
                res = results[0].Substring(results[0].IndexOf("=")+2);
                // The raw value is divided by 1000 with integer division before display.
                xmlDoc.AddLabel(GetLocalString("Physical memory available for guests (MB):"), (int.Parse(res)/1000).ToString());

                results = this.RunVmrunCMD(" -s getresource system.mem.size");
                res = results[0].Substring(results[0].IndexOf("=")+2);
                xmlDoc.AddLabel(GetLocalString("Memory used by guests (MB):"), (int.Parse(res)/1000).ToString());

                results = this.RunVmrunCMD(" -s getresource system.mem.reservedMem");
                res = results[0].Substring(results[0].IndexOf("=")+2);
                xmlDoc.AddLabel(GetLocalString("Memory reserved guests (MB):"), (int.Parse(res)/1000).ToString());

                results = this.RunVmrunCMD(" -s getresource system.mem.COS");
                res = results[0].Substring(results[0].IndexOf("=")+2);
                xmlDoc.AddLabel(GetLocalString("Memory used by service console (MB):"), (int.Parse(res)/1000).ToString());

                // CPU
                results = this.RunVmrunCMD(" -s getresource system.cpu.number");
                // The CPU count drives the per-CPU loop below. If it fails to parse, the catch
                // ends the page with the labels added so far.
                int cpuno=int.Parse(results[0].Substring(results[0].IndexOf("=")+2));
                // Number of cpus
                xmlDoc.AddLabel(GetLocalString("# CPUs:"), (results[0].Substring(results[0].IndexOf("=")+2)));

                // cpu usage
                for (int i=0;i<cpuno;i++)
                {
                    // Each CPU index from 0 to cpuno-1 costs two more command runs, one for idle
                    // seconds and one for used seconds.
                    results = this.RunVmrunCMD(" -s getresource system.cpu."+i.ToString()+".idlesec");
                    string IdleTime=results[0].Substring(results[0].IndexOf("=")+2);
                    xmlDoc.AddLabel(GetLocalString("Idle time cpu #")+i.ToString()+" (secs): ", IdleTime);

                    results = this.RunVmrunCMD(" -s getresource system.cpu."+i.ToString()+".usedsec");
                    string UsedTime=results[0].Substring(results[0].IndexOf("=")+2);
                    xmlDoc.AddLabel(GetLocalString("Used time cpu #")+i.ToString()+" (secs): ", UsedTime);
                }
                
            } 
            catch (System.Exception e)
            {
                // Any failure, whether a missing "=" in the output or a non-numeric value, stops
                // the remaining queries. The partially filled form is still returned.
                LogAudit("Exception: cannot parse results , "+results[0]+", "+e.Message, Severity.Error);

            }

            xmlDoc.AddBack(GetLocalString("Back"), this.ServiceHomePage);
            Response.StatusCode = 400;
            return xmlDoc;
        }

        MobileAdminDocument DisplayRegisteredVM()
        {
            // Quotes are removed because vm is wrapped in double quotes when passed to
            // vmware-cmd.bat.
            string vm = StripQuotes(Request.QueryString["vm"]);
            string displayName = Request.QueryString["dn"];

            Response.StatusCode = 400;
            
            string[] results= this.RunVmrunCMD("\""+vm+"\" getstate");
            // getstate output is parsed like the other commands, using the text after "= " (for
            // example "on", "off", "suspended" or "stuck").
            string state = results[0].Substring(results[0].IndexOf("=")+2);
            string icon = "vmware.png";
            if (state=="on")
            {
                icon = "vmwarer.png";
            }
            if (state=="suspended")
            {
                icon = "vmwares.png";
            }
            XmlForm xmlDoc = new XmlForm(displayName+GetLocalString(" on ")+this.ServerName, icon);
            xmlDoc.AddLabel(GetLocalString("Name:"), displayName);
            results= this.RunVmrunCMD("\""+vm+"\" getconfig guestOS");
            string guestOS = results[0].Substring(results[0].IndexOf("=")+2);
            xmlDoc.AddLabel(GetLocalString("Guest OS:"), guestOS);
            results= this.RunVmrunCMD("\""+vm+"\" getconfig memsize");
            string memsize = results[0].Substring(results[0].IndexOf("=")+2);
            xmlDoc.AddLabel(GetLocalString("memsize:"), memsize);

            // "stuck" is shown to the user as "requires user input". The exact-case comparison
            // here and the lower-cased one below agree for the lower-case values the command
            // returns.
            if (state=="stuck")
            {
                xmlDoc.AddLabel(GetLocalString("Current state:"), GetLocalString("requires user input"));
            }
            else
            {
                xmlDoc.AddLabel(GetLocalString("Current state:"), state);
            }
            if(state.ToLower()=="stuck")
            {
                xmlDoc.AddLink(GetLocalString("User input"), CreateUrl(new MobileAdminCommand(this.DisplayStuck), new string[]{"vm", vm,"dn",displayName}));
            }
            else 
            {
                if (state.ToLower()=="on")
                {
                    // grab the uptime
                    results = this.RunVmrunCMD("\""+vm+"\" getuptime");
                    string uptimeTicks=results[0].Substring(results[0].IndexOf("=")+2);
                    xmlDoc.AddLabel(GetLocalString("Uptime ticks:"), uptimeTicks);

                    // grab the heartbeat
                    results = this.RunVmrunCMD("\""+vm+"\" getheartbeat");
                    string hBTicks=results[0].Substring(results[0].IndexOf("=")+2);
                    xmlDoc.AddLabel(GetLocalString("Heart beat ticks:"), hBTicks);
                    // Heartbeat percentage is beats divided by uptime ticks. For example 45 beats
                    // over 50 ticks gives 0.9, shown as 90%.
                    float beats=int.Parse(hBTicks);
                    float hb=int.Parse(uptimeTicks);
                    // The tiny constant keeps the divisor non-zero when uptime is 0. The clamp
                    // below keeps the displayed value within 0 to 100.
                    int beatPc=(int)((beats/(hb+0.00000001))*100);
                    if (beatPc>100)
                    {
                        beatPc=100;
                    }
                    if (beatPc<0)
                    {
                        beatPc=0;
                    }
                    xmlDoc.AddLabel(GetLocalString("Heart beat:"), beatPc.ToString()+"%");
                }

            }

            xmlDoc.AddLabel("Configuration File:", vm);
            
            // The links offered depend on the state. "Resume" for a suspended VM sends cm=Start,
            // so DoPowerOp issues a start command to resume it.
            if (state.ToLower()=="off")
            {
                // start
                xmlDoc.AddLink(GetLocalString("Start"), CreateUrl(new MobileAdminCommand(this.DoPowerOp), new string[]{"vm", vm, "cm", "Start","dn",displayName}));
            
            }
            else if (state.ToLower()=="on")
            {
                // stop, reset, suspend
                xmlDoc.AddLink(GetLocalString("Stop"), CreateUrl(new MobileAdminCommand(this.DoPowerOp), new string[]{"vm", vm, "cm", "Stop","dn",displayName}));
                xmlDoc.AddLink(GetLocalString("Reset"), CreateUrl(new MobileAdminCommand(this.DoPowerOp), new string[]{"vm", vm, "cm", "Reset","dn",displayName}));
                xmlDoc.AddLink(GetLocalString("Suspend"), CreateUrl(new MobileAdminCommand(this.DoPowerOp), new string[]{"vm", vm, "cm", "Suspend","dn",displayName}));
            }
            else if(state.ToLower()=="suspended")
            {
                // resume
                xmlDoc.AddLink(GetLocalString("Resume"), CreateUrl(new MobileAdminCommand(this.DoPowerOp), new string[]{"vm", vm, "cm", "Start","dn",displayName}));
            }
            
            xmlDoc.AddBack(GetLocalString("Back"), this.ServiceHomePage);
            return xmlDoc;


        }

        /// <summary>
        /// Runs a power command built as vm path, lower-cased cm and access mode, then picks a
        /// popup from the first output line.
        /// </summary>
        MobileAdminDocument DoPowerOp()
        {
            Response.StatusCode = 400;
            string vm = StripQuotes(Request.QueryString["vm"]);
            // cm comes from the query string and is placed unquoted on the command line, so shell
            // metacharacters and spaces are removed first.
            string cm = StripShellChars(Request.QueryString["cm"]);
            string displayName = Request.QueryString["dn"];
            // The access mode is fixed, so every command in this method is sent with trysoft.
            string access="trysoft";
            string[] results;
            if (cm.ToLower()=="stop" || cm.ToLower()=="reset")
            {
                // Stop and reset are launched without waiting for exit. The synthetic result "stop
                // 1" or "reset 1" then satisfies the success test below, because it contains both
                // cm and "1".
                this.RunVmrunCMD("\""+vm+"\" "+cm.ToLower()+" "+access, false);
                // don't wait for startup if stop or reset for VMware server
                results = new string[]{cm.ToLower()+" 1",""};
            }
            else
            {
                results= this.RunVmrunCMD("\""+vm+"\" "+cm.ToLower()+" "+access);
            }
            if (results[0].IndexOf("Virtual machine requires user input to continue")!=-1)
            {
                string message=GetLocalString("Virtual machine requires user input to continue");
                XmlPopup popup = new XmlPopup(message, 
                    CreateUrl(new MobileAdminCommand(this.DisplayStuck), new string[]{"vm", vm,"dn",displayName}));
                return popup;
            }
            else if (results[0].ToLower().IndexOf("vmcontrol error")!=-1)
            {
                string message=GetLocalString("operation failed.") +" "+results[0];
                XmlPopup popup = new XmlPopup(message, 
                    CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm,"dn",displayName}));
                return popup;
            }
            else if (results[0].ToLower().IndexOf(cm.ToLower())!=-1 && results[0].ToLower().IndexOf("1")!=-1 || results[0].ToLower().IndexOf("command issued") != -1)
            {
                // Because access is always trysoft, stop and reset reach the else branch and get
                // the message that shutdown can take time.
                if (cm.ToLower()=="start" || cm.ToLower()=="suspend" || (cm.ToLower()=="stop" && access=="hard"))
                {
                    string message=GetLocalString("operation successful");
                    XmlPopup popup = new XmlPopup(message, 
                        CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm,"dn",displayName}));
                    return popup;
                }
                else
                {
                    string message=GetLocalString("Stop and reset operations can take some time to complete as the guest OS shuts down.");
                    XmlPopup popup = new XmlPopup(message, 
                        CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm,"dn",displayName}));
                    return popup;
                }
            }
            else 
            {
                string message=GetLocalString("operation failed")+" "+results[0];
                XmlPopup popup = new XmlPopup(message, 
                    CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm,"dn",displayName}));
                return popup;
            }
        }

        /// <summary>
        /// Shows the question a stuck VM is waiting on and offers a text field whose answer is
        /// posted to DoVMAnswerStuck.
        /// </summary>
        MobileAdminDocument DisplayStuck()
        {
            Response.StatusCode = 400;
            string vm = StripQuotes(Request.QueryString["vm"]);
            string displayName = Request.QueryString["dn"];
            // Runs the answer command with a fixed input string so the prompt is printed. Only the
            // lines before the first "Select choice" line are kept as the question text.
            string[] results= this.RunVmrunCMD("\""+vm+"\" answer", "999999", true);
            string msgs="";
            for (int i=0;i<results.Length;i++)
            {
                if (results[i].ToLower().IndexOf("Select choice".ToLower())!=-1)
                {
                    break;
                }
                // Lines are joined with no separator, because RunVmrunCMD has already removed the
                // line breaks.
                msgs=msgs+results[i];
            }

            XmlForm guestConfig = new XmlForm(GetLocalString("User input required"));
            guestConfig.AddLabel(msgs);

            // The field defaults to "0", so submitting without typing anything sends 0 as the
            // answer.
            guestConfig.AddTextfield(GetLocalString("Answer:"),"0", true);
        
            guestConfig.AddSubmit(GetLocalString("Save"), CreateUrl(new MobileAdminCommand(this.DoVMAnswerStuck), new string[]{"vm", vm,"dn",displayName}));
            guestConfig.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm,"dn",displayName}));

            return guestConfig;
        }

        MobileAdminDocument DoVMAnswerStuck()
        {
            string vm = StripQuotes(Request.QueryString["vm"]);
            // The answer is read by the raw field name "Answer:" and passed to RunVmrunCMD as its
            // answer input, not as part of the argument string.
            string answers = Request.Form["Answer:"];
            string displayName = Request.QueryString["dn"];

            LogAudit("answering question with "+answers, Severity.Verbose);
            this.RunVmrunCMD("\""+vm+"\" answer", answers, true);

            XmlPopup popup = new XmlPopup(GetLocalString("User input sent to VM"), 
                CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm,"dn",displayName}));
            return popup;

        }


        /// <summary>
        /// For products other than "esx", the VM's config file is read over a share and shown as
        /// plain text. For esx, a form is built from getconfig queries instead.
        /// </summary>
        MobileAdminDocument DisplayConfiguration()
        {
            string vm = StripQuotes(Request.QueryString["vm"]);
            string displayName = Request.QueryString["dn"];
            string[] results= this.RunVmrunCMD("\""+vm+"\" getproductinfo product");
            string server = results[0].Substring(results[0].IndexOf("=")+2);
            if (server!="esx")
            {
                // workstation - can read the config file as  a text file
                System.IO.Stream stream = null;
                try 
                {
                    // The path must match a line of the "-l" listing, so only registered VM config
                    // files are opened here.
                    if (!IsRegisteredVM(vm))
                    {
                        throw new Exception("not a registered VM");
                    }
                    stream=File.OpenRead(getUNCPath(vm));
                    System.IO.StreamReader sreader=new System.IO.StreamReader(stream);
                    string cfgFile=sreader.ReadToEnd();
                    XmlText tview =new XmlText(displayName+GetLocalString(" Configuration"),cfgFile,false);
                    tview.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm,"dn",displayName}));
                    return tview;

                } 
                catch (Exception e)
                {
                    LogAudit("failed reading config file "+vm+" "+e.Message, Severity.Error);
                    // The original error is logged above and replaced with this fixed message,
                    // which DispatchMethod recognises and suppresses.
                    throw new Exception("Error reading config file");
                }
                finally
                {
                    // Runs on both the success and the failure path, so the stream is closed even
                    // after the text view has been built and returned.
                    if (stream!=null)
                    {
                        stream.Close();
                    }
                }
            }
            else
            {
                // get the displayname and guestOS from the configuration file
                XmlForm xmlDoc = new XmlForm(displayName+GetLocalString(" Configuration"));

                // config file
                xmlDoc.AddLabel(GetLocalString("configuration file:"), vm);

                // memory size
                results= this.RunVmrunCMD("\""+vm+"\" getconfig memsize");
                string memsize = results[0].Substring(results[0].IndexOf("=")+2);
                xmlDoc.AddLabel(GetLocalString("memsize:"), memsize);

                xmlDoc.AddLabel(GetLocalString("display name:"), displayName);

                results= this.RunVmrunCMD("\""+vm+"\" getconfig guestOS");
                string guestOs = results[0].Substring(results[0].IndexOf("=")+2);
                xmlDoc.AddLabel(GetLocalString("Guest OS:"), "'"+guestOs+"'");

                xmlDoc.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.DisplayRegisteredVM), new string[]{"vm", vm,"dn",displayName}));
                return xmlDoc;
            }
        }
        /// <summary>
        /// Login form whose two field labels are also the keys DoLogin reads from the posted form.
        /// </summary>
        MobileAdminDocument DisplayLogin()
        {
            XmlForm xmlDoc=new XmlForm(GetLocalString("VMware Login {0}", this.ServerName), "vmware.png");
            xmlDoc.AddLabel(GetLocalString("Please enter your VMware user name and password"));
            xmlDoc.AddTextfield(GetLocalString("User name:"), "", false);
            xmlDoc.AddPassword(GetLocalString("Password:"), "", false);
            xmlDoc.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
            xmlDoc.AddSubmit(GetLocalString("Save"), CreateUrl(new MobileAdminCommand(this.DoLogin)));
            Response.StatusCode = 400;
            return xmlDoc;
        }
        MobileAdminDocument DoLogin()
        {
            // The keys are the localized labels from DisplayLogin, so the lookup only matches when
            // both pages use the same localization. Both values are trimmed.
            string username=this.Request.Form.Get(GetLocalString("User name:")).Trim();
            string pass=this.Request.Form.Get(GetLocalString("Password:")).Trim();
            if (username=="")
            {
                // An empty user name stores an empty credential. DisplayServiceHomePage then
                // reseeds it from the ConnectAs credentials.
                this.CurrentUserInfo.SetProperty(this.ServerName,"VMware","", true);
            }
            else
            {
                this.CurrentUserInfo.SetProperty(this.ServerName,"VMware",username+":"+pass, true);
            }
            this.CurrentUserInfo.Save();

            // Checks the new credentials with a listing command. If no line says "login failed",
            // the home page is rebuilt directly with them.
            string[] results=this.RunVmrunCMD("\"-l\"");
            for(int i=0;i<results.Length;i++)
            {
                if (results[i].ToLower().IndexOf("login failed".ToLower())!=-1)
                {
                    Response.StatusCode = 400;
                    XmlPopup popup=new XmlPopup(results[i], CreateUrl(new MobileAdminCommand(this.DisplayLogin)));
                    LogAudit("VMware User name and Password incorrect.", Severity.Error);
                    return popup;
                }
            }
            return this.DisplayServiceHomePage();
        }

        /// <summary>
        /// Runs the Perl status script with perl.exe from the install directory. The server name,
        /// user name and quoted password are appended after args.
        /// </summary>
        protected string[] RunPerlScript(string args)
        {
            string cmdPath =installPath+"\\perl.exe ";
            bool wait=true;
			string up=this.CurrentUserInfo.GetProperty(this.ServerName,"VMware", true);
			// Splitting with a limit of 2 keeps colons inside the password. For example
			// "admin:p:w" gives user "admin" and password "p:w".
			string[] cUp=up.Split(new char[]{':'}, 2);
            cUp[0]=StripShellChars(cUp[0]);
            if (cUp.Length>1)
            {
                cUp[1]=StripQuotes(cUp[1]);
            }
            // The whole command line is wrapped in an extra pair of quotes around the
            // already-quoted executable path, so it arrives as a single quoted string.
            string results=this.runLocalCommand("\"\""+cmdPath+"\" "+args +" "+this.ServerName.ToLower() +" "+cUp[0]+" \""+cUp[1]+"\"\"", installPath, wait);
            LogAudit("vm perl output:'"+results+"'", Severity.Verbose);
            // Output is normalised into lines: trailing CR/LF removed, CRLF turned into CR, then
            // split on CR. For example "a\r\nb\r\n" becomes ["a","b"], and empty output becomes
            // [""], so results[0] always exists.
            results=results.TrimEnd('\r','\n');
            results=results.Replace("\r\n","\r");
            string[] result=results.Split('\r');
            return result;
        }

        protected string[] RunVmrunCMD(string args)
        {
            // Convenience overload: no answer input, and waits for the command to exit.
            return this.RunVmrunCMD(args, null, true);
        }
        protected string[] RunVmrunCMD(string args, bool waitForExit)
        {
            return this.RunVmrunCMD(args, null, waitForExit);
        }

            
        /// <summary>
        /// Central runner for vmware-cmd.bat. It adds host and credential switches when the target
        /// is another machine, optionally feeds an answer, and returns the output as lines.
        /// </summary>
        protected string[] RunVmrunCMD(string args, string ans, bool waitForExit)
        {

            string cmd = installPath+"/vmware-cmd.bat ";

			string up=this.CurrentUserInfo.GetProperty(this.ServerName,"VMware", true);
			string[] cUp=up.Split(new char[]{':'}, 2);
            cUp[0]=StripShellChars(cUp[0]);
            if (cUp.Length>1)
            {
                cUp[1]=StripQuotes(cUp[1]);
            }
            else
            {
                // A stored value without a colon is treated as a user name with an empty password,
                // so cUp[1] is always present below.
                cUp=new string[]{cUp[0], ""};
            }
            string results;
            // When the target server is this machine, no -H/-U/-P switches are added, and the
            // command runs under the process's own identity.
            if (Environment.MachineName.ToLower()==this.ServerName.ToLower())
            {
                LogAudit("vm command :'\"\""+cmd+"\" "+args +"\" " +installPath+"'", Severity.Verbose);
                if (ans==null)
                {
                   results = this.runLocalCommand("\"\""+cmd+"\" "+args +"\"", installPath, waitForExit);
                }
                else
                {
                    // With an answer supplied, the call always waits for exit, whatever
                    // waitForExit says, because the answer overload receives true.
                    results = this.runLocalCommand("\"\""+cmd+"\" "+args +"\"", installPath, ans, true);
                }
            }
            else
            {
                // The logged command line masks the password with asterisks; the executed command
                // on the lines below carries the real one.
                LogAudit("vm command :'\"\""+cmd+"\" -H "+this.ServerName +" -U "+cUp[0]+" -P \"****\" "+args +"\"" +installPath+"'", Severity.Verbose);
                if (ans==null)
                {
                    results = this.runLocalCommand("\"\""+cmd+"\" -H "+this.ServerName +" -U "+cUp[0]+" -P \""+cUp[1]+"\" "+args +"\"", installPath, waitForExit);
                }
                else
                {
                    results = this.runLocalCommand("\"\""+cmd+"\" -H "+this.ServerName +" -U "+cUp[0]+" -P \""+cUp[1]+"\" "+args +"\"", installPath, ans, true);
                }
            }

            LogAudit("vm command output:'"+results+"'", Severity.Verbose);
            // Same line splitting as RunPerlScript, so callers can always index results[0].
            results=results.TrimEnd('\r','\n');
            results=results.Replace("\r\n","\r");
            string[] result=results.Split('\r');
            return result;
        }
        /// <summary>
        /// Turns a server-local path such as "C:\vms\a.vmx" into a UNC path and connects to its
        /// share root before returning it.
        /// </summary>
        private string getUNCPath(string strFile)
        {
            // map the local path of the file to a UNC path on the server
            string drive=strFile.Substring(0, strFile.IndexOf(":")+1);
            // The drive is everything up to and including the first colon. Single quotes are
            // removed because the value is embedded in a quoted WMI query.
            drive=drive.Replace("'","");
            ManagementObject logicalDevice=GetManagementObject("select * from Win32_LogicalDisk where DeviceID='"+drive+"'");
            if (logicalDevice==null)
            {
                // If the drive is not found among logical disks, mapped logical disks are tried
                // next.
                logicalDevice=GetManagementObject("select * from Win32_MappedLogicalDisk where DeviceID='"+drive+"'");
            }
            string unc=null; 
            // For DriveType 4, the drive's ProviderName replaces the drive letter. For example a
            // ProviderName of \\host\share plus "\vms\a.vmx" gives \\host\share\vms\a.vmx.
            if ((uint)logicalDevice["DriveType"]==4)
            {
                    // get the unc path
                    unc= logicalDevice["ProviderName"].ToString()+strFile.Substring(strFile.IndexOf(":")+1);
            }
            else
            {
                // Otherwise the administrative share form is used, for example
                // "\\SRV\C$\vms\a.vmx".
                unc= @"\\"+ServerName+"\\"+strFile.Replace(':','$');
            }
            // Finds the fourth backslash so the substring is the share root. For
            // "\\SRV\C$\vms\a.vmx" the index lands after "C$", giving "\\SRV\C$".
            int idx=unc.IndexOf(@"\");
            idx=unc.IndexOf(@"\", idx+1);
            idx=unc.IndexOf(@"\", idx+1);
            idx=unc.IndexOf(@"\", idx+1);
            ConnectToShare(unc.Substring(0,idx));
            return unc;

        }

        /// <summary>
        /// Returns true only if some line of the "-l" listing equals vm after trimming, compared
        /// case-insensitively. Null or blank input returns false without running a command.
        /// </summary>
        private bool IsRegisteredVM(string vm)
        {
            if (vm==null || vm.Trim()=="")
            {
                return false;
            }
            foreach (string line in this.RunVmrunCMD(" -l"))
            {
                if (string.Compare(line.Trim(), vm.Trim(), true)==0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes double quotes, &amp;, |, &lt;, &gt;, ^, % and spaces. For example "a b&amp;c"
        /// becomes "abc". Null is returned unchanged.
        /// </summary>
        private static string StripShellChars(string value)
        {
            if (value==null)
            {
                return null;
            }
            foreach (char c in "\"&|<>^% ")
            {
                value=value.Replace(c.ToString(),"");
            }
            return value;
        }

    }
}
