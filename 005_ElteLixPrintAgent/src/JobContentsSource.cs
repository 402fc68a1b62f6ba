/*
 * Job contents source codes in three numbered blocks: implicit values from 0, monitored codes from
 * 100 and settings-override codes from 200.
 */
namespace ElteLix.PrintAgent
{
    public enum JobContentsSource
    {
        // primary print processor sees all the data
        JobContentsSourcePcEqual,
        /// <summary>
        /// Implicit numbering gives this 1, and the block runs to 24 at
        /// JobContentsSourcePcNotAPrintJob.
        /// </summary>
        JobContentsSourcePcFail,
        JobContentsSourceEmfMerge,
        JobContentsSourcePcScale,
        JobContentsSourcePcLower,
        JobContentsSourceWiLower,
        JobContentsSourcePcLowerLarge,
        JobContentsSourceWiLowerLarge,
        JobContentsSourcePcNonZero,
        JobContentsSourceWiNonZero,
        JobContentsSourcePcSubstituted,
        JobContentsSourceWiSubstituted,
        JobContentsSourcePcFailWiSubstituted,
        JobContentsSourceWiScale,
        JobContentsSourceWiScaleLarge,
        JobContentsSourcePcScaleLarge,
        JobContentsSourceWiDuplexBlank,
        JobContentsSourcePcDuplexBlank,
        JobContentsSourceSpoolFileNotFound,
        JobContentsSourceSpoolFileZeroSized,
        JobContentsSourcePcTrust,
        JobContentsSourceWiTrust,
        JobContentsSourceWiTrustLarge,
        JobContentsSourceThirdParty,
        /// <summary>
        /// A member added inside a block shifts every later implicit value; this block can take 75
        /// more members before the next would be 100, which C# silently allows as a duplicate of
        /// JobContentsSourcePcEqualMonitored.
        /// </summary>
        JobContentsSourcePcNotAPrintJob,

        // Only some data is visible to primary print processor
        // i.e. monitored
        JobContentsSourcePcEqualMonitored = 100,
        /// <summary>
        /// 101 onward, ending at 113 with JobContentsSourceWiTrustMonitored.
        /// </summary>
        JobContentsSourcePcFailMonitored,
        JobContentsSourceEmfMergeMonitored,
        JobContentsSourcePcScaleMonitored,
        JobContentsSourcePcLowerMonitored,
        JobContentsSourceWiLowerMonitored,
        JobContentsSourcePcNonZeroMonitored,
        JobContentsSourceWiNonZeroMonitored,
        JobContentsSourceWiDuplexBlankMonitored,
        JobContentsSourcePcDuplexBlankMonitored,
        JobContentsSourceSpoolFileNotFoundMonitored,
        JobContentsSourceSpoolFileZeroSizedMonitored,
        JobContentsSourcePcTrustMonitored,
        JobContentsSourceWiTrustMonitored,

        // override data supplied from print processor settings
        JobContentsSourcePcSettingsOverride = 200,
        /// <summary>
        /// 201 onward, ending at 205 with JobContentsSourceWiSettingsDriverOverride.
        /// </summary>
        JobContentsSourcePcFailPcSettingsOverride,
        JobContentsSourceWiSettingsOverride,
        JobContentsSourcePcSettingsDriverOverride,
        JobContentsSourcePcFailPcSettingsDriverOverride,
        JobContentsSourceWiSettingsDriverOverride
    }
}
