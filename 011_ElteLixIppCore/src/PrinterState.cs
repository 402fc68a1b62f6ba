/*
 * Printer states 3 to 5; the client compares replies against Idle and Stopped.
 */
namespace ElteLix.IppCore
{
    public enum PrinterState
    {
        Idle = 3,
        Processing = 4,
        Stopped = 5,
    }
}
