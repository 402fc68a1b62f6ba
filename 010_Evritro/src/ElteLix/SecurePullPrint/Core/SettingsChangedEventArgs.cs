/*
 * Carries the customer settings before and after a change.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System;

    public class SettingsChangedEventArgs : EventArgs
    {
        public SettingsChangedEventArgs(CustomerSettings newSettings, CustomerSettings oldSettings)
        {
            // Only the new settings are required. The old settings can be null.
            this.NewSettings = newSettings ?? throw new ArgumentNullException(nameof(newSettings));
            this.OldSettings = oldSettings;
        }

        public CustomerSettings OldSettings { get; }
        public CustomerSettings NewSettings { get; }
    }
}
