/*
 * Sides choices numbered 0 to 2, with OneSided as the zero default.
 */
namespace ElteLix.IppCore
{
    public enum SidesKeyword
    {
        OneSided = 0,
        TwoSidedLongEdge = 1,
        TwoSidedShortEdge = 2,
    }
}
