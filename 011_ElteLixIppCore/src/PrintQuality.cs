/*
 * Quality levels numbered 3 to 5; the default value 0 names no member.
 */
namespace ElteLix.IppCore
{
    public enum PrintQuality
    {
        Draft = 3,
        Normal = 4,
        High = 5
    }
}
