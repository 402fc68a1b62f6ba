/*
 * Three kinds of template print, Job being zero and the default.
 */
namespace ElteLix.SecurePullPrint.Core
{
    public enum TemplatePrintType
    {
        Job,
        Shared,
        Image
    }
}
