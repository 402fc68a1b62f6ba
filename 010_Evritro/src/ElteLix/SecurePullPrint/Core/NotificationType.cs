/*
 * Three notification kinds, numbered from zero in declaration order.
 */
namespace ElteLix.SecurePullPrint.Core
{
    public enum NotificationType
    {
        ReadyToRelease,
        ReadyWarning,
        Error
    }
}
