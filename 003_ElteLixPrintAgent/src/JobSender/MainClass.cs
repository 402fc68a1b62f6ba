/*
 * Command-line entry point: it parses switch arguments, sets up logging and library hooks, then
 * runs the requested actions through JobSender in a fixed order. Usage turns the arguments into
 * flags and file paths, and shows help instead for an unknown switch, or for a missing job/printer
 * file pair when no other action is requested. Main returns 1 for help and 0 after the actions,
 * and exits with 2 on any exception. Initialize runs before the settings cache is loaded,
 * installing the storage factory, password provider and SettingsChanged handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreFoundation;
using Darwin;
using CoreGraphics;
using Foundation;
using AppKit;
using ObjCRuntime;
using System.Xml.Serialization;
using Mono.Unix.Native;
using ElteLix.Library;

namespace ElteLix.PrintAgent.JobSender
{
    class MainClass
    {
        static int Main(string[] args)
        {
            // NSApplication.Init is called before anything else touches AppKit or Foundation
            // types.
            NSApplication.Init();
            var usage = new Usage(args);

            if (usage.ShowHelp)
            {
                usage.ShowUsage(Console.Out);
                // Help returns 1 before logging is initialized, so nothing reaches the log file.
                return 1;
            }
            var loggingCloser = LoggingHelper.InitLogging("JobSender");

            Initialize();

            try
            {
                // Registration is checked after the cache load. Its exceptions, and those of any
                // action, land in the catch and end the process with exit code 2.
                JobSender.LoadSettingsCache();
                JobSender.CheckRegistration();
                // The uninstalled status is exclusive: it returns 0 right away and no other
                // requested action runs.
                if (usage.SendUninstalledStatus)
                {
                    JobSender.SendUninstalledStatus();
                    return 0;
                }

                // When several flags are given, the actions run in this order: fetch settings,
                // health report, saved jobs, then the single job post.
                if (usage.FetchSettings)
                {
                    JobSender.FetchSettings();
                }

                if (usage.SendHealthReport)
                {
                    JobSender.SendHealthReport();
                }

                if (usage.SendSavedJobs)
                {
                    JobSender.SendSavedJobs();
                }

                // A job is posted only when both file paths were given; the paths may come
                // together with other flags.
                if (!string.IsNullOrEmpty(usage.JobXmlFile) && !string.IsNullOrEmpty(usage.PrinterXmlFile))
                {
                    JobSender.PostJob(usage.JobXmlFile, usage.PrinterXmlFile);
                }
            }
            catch (Exception x)
            {
                Log.ReportError("[MainClass.Main] Failed with error: {0}", x);
                // Environment.Exit ends the process here, so the statements after the catch are
                // not reached on failure.
                Environment.Exit(2);
            }

            loggingCloser?.Dispose();

            return 0;
        }

        static void Initialize()
        {
            // These hooks are set before any settings are read. LocalConfig gets its storage from
            // a new KeyValueStorage, and SecurityUtil gets the machine password from
            // MachinePasswordManager.
            LocalConfigImpl.KeyValueStorageFactory = () => new KeyValueStorage();
            
            SecurityUtil.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreatePrintScoutMachinePassword;

            AssetManagement.InitializeSettings();

            PCInfo.OSPlatFormStringRetriver = MacHelper.GetOSPlatformString;

            // On each settings change, the logging level is reapplied and broadcast, then the
            // spooler daemon is brought in line with the new flags.
            SettingsManager.Instance.SettingsChanged += (sender, e) => 
            {
                Log.ReportInfo("[MainClass] SettingsChanged detected");
                JobSender.UpdateLoggingLevel(postNotification: true);
                JobSender.ConfigurateSpoolerService();
			};

            // Register actions
            SettingsManager.Instance.RegisterAction(new UninstallAction());
            SettingsManager.Instance.RegisterAction(new AgentStatus.RemoteLogTransferAction(lifetimeEvents:null));
        }
    }

    /// <summary>
    /// Helper class to parse command line arguments.
    /// </summary>
    sealed class Usage
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        public Usage(string[] args)
        {
            ReadArgs(args);
            foreach (var kvp in options)
            {
                // ReadArgs already upper-cases the keys, so matching ignores case. Any
                // unrecognised key, such as -verbose, turns on ShowHelp.
                switch (kvp.Key.ToUpper())
                {
                    case "-SENDHEALTHREPORT":
                        SendHealthReport = true;
                        break;
                    case "-SENDUNINSTALLEDSTATUS":
                        SendUninstalledStatus = true;
                        break;
                    case "-SENDSAVEDJOBS":
                        SendSavedJobs = true;
                        break;
                    case "-FETCHSETTINGS":
                        FetchSettings = true;
                        break;
                    case "-JOBXMLFILE":
                        JobXmlFile = kvp.Value;
                        break;
                    case "-PRINTERXMLFILE":
                        PrinterXmlFile = kvp.Value;
                        break;
                    case "-HELP":
                    default:
                        ShowHelp = true;
                        break;
                }
            }

            // With no action flag, both file paths are required. For example, -jobXmlFile:a.xml
            // alone sets ShowHelp.
            if (!ShowHelp && !SendHealthReport && !SendUninstalledStatus && !FetchSettings && !SendSavedJobs)
            {
                if (String.IsNullOrEmpty(JobXmlFile))
                    ShowHelp = true;

                if (String.IsNullOrEmpty(PrinterXmlFile))
                    ShowHelp = true;
            }
        }

        public bool ShowHelp { get; private set; }

        public bool SendHealthReport { get; private set; }

        public bool SendUninstalledStatus { get; private set; }

        public bool SendSavedJobs { get; private set; }

        public bool FetchSettings { get; private set; }

        public string JobXmlFile { get; private set; }

        public string PrinterXmlFile { get; private set; }

        void ReadArgs(string[] args)
        {
            foreach (string argument in args)
            {
                // The key is the text before the first colon. For a bare switch such as
                // -sendSavedJobs, IndexOf returns -1, so the value is the whole argument, which
                // the flag cases ignore.
                var splitIndex = argument.IndexOf(':');
                var key = (splitIndex == -1) ? argument : argument.Substring(0, splitIndex);
                var value = argument.Substring(splitIndex + 1);
                // One pair of surrounding double quotes is stripped: -jobXmlFile:"/tmp/j.xml"
                // gives /tmp/j.xml. A later argument with the same key replaces the earlier value.
                if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal))
                {
                    value = value.Substring(1, value.Length - 2);
                }

                options[key.ToUpper()] = value;
            }
        }

        public void ShowUsage(TextWriter textWriter)
        {
            textWriter.WriteLine("Command line usage:");
            textWriter.WriteLine("  -help                       show the command line usage");
            textWriter.WriteLine("  -fetchSettings              fetch new settings from the Beacon server");
            textWriter.WriteLine("  -sendHealthReport           send a health report to the Beacon server");
            textWriter.WriteLine("  -sendUninstalledStatus      send a uninstalled status to the Beacon server");
            textWriter.WriteLine("  -sendSavedJobs              send job transactions saved in JobUpload folder");
            textWriter.WriteLine("  -jobXmlFile:<filename>      specify the job xml file");
            textWriter.WriteLine("  -printerXmlFile:<filename>  specify the logical printer xml file");

        }
    }
}
