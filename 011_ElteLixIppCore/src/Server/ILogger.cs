/*
 * Logging contract: error text, and info text with optional user data.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElteLix.IppCore.Server
{
    public interface ILogger
    {
        void LogError(string msg);
        void LogInfo(string msg, object userData = null);
    }
}
