/*
 * Builds the LocalizedMessage objects the service reports under the "PrintScoutErrors" context,
 * filling the code, parameters and three message texts in a single call.
 */
using System.Collections.Generic;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Localization
{
    /// <summary>
    /// Builds the localized messages the service reports to the cloud (context "PrintScoutErrors").
    /// </summary>
    public static class LocalizedMessages
    {
        public const string Context = "PrintScoutErrors";

        public static LocalizedMessage Error(string code, Dictionary<string, string> parameters, string userMessage, string adminMessage, string developerMessage)
        {
            // A null parameters argument becomes an empty dictionary, so a message built here
            // never carries null Parameters.
            return new LocalizedMessage
            {
                Context = Context,
                Code = code,
                Parameters = parameters ?? new Dictionary<string, string>(),
                UserMessage = userMessage,
                AdminMessage = adminMessage,
                DeveloperMessage = developerMessage
            };
        }
    }
}
