/*
 * Color mode choices numbered 0 to 6, with Auto as the zero default value.
 */
namespace ElteLix.IppCore
{
    public enum PrintColorModeKeyword
    {
        Auto = 0,
        BiLevel = 1,
        Color = 2,
        Highlight = 3,
        Monochrome = 4,
        ProcessBiLevel = 5,
        ProcessMonochrome = 6
    }
}
