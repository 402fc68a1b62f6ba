/*
 * Exposes the static Logger through the ILogger interface by forwarding every call and property
 * unchanged. The adapter holds no state of its own, so all instances share the static logger's
 * settings, and setting IncludeVerbose on one changes it everywhere.
 */
using ElteLix.AssetManagement.Library.Logging;
using System;

namespace ElteLix.PrintAgent.Logging
{
    internal sealed class AssetManagementLoggerAdapter : ILogger
    {
        public void LogVerbose(string messageFormat, params object[] args)
        {
            Logger.LogVerbose(messageFormat, args);
        }

        public void Log(string messageFormat, params object[] args)
        {
            Logger.Log(messageFormat, args);
        }

        public void LogError(Exception exception, string messageFormat, params object[] args)
        {
            Logger.LogError(exception, messageFormat, args);           
        }

        public void LogError(string messageFormat, params object[] args)
        {
            Logger.LogError(messageFormat, args); 
        }

        public bool IncludeVerbose
        {
            get { return Logger.IncludeVerbose; }
            set { Logger.IncludeVerbose = value; }
        }

        public string SourceName
        {
            get { return Logger.SourceName; }
        }
    }
}
