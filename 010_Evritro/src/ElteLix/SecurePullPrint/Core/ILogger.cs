namespace ElteLix.SecurePullPrint.Core
{
    using System;

    /// <summary>
    /// One output of the program's log; Logger forwards every call to each registered ILogger.
    /// </summary>
    public interface ILogger
    {
        void Log(string messageFormat, params object[] args);

        void LogError(string messageFormat, params object[] args);

        void LogError(Exception exception, string messageFormat, params object[] args);

        void LogVerbose(string messageFormat, params object[] args);

        bool IncludeVerbose { get; set; }
    }
}
