/*
 * Base class that turns log calls into single formatted lines and hands them to a sink supplied by
 * a subclass. Each public method picks a message type, FormatMessage adds a bracketed header and
 * expands the format arguments, and the abstract Log receives the finished text. Verbose messages
 * are dropped before any formatting unless IncludeVerbose is set.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace ElteLix.SecurePullPrint.Core
{
    public abstract class FormattedLogger : ILogger
    {
        protected enum MessageType
        {
            Error,
            Info,
            Verbose
        }

        protected FormattedLogger()
        {
        }

        public string SourceName { get; protected set; } = "noname";

        protected abstract void Log(MessageType messageType, string message);

        private string FormatMessage(MessageType messageType, string messageFormat, params object[] args)
        {
            var formatProvider = CultureInfo.InvariantCulture;

            // IMPORTANT: Prepend every message with date, process ID, domain ID, thread ID, message type, and source 
            // in that order.
            var result = new StringBuilder(256);
            // X3 pads each ID to at least three hex digits, so process 255 renders as P0FF. The
            // type is shown as its first letter in lower case: e, i or v.
            result.AppendFormat(formatProvider, "[{0} P{1:X3} D{2:X3} T{3:X3} {4} {5}] ",
                DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", formatProvider),
                Process.GetCurrentProcess().Id,
                AppDomain.CurrentDomain.Id,
                Thread.CurrentThread.ManagedThreadId,
                char.ToLower((messageType.ToString())[0], formatProvider),
                SourceName);

            // With no arguments the text is appended as it is, so braces in a message without
            // parameters never cause a format error.
            if (args.Length != 0)
                try
                {
                    result.AppendFormat(formatProvider, messageFormat, args);
                }
                catch (FormatException fe)
                {
                    // On a bad format the error goes out as a separate error line. The returned
                    // line then keeps only the header, without the message text.
                    LogError("[FormattedLogger.FormatMessage] Format error on '{0}': {1}", messageFormat, fe.Message);
                }
            else
                result.Append(messageFormat);
            return result.ToString();
        }

        public void LogError(string messageFormat, params object[] args)
        {
            LogError(null, messageFormat, args);
        }

        /// <summary>
        ///     Optional message and optional special exception data section
        /// </summary>
        public void LogError(Exception exception, string messageFormat, params object[] args)
        {
            var messageType = MessageType.Error;
            if (!string.IsNullOrEmpty(messageFormat))
                Log(messageType, FormatMessage(messageType, messageFormat, args)); // add the additional message
            // The exception report is logged as its own line after the message. It is passed with
            // no arguments, so any braces in it stay literal.
            if (exception != null)
            {
                var exceptionFormatter = new ExceptionFormatter();
                Log(messageType,
                    FormatMessage(messageType, exceptionFormatter.FormatExceptionNoThrow(exception))); // add exception
            }
        }


        public void Log(string messageFormat, params object[] args)
        {
            var messageType = MessageType.Info;
            Log(messageType, FormatMessage(messageType, messageFormat, args));
        }

        public void LogVerbose(string messageFormat, params object[] args)
        {
            if (IncludeVerbose)
            {
                var messageType = MessageType.Verbose;
                Log(messageType, FormatMessage(messageType, messageFormat, args));
            }
        }

        public bool IncludeVerbose { get; set; }
    }
}
