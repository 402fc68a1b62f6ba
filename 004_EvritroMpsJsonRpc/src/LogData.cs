/*
 * Immutable log entry, a level and an already formatted message, that Logger hands to Redirect.
 */
namespace Evritro.Mps.JsonRpc
{
    public class LogData
    {
        public LogData(LogLevel level, string message)
        {
            this.Level = level;
            this.Message = message;
        }

        public LogLevel Level { get; }

        public string Message { get; }
    }
}
