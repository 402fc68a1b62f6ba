/*
 * Levels run from Error at 1 to Trace at 5; no level has the value 0.
 */
namespace ElteLix.Library
{
    public enum LogLevel
    {
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Trace = 5
    }
}
