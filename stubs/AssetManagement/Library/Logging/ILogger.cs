// Stand-in for the maker's ElteLix.AssetManagement library: the logger interface the host
// implements and hands to Logger.SetLogger.
using System;

namespace ElteLix.AssetManagement.Library.Logging
{
    public interface ILogger
    {
        void LogVerbose(string messageFormat, params object[] args);

        void Log(string messageFormat, params object[] args);

        void LogError(Exception exception, string messageFormat, params object[] args);

        void LogError(string messageFormat, params object[] args);

        bool IncludeVerbose { get; set; }

        string SourceName { get; }
    }
}
