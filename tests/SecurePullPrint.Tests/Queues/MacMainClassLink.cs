namespace SecurePullPrint.Service.Mac
{
    /// <summary>
    /// The one member of the program's MainClass that the linked Mac Printers reads (MainClass
    /// itself needs SecurePrintService, not yet built); the tests run as a running service.
    /// </summary>
    public static class MainClass
    {
        public static bool IsServiceRunning => true;
    }
}
