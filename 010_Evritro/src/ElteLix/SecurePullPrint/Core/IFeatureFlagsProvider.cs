namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// The feature flags the service runs with, as ISettingsManager hands them out.
    /// </summary>
    public interface IFeatureFlagsProvider
    {
        bool SecurePullPrintEnabled { get; }

        bool DirectPrintEnabled { get; }

        bool PolicyPrintEnabled { get; }

        bool WfhModeEnabled { get; }

        bool BlueprintServerlessMode { get; }
    }
}
