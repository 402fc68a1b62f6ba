using System;

namespace ElteLix.PrintAgent.Contracts
{
    public class AgentDownload
    {
        public AgentDownloadType Type { get; set; }

        public Version Version { get; set; }

        /// <summary>
        /// Dotted version pattern with '*' wildcards, e.g. "1.2.*".
        /// </summary>
        public string AppliesToVersion { get; set; }

        public string DownloadLink { get; set; }
    }
}
