namespace ElteLix.SecurePullPrint.Core
{
    using System;

    /// <summary>
    /// Serves the customer settings fetched from the cloud.
    /// </summary>
    public interface ISettingsManager
    {
        /// <summary>
        /// Current settings, fetched again first when invalidated.
        /// </summary>
        CustomerSettings Settings { get; }

        /// <summary>
        /// The last settings fetched or loaded, without a fetch.
        /// </summary>
        CustomerSettings LastKnownGood { get; }

        bool HasSettings { get; }

        IFeatureFlagsProvider FeatureFlagsProvider { get; }

        event EventHandler<SettingsChangedEventArgs> SettingsChanged;

        /// <summary>
        /// Marks the settings stale. With backgroundInvalidate the fetch runs now on the calling
        /// (background) thread; otherwise on the next Settings read.
        /// </summary>
        void Invalidate(bool backgroundInvalidate = false);
    }
}
