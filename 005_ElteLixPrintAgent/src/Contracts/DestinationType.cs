namespace ElteLix.PrintAgent.Contracts
{
    public enum DestinationType
    {
        /// <summary>
        /// Unknown is 0, so an unset field reads as Unknown.
        /// </summary>
        Unknown = 0,
        Network,
        Local,
        Fax,
        File,
        Ignore  // destinations like "Nul" e.g. mail reader - reading
    }
}
