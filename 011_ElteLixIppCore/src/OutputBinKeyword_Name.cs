/*
 * Output bin positions numbered 0 to 2, with Top as the zero default.
 */
namespace ElteLix.IppCore
{
    public enum OutputBinKeyword_Name
    {
        Top = 0,
        Middle = 1,
        Bottom = 2,
    }
}
