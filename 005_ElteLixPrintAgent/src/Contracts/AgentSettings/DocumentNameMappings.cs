using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    /// <summary>
    /// Maps document names to the application that printed them. The first matching mapping wins.
    /// </summary>
    public class DocumentNameMappings
    {
        private List<KeyValuePair<Regex, string>> compiled;

        public DocumentNameMapping[] Mappings { get; set; }

        /// <summary>
        /// Compiles every pattern, so a bad one throws here rather than when a job is parsed.
        /// Returns the number of mappings.
        /// </summary>
        public int Preprocess()
        {
            compiled = (Mappings ?? new DocumentNameMapping[0])
                .Select(m => new KeyValuePair<Regex, string>(new Regex(m.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), m.Application))
                .ToList();
            return compiled.Count;
        }

        /// <summary>
        /// Null when no mapping matches.
        /// </summary>
        public string GetApplication(string documentName)
        {
            if (compiled == null)
            {
                Preprocess();
            }

            return compiled.FirstOrDefault(m => m.Key.IsMatch(documentName ?? "")).Value;
        }
    }
}
