/*
 * Orientation values start at 3, so the enum's default value 0 matches no member.
 */
namespace ElteLix.IppCore
{
    public enum OrientationRequested
    {
        Portrait = 3,
        Landscape = 4,
        ReverseLandscape = 5,
        ReversePortrait = 6,
        None = 7,
    }
}
