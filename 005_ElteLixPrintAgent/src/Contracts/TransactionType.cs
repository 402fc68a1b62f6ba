using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// How a job reached the printer. The names after UniversalPrinting are the
    /// JobReleaseTransactionType names the service's JobReporter writes in a job upload;
    /// written and read by name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TransactionType
    {
        Unknown = 0,
        LocalPrinting,
        UniversalPrinting,
        None,
        Direct,
        SecureReleased,
        FailoverReleased,
        SecureDirect,
        Normal,
        DirectReleaseComplete,
    }
}
