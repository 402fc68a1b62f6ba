using System;

namespace ElteLix.SecurePullPrint.Service.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Returns the name itself when no queue has it; else the name with the first 8 digits of the
        /// queue id ("Office_1a2b3c4d"), numbered ("Office_1a2b3c4d_2") while that is taken too.
        /// </summary>
        public static string GenerateUniqueQueueName(string queueName, Guid queueId, Func<string, bool> queueExists)
        {
            if (!queueExists(queueName))
            {
                return queueName;
            }

            var uniqueName = $"{queueName}_{queueId.ToString("N").Substring(0, 8)}";
            var candidate = uniqueName;
            for (int i = 2; queueExists(candidate); i++)
            {
                candidate = $"{uniqueName}_{i}";
            }

            return candidate;
        }
    }
}
