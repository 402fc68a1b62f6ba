/*
 * Requirement sources with power-of-two values, so each has its own bit; no member is zero.
 */
namespace ElteLix.IppCore
{
    public enum RequiredByIpp
    {
        V11 = 1,
        V20 = 2,
        AirPrint = 4,
        IppToolTests = 8
    }
}
