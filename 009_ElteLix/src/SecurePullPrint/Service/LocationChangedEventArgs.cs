/*
 * Event data that names what caused a location change, offered as four shared instances.
 */
using System;

namespace ElteLix.SecurePullPrint.Service
{
    public class LocationChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The constructor is private, so only these four values exist. Each one's TriggeredBy
        /// holds its own field name, for example "ByRefresh", which makes reference or string
        /// comparison reliable.
        /// </summary>
        public static readonly LocationChangedEventArgs ByRefresh = new LocationChangedEventArgs(nameof(ByRefresh));
        public static readonly LocationChangedEventArgs ByNetworkChange = new LocationChangedEventArgs(nameof(ByNetworkChange));
        public static readonly LocationChangedEventArgs ByManualChange = new LocationChangedEventArgs(nameof(ByManualChange));
        public static readonly LocationChangedEventArgs GetLocation = new LocationChangedEventArgs(nameof(GetLocation));

        private LocationChangedEventArgs(string triggeredBy)
        {
            TriggeredBy = triggeredBy;
        }

        public string TriggeredBy { get; }
    }
}
