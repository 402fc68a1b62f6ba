using ElteLix.SecurePullPrint.Core;

namespace ElteLix.Library
{
    /// <summary>
    /// Lets an appender receive the formatted lines of the core Logger, so there is one logging path.
    /// </summary>
    internal sealed class LogAppenderLogger : FormattedLogger
    {
        public LogAppenderLogger(ILogAppender appender, string sourceName)
        {
            Appender = appender;
            SourceName = sourceName ?? SourceName;
        }

        public ILogAppender Appender { get; }

        protected override void Log(MessageType messageType, string message)
        {
            var level = messageType == MessageType.Error ? LogLevel.Error
                : messageType == MessageType.Info ? LogLevel.Info
                : LogLevel.Debug;
            Appender.WriteLine(level, message);
        }
    }
}
