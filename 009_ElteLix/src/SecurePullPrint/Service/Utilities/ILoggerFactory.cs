/*
 * Declares error and general logging, each built from a format string plus arguments.
 */
namespace ElteLix.SecurePullPrint.Service.Utilities
{
    public interface ILoggerFactory
    {
        void LogError(string messageFormat, params object[] args);

        void Log(string messageFormat, params object[] args);
    }
}
