/*
 * Central names shared across the agent: Windows service names, current and retired, registry key
 * paths and value names, a command-line switch, and names of system-wide synchronization objects.
 * Nothing here is computed. The const members are compiled into every assembly that reads them.
 * The members declared as properties are read from this assembly at run time, so only those change
 * for callers without rebuilding them. Each array property builds a new array on every read, so a
 * caller that edits one cannot alter what the next caller sees.
 */
using System;

namespace ElteLix.PrintAgent
{
    public static class Constants
    {
        public const string ElteLix = "ElteLix";
        public const string PrintScout = "PrintScout";

        public static string PrintAgentServiceName => "ElteLix Print Scout Service"; 
        
        /// <summary>
        /// Names the service was once registered under; each read yields a fresh one-element array.
        /// </summary>
        public static string[] DeprecatedPrintAgentServiceNames => new string[]
        {
            "ElteLix Print Agent" // legacy service name with 'Print Agent' instead of 'Print Scout'
        }; 

        public const string SecureReleaseServiceName = "ElteLix Secure Release Service";

        public const string JalvitorPrintServiceName = "PSPrintSvr";

        /// <summary>
        /// One of the four entries reuses SecureReleaseServiceName, so renaming that constant also
        /// changes this list.
        /// </summary>
        public static string[] DeprecatedPrintSpoolerServiceNames => new string[]
        {
            "Secure Spooler Service",

            SecureReleaseServiceName,

            "ElteLix Print Scout Spooler Service",

            "Print Scout Spooler Service"
        }; 
        
        public static string SecurePrintServiceName => "Secure Spooler Service"; 


        /// <summary>
        /// These key paths carry no hive, so the caller picks the root key. Each nested path spells
        /// out its full parent path instead of building on the shorter constants, so renaming a
        /// parent key means editing every child string below it as well.
        /// </summary>
        public const string RegKeyNameEvritroRoot = @"SOFTWARE\ElteLix";
        public const string RegKeyNameInstalledComponents = @"SOFTWARE\ElteLix\InstalledComponents";
        public const string RegKeyNameInstalledComponentsTracker = @"SOFTWARE\ElteLix\InstalledComponents\Tracker";
        public const string RegKeyNameDistributionAgent = @"SOFTWARE\ElteLix\PrintAgent\ComTasks\DistributionAgent";
        public const string RegKeyNamePrintAgent = @"SOFTWARE\ElteLix\PrintAgent";
        public const string RegKeyNamePrintAgentService = @"SOFTWARE\ElteLix\PrintAgent\PrintAgentService";
        public const string RegKeyNameSecurePrintService = @"SOFTWARE\ElteLix\PrintAgent\SecurePrintService";
        public const string RegKeyNameAdExporter = @"SOFTWARE\ElteLix\PrintAgent\Utilities\AdExporter";
        public const string RegKeyNamePolicy = @"SOFTWARE\ElteLix\PrintAgent\Policy";
        public const string RegKeyNameJobProcessor = @"SOFTWARE\ElteLix\PrintAgent\JobProcessor";
        public const string RegKeyNameJobPosting = @"SOFTWARE\ElteLix\PrintAgent\JobProcessor\JobPosting";
        public const string RegKeyNameScheduledTasks = @"SOFTWARE\ElteLix\PrintAgent\JobProcessor\ScheduledTasks";
        public const string RegKeyNamePrintAgentLog = @"SOFTWARE\ElteLix\PrintAgent\JobProcessor\Log";
        public const string RegKeyNamePrintTracker = @"SOFTWARE\ElteLix\PrintAgent\PrintTracker";
        public const string RegKeyNamePrintProfiler = @"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler";
        public const string RegKeyNamePrintProfilerLog = @"SOFTWARE\ElteLix\PrintAgent\PrintTracker\PrintProfiler\Log";
        /// <summary>
        /// The standard Windows Run key, whose values name programs started at user logon.
        /// </summary>
        public const string RegKeyNameWindowsRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Value names stored under the keys above. An identifier and its string do not always
        /// match, and the string is what the registry holds, so trace a value by its string.
        /// </summary>
        public const string RegValueNamePath = "Path";
        public const string RegValueNamePathLeafName = "PathLeafName";
        public const string RegValueNameVersion = "Version";
        public const string RegValueNameApplicationDataPath = "ApplicationDataPath";
        public const string RegValueNameCustomizedDomain = "CustomizedDomainEncrypted";
        public const string RegValueSecurePrinterName = "SecurePrinterName";
        public const string RegValueNameSeverUrl = "ServerUrl";
        public const string RegValueNameOperatingMode = "OperatingMode";
        public const string RegValueEnforceCertificateValidation = "EnforceCertificateValidation";
        public const string RegValueServerProtocolVersion = "ServerProtocolVersion";
        public const string RegValueDefaultDataPrivacyRegion = "DefaultDataPrivacyRegion";
        public const string RegValueInitialLocation = "InitialLocation";
        public const string RegValueInitialLocationName = "InitialLocationName";
        public const string RegValueNameRefreshAgedPolicyOnPrint = "RefreshAgedPolicyOnPrint";
        public const string RegValueNameProxyUrl = "ProxyUrl";
        public const string RegValueNameProxyUsername = "ProxyUsername";
        public const string RegValueNameProxyPassword = "ProxyPassword";
        public const string RegValueNameProxyBypassEnabled = "ProxyBypassEnabled";
        public const string RegValueNameMachineGuid = "MachineGuid";
        public const string RegValueNameFaulted = "Faulted";
        public const string RegValueNameFaultReason = "FaultReason";
        public const string RegValueNameEncryptOutboundJobs = "EncryptOutboundJobs";
        public const string RegValueNameMaxBatchSize = "MaxBatchSize";
        public const string RegValueNameLastJobPostedTime = "LastJobPostedTime";
        public const string RegValueNameType = "Type";
        public const string RegValueNamePrintServer = "PrintServer";
        public const string RegValueNameDisableAutomaticUpdate = "DisableAutomaticUpdate";
        public const string RegValueRegisteredRegion = "RegisteredRegion";

        /// <summary>
        /// A command-line switch name, leading slash included.
        /// </summary>
        public const string InitiatorSessionIdArg = "/INITIATORSESSIONID";
        /// <summary>
        /// The Global\ prefix puts this mutex and the two events below in the machine-wide kernel
        /// namespace, so processes in different Windows sessions open the same object.
        /// </summary>
        public const string PrintAgentUpdaterMutex = @"Global\ED9E4A56-PrintAgentUpdater";
        /// <summary>
        /// The two event names share one prefix and differ only in their suffix. Each name must be
        /// identical in every process that opens it, or the processes signal different objects.
        /// </summary>
        public const string ShutdownEventName = @"Global\000CCCCC-8C37-4D6F-AE16-755EA7CE1956-ShutdownEvent";
        public const string InvalidateSettingsEventName = @"Global\000CCCCC-8C37-4D6F-AE16-755EA7CE1956-InvalidateSettingsEvent";
    }
}
