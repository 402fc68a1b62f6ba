using System;

namespace ElteLix.Library
{
    /// <summary>
    /// A destination of log lines, added with Log.AddAppender.
    /// </summary>
    public interface ILogAppender : IDisposable
    {
        void WriteLine(LogLevel level, string message);
    }
}
