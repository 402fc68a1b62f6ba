/*
 * Compression choices numbered from None = 0, so None is the default value.
 */
namespace ElteLix.IppCore
{
    public enum CompressionSupportedKeyword
    {
        None = 0,
        Deflate = 1,
        Gzip = 2,
        Compress = 3,
    }
}
