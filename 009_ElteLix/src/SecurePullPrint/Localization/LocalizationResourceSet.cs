using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Localization
{
    /// <summary>
    /// The cloud's localized texts: per locale (e.g. "de-DE"), per message key, the text with
    /// {Name} placeholders.
    /// </summary>
    public class LocalizationResourceSet
    {
        public DateTimeOffset? LastModified { get; set; }

        public Dictionary<string, Dictionary<string, string>> Resources { get; set; } = new Dictionary<string, Dictionary<string, string>>();
    }
}
