namespace ElteLix.SecurePullPrint.Localization
{
    /// <summary>
    /// Default (English) texts of the PrintScoutErrors messages; {Name} stands for a parameter.
    /// </summary>
    public static class PrintScoutErrors
    {
        public const string JobReleased = "Your job was released to {PrinterAddress}.";
        public const string JobReleased_Admin = "Job released from '{MachineId}' to '{PrinterAddress}'.";
        public const string ReleaseJobPrinterCheckFailed = "The printer at {PrinterAddress} could not be verified.";
        public const string ReleaseJobPrinterCheckFailed_Admin = "Printer {PrinterAddress} has MAC address {PrinterMacAddress}, expected {ExpectedMacAddress}.";
    }
}
