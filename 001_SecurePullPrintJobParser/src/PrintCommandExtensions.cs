namespace SecurePullPrint.JobParser
{
    /// <summary>
    /// Conversion extension methods
    /// </summary>
    public static class PrintCommandExtensions
    {
        public static PrintData AsPrintData(this IPrintCommand cmd)
        {
            return cmd.As<PrintData>();
        }

        public static PjlCommands AsPjlCommands(this IPrintCommand cmd)
        {
            return cmd.As<PjlCommands>();
        }

        /// <summary>
        /// Return the command as a PCL command, if it is
        /// </summary>
        public static PclCmd AsPclCmd(this IPrintCommand cmd)
        {
            return cmd.As<PclCmd>();
        }

        /// <summary>
        /// Return the command as a PCL6 command, if it is
        /// </summary>
        public static Pcl6StreamHeader AsPcl6StreamHeader(this IPrintCommand cmd)
        {
            return cmd.As<Pcl6StreamHeader>();
        }

        /// <summary>
        /// Return the command as a PCL6 command, if it is
        /// </summary>
        public static Pcl6Operation AsPcl6Operation(this IPrintCommand cmd)
        {
            return cmd.As<Pcl6Operation>();
        }

        /// <summary>
        /// Helper generic extension method
        /// </summary>
        public static T As<T>(this IPrintCommand cmd)
        where T : class, IPrintCommand
        {
            // Returns null when the command is of another type; does not throw.
            return cmd as T;
        }
    }
}
