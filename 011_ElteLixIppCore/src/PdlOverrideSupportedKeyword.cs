/*
 * PDL override support levels numbered 0 to 2, with Attempted as the zero default.
 */
namespace ElteLix.IppCore
{
    public enum PdlOverrideSupportedKeyword
    {
        Attempted = 0,
        NotAttempted = 1,
        Guaranteed = 2
    }
}
