namespace ElteLix.PrintAgent.Contracts
{
    public class SnmpInfo
    {
        public string Model { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// Kept even when empty (JobTrimmer.TrimStringExclusions).
        /// </summary>
        public string SerialNumber2 { get; set; }
    }
}
