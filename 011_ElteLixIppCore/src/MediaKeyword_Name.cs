/*
 * Internal media names; only Default (0) and IsoA4 (1) are defined.
 */
namespace ElteLix.IppCore
{
    internal enum MediaKeyword_Name
    {
        Default = 0,
        IsoA4 = 1
    }
}
