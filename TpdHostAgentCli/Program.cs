/*
 * Command-line front end that controls a Windows service and edits its settings. Main checks the
 * argument count, logs the typed command, builds a ServiceController for the service, then
 * dispatches on the first argument. Start, stop and refresh send control requests and poll the
 * service status until it changes. Status and set read or write settings through
 * TpdHostAgentSettings. List, push and rec gather host information through TpdHostInfoHelper and
 * print or exchange it, and inq issues a SCSI inquiry and prints the returned bytes. The static
 * controller fields are shared by all commands and are recreated by InitServiceController, which
 * must succeed before any command runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ServiceProcess;
using TpdHostInfo;
using TpdHostAgentSvc;

namespace TpdHostAgentCli
{
    class Program
    {
        /// <summary>
        /// Controller for the service named by tpdSvc. It is replaced on each InitServiceController
        /// call, so each status poll reads from a fresh instance.
        /// </summary>
        static ServiceController svcCtr;
        /// <summary>
        /// Kept so its ServiceName can name the controller. It is disposed and rebuilt together
        /// with svcCtr.
        /// </summary>
        static TpdHostAgentService tpdSvc;
        /// <summary>
        /// Settings loaded by the status command and by list, push and rec, then printed by
        /// PrintConfiguration. It stays null until one of those paths runs.
        /// </summary>
        static Dictionary<TpdHostAgentSettingaParam, object> AgentConfig;

        /// <summary>
        /// One to three arguments are accepted; any other count prints usage before anything is
        /// logged. Most failures return early, so the closing log line is written only when a
        /// command reaches its break.
        /// </summary>
        static void Main(string[] args)
        {
            LogBase.TraceLevel = (int)TraceLevel.Verbose; // default trace all level
            LogBase.MaxLogfileNumber = 5;
            var config = new TpdHostAgentSettings();

            if (args.Length == 0 || args.Length > 3)
            {
                Usage();
                return;
            }

            Log.Write(TraceLevel.Info, ">>>>>>Start the CLI program.");
            // Rebuilds the typed arguments with a leading space before each one, so the log line
            // reads like the original command. For example, the arguments start and x give " start
            // x".
            string command = "";
            foreach (var c in args)
            {
                command += " " + c; 
            }
            Log.Write(TraceLevel.Info, "User typed command: TpdHostAgent" + command);

            // The controller is created even for help and set, so a failure here ends the program
            // before any command runs.
            if (!InitServiceController()) return;

            switch (args[0].ToLower())
            {
                case "help":
                    Usage();
                    return;
                case "start":
                    StartService();
                    break;
                case "stop":
                    StopService();
                    break;
                case "refresh":
                    // Refresh is a stop, then a fresh controller, then a start. If the stop does
                    // not reach Stopped within the wait, the start is not attempted.
                    if (!StopService()) return;
                    if (!InitServiceController()) return;
                    StartService();
                    break;
                case "status":
                    Console.WriteLine("Host Explorer Service is " + svcCtr.Status.ToString());
                    AgentConfig = new TpdHostAgentSettings().Settings;
                    PrintConfiguration();
                    break;
                case "set":
                    if (args.Length != 3)
                    {
                        Usage();
                        return;
                    }
                    // Every character must be a digit, so a sign is refused here: "-5" fails on
                    // the '-'. That leaves zero as the only value the val <= 0 checks below can
                    // catch.
                    foreach (char c in args[2].ToCharArray())
                    {
                        if (!char.IsDigit(c))
                        {
                            Console.WriteLine("Only interger values supported");
                            Usage();
                            return;
                        }
                    }
                    int val;
                    // An empty value, or one beyond the integer range, is refused the same way.
                    if (!Util.ConvertToInt(args[2], out val))
                    {
                        Console.WriteLine("Only interger values supported");
                        Usage();
                        return;
                    }

                    // Parameter names match without regard to case, and an unknown name prints
                    // usage and changes nothing. Each accepted value is written as a DWord.
                    if (args[1].Equals("RefreshInterval", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (val <= 0)
                        {
                            Console.WriteLine("Error: RefreshInterval must be greater than 0");
                            return;
                        }
                        config.SetConfigValue(TpdHostAgentSettingaParam.RefreshInterval, val, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    else if (args[1].Equals("PushInterval", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (val <= 0)
                        {
                            Console.WriteLine("Error: PushInterval must be greater than 0");
                            return;
                        }
                        config.SetConfigValue(TpdHostAgentSettingaParam.PushInterval, val, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    else if (args[1].Equals("LogfileCount", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (val <= 0)
                        {
                            Console.WriteLine("Error: LogfileCount must be greater than 0");
                            return;
                        }
                        config.SetConfigValue(TpdHostAgentSettingaParam.LogfileCount, val, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    else
                        Usage();
                    break;
                case "settrace":
                    if (args.Length != 2)
                    {
                        Usage();
                        return;
                    }
                    int level;
                    // Convert.ToInt32 throws for text that is not a number or lies outside the int
                    // range, and that exception's message is shown to the user.
                    try
                    {
                        level = Convert.ToInt32(args[1]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Can not convert " + args[1] + " to integer. Error: " + ex.Message);
                        return;
                    }
                    // The accepted range is the TraceLevel values from Minimal to Verbose, with
                    // both ends included.
                    if (level < (int)TraceLevel.Minimal || level > (int)TraceLevel.Verbose)
                    {
                        Console.WriteLine("Error: TraceLevel must be between 1 and 5");
                        return;
                    }
                    config.SetConfigValue(TpdHostAgentSettingaParam.TraceLevel, level, Microsoft.Win32.RegistryValueKind.DWord);
                    break;
                case "inq":
                    if (args.Length != 2)
                    {
                        // With the wrong argument count, inq prints the extended usage and breaks
                        // instead of returning, so the completion line is still logged.
                        HiddenUsage();
                        break;
                    }
                    Inquiry(args[1]);
                    break;
                default:
                    // These names are compared case-sensitively against the original argument,
                    // unlike the lowered switch value, so "LIST" prints usage. At most one extra
                    // argument is allowed, and it selects a debug flag.
                    if ((args[0].Equals("push") || args[0].Equals("rec") || args[0].Equals("list")) && args.Length <= 2)
                    {
                        AgentConfig = new TpdHostAgentSettings().Settings;
                        TpdHostInfoHelper hst = new TpdHostInfoHelper();
                        if (args.Length == 2)
                        {
                            // iscsionly and fconly must match exactly, while any argument ending
                            // in dumphbaapi selects the dump flag. Anything else sets NoDebugFlag,
                            // and with no second argument the flag is not set here at all.
                            if (args[1].Equals("iscsionly"))
                                hst.HostInfoDebugFlag = DebugFlag.IscsiOnly;
                            else if (args[1].Equals("fconly"))
                                hst.HostInfoDebugFlag = DebugFlag.FcOnly;
                            else if (args[1].EndsWith("dumphbaapi"))
                                hst.HostInfoDebugFlag = DebugFlag.DumpHbaApi;
                            else
                                hst.HostInfoDebugFlag = DebugFlag.NoDebugFlag;
                        }
                        ListSendReceive(args[0], hst);
                    }
                    else Usage();
                    break;
            }

            Log.Write(TraceLevel.Info, ">>>>>>Complete the CLI program.");
        }

        /// <summary>
        /// Polls once a second for at most 30 checks, so it gives up after about 30 seconds. Each
        /// check builds a new controller, because a ServiceController keeps the status it last read
        /// until it is refreshed. For example, if the status matches on the third check, it returns
        /// true after two one-second sleeps.
        /// </summary>
        static bool WaitForServiceStatusChange(ServiceControllerStatus expectedStatus)
        {
            int maxWait = 30; // second
            while (maxWait > 0)
            {
                InitServiceController();
                if (svcCtr.Status != expectedStatus)
                {
                    Thread.Sleep(1000);
                    maxWait--;
                    continue;
                }
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true without sending a request when the service is already Running. Otherwise it
        /// asks the service to start and reports whether Running was reached within the wait.
        /// </summary>
        static bool StartService()
        {
            if (svcCtr.Status == ServiceControllerStatus.Running)
            {
                Console.WriteLine("Host Explorer Service is already running.");
                return true;
            }
            svcCtr.Start();
            if (WaitForServiceStatusChange(ServiceControllerStatus.Running))
            {
                Console.WriteLine("Host Explorer Service started.");
                return true;
            }
            else
            {
                Console.WriteLine("Error: Could not start Host Explorer Service. Current status is : " + svcCtr.Status.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns true without sending a request when the service is already Stopped. Otherwise it
        /// asks the service to stop and reports whether Stopped was reached within the wait.
        /// </summary>
        static bool StopService()
        {
            if (svcCtr.Status == ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("Host Explorer Service is not running.");
                return true;
            }
            svcCtr.Stop();
            if (WaitForServiceStatusChange(ServiceControllerStatus.Stopped))
            {
                Console.WriteLine("Host Explorer Service stopped.");
                return true;
            }
            else
            {
                Console.WriteLine("Error: Could not stop Host Explorer Service. Current status is : " + svcCtr.Status.ToString());
                return false;
            }
        }

        /// <summary>
        /// Accepts either a device name, passed through as is, or the form port:bus:target:lun. For
        /// 2:0:1:3 the device path becomes \\.\ScsiPort2: and the address bytes are 0, 1 and 3.
        /// </summary>
        private static void Inquiry(string dev)
        {
            byte[] inquiry = null;
            DeviceIoControlHelper helper = new DeviceIoControlHelper();
            bool result = false;
            if (dev.Contains(":"))
            {
                var args = dev.Split(':');
                // Exactly four colon-separated parts are required, and each must convert to an
                // int, or the extended usage is printed.
                if (args.Length != 4)
                {
                    HiddenUsage();
                    return;
                }
                var elements = new int[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    if (!Util.ConvertToInt(args[i], out elements[i]))
                    {
                        Console.WriteLine("port, bus, taget and lun should be integers");
                        HiddenUsage();
                        return;
                    }
                }
                // Bus, target and lun are cast to bytes, and the cast keeps only the low eight
                // bits, so 300 becomes 44.
                result = helper.DoScsiInquiry(@"\\.\ScsiPort" + elements[0] + ":", out inquiry, new byte[] { (byte)elements[1], (byte)elements[2], (byte)elements[3] });
            }
            else
            {
                result = helper.DoScsiInquiry(dev, out inquiry, new byte[] { });
            }
            // Success is judged from the returned buffer rather than from result: a null or empty
            // buffer means the inquiry failed.
            if (inquiry == null || inquiry.Length == 0)
            {
                Console.WriteLine("Inquiry failed");
                return;
            }
            // Each byte prints on its own line in lowercase hex with no padding, so 0 prints as
            // 0x0 and 31 as 0x1f.
            for (int i = 0; i < inquiry.Length; i++)
            {
                Console.WriteLine("0x" + Convert.ToString(inquiry[i], 16));
            }

        }

        /// <summary>
        /// Local host information is gathered first in every mode, and list prints its values. Push
        /// and rec go on only if that gathering counted at least one enclosure device. Push sends
        /// the gathered data, and rec prints what each source returned, grouped by key.
        /// </summary>
        private static void ListSendReceive(string what, TpdHostInfoHelper hst)
        {
            Dictionary<string, string> localInfo = hst.GetHostInfo(false);

            if (what.Equals("list"))
            {
                foreach (string s in localInfo.Values)
                {
                    Console.WriteLine(s);
                }
            }

            else if (hst.NumberOfEnclosureDevices == 0)
                Console.WriteLine("Error: No ZENTETRA Enclosure device found in the system");
            else if (what.Equals("push"))
            {
                if (hst.SendHostInfo(localInfo))
                    Console.WriteLine("Host info sent to all InServs");
                else
                    Console.WriteLine("Error: Could not send host info to one or more inservs");
            }
            else if (what.Equals("rec"))
            {
                var received = hst.ReceiveHostInfo();
                // An empty result means nothing came back from any source. A key whose own entry
                // is empty gets its own message, followed by a separator line.
                if (received.Count == 0)
                    Console.WriteLine("No host info received from any InServs");
                else
                {
                    foreach (string key in received.Keys)
                    {
                        Console.WriteLine("HostInfo from InServ " + key);
                        if (received[key].Count == 0)
                            Console.WriteLine("Host info is empty");
                        foreach (string s in received[key].Values)
                            Console.WriteLine(s);
                        Console.WriteLine("----------------");
                    }
                }
            }
            else Usage();
        }

        /// <summary>
        /// Builds the service object only to read its ServiceName, then opens a controller for that
        /// name. Any exception is shown to the user, and the method returns false.
        /// </summary>
        private static bool InitServiceController()
        {
            try
            {
                // The ones made by the last call are released before they are replaced.
                if (svcCtr != null) svcCtr.Dispose();
                if (tpdSvc != null) tpdSvc.Dispose();
                tpdSvc = new TpdHostAgentService();
                svcCtr = new ServiceController(tpdSvc.ServiceName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected Error: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Entries whose key names contain BuildNumber or Version are left out, and every other
        /// entry prints as name = value.
        /// </summary>
        private static void PrintConfiguration()
        {
            if (AgentConfig == null)
            {
                Console.WriteLine("Error: null configuration");
                return;
            }
            foreach (var s in AgentConfig.Keys)
            {
                if (s.ToString().Contains("BuildNumber"))
                    continue;
                if (s.ToString().Contains("Version"))
                    continue;
                Console.WriteLine(s.ToString() + " = " + AgentConfig[s].ToString());
            }
        }

        /// <summary>
        /// Lists the public commands; the inq and rec forms appear only in HiddenUsage.
        /// </summary>
        static void Usage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("\tTpdHostAgent - Command Line Utility of DRARORO ZENTETRA Host Explorer for Microsoft Windows");
            Console.WriteLine("\tSYNTAX: TpdHostAgent <options>");
            Console.WriteLine();
            Console.WriteLine("\t<options> are:");
            Console.WriteLine("\thelp\tTo display the help message.");
            Console.WriteLine("\tstatus\tTo show Host Explorer status.");
            Console.WriteLine("\tstart\tTo start Host Explorer service.");
            Console.WriteLine("\tstop\tTo stop Host Explorer service.");
            Console.WriteLine("\trefresh\tTo restart Host Explorer service.");
            Console.WriteLine("\tlist\tTo list tokens and values as of now.");
            Console.WriteLine("\tpush\tTo send host information tokens to InServ as of now.");
            Console.WriteLine();
            Console.WriteLine("\tset <parameter> <value>");
            Console.WriteLine("\t\t<parameter> are:");
            Console.WriteLine("\t\t1. RefreshInterval - To set Host Explorer get host info from local interval in seconds.");
            Console.WriteLine("\t\t2. PushInterval - To set Host Explorer retrieve host info from Inserv interval in seconds. 0 means will never do retrieve host info from Inserv");
            Console.WriteLine("\t\t3. LogfileCount - To set Host Explorer logfile count.");
            Console.WriteLine();
            Console.WriteLine("\tsettrace <level>");
            Console.WriteLine("\t\tSet the program log file trace level, <levels> will be::");
            Console.WriteLine("\t\t1 - Display error messages");
            Console.WriteLine("\t\t2 - Display warning messages and all messages below this level.");
            Console.WriteLine("\t\t3 - Display information messages and all messages below this level.");
            Console.WriteLine("\t\t4 - Display verbose messages and all messages below this level.");
            Console.WriteLine("\t\t5 - Display debug messages and all messages below this level.");
        }

        /// <summary>
        /// Prints the normal usage followed by the inq forms and the rec form. Used when an inq
        /// argument is malformed.
        /// </summary>
        static void HiddenUsage()
        {
            Usage();
            Console.WriteLine("Scsi Inquiry on device: 'TpdHostAgent inq <deviceName>' ");
            Console.WriteLine("Scsi Inquiry on port, bus, taget, lun: 'TpdHostAgent inq port:bus:target:lun' ");
            Console.WriteLine("To recive hostinfo from InServ: 'TpdHostAgent rec'");
            
        }
    }
}
