/*
 * Parses a route template once into path segments and query pairs, then works in both directions.
 * Match tests an incoming request Uri against a base Uri and extracts variable values. BindByName
 * builds an outgoing Uri from a base Uri and named values. A segment or query value written as
 * {name} is a variable and anything else is a literal; values are unescaped when matched and
 * escaped when bound.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace ElteLix.SecurePullPrint.Service.WebHostSlim {
    /// <summary>
    /// A template such as "jobs/{jobId}/data?creationTime={creationTime}" relative to a base Uri.
    /// A path variable takes a whole segment; query values are variables or literals. Literals
    /// compare case-insensitively.
    /// </summary>
    public class UriTemplateSlim {
        /// <summary>
        /// The path part is split on '/' with empty pieces dropped, so leading, trailing or doubled
        /// slashes do not count as segments.
        /// </summary>
        private readonly string[] _segments;
        /// <summary>
        /// Query pairs are kept in template order; a key without '=' gets an empty literal value,
        /// which Match then requires to be absent or empty in the request.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _query = new List<KeyValuePair<string, string>>();

        public UriTemplateSlim(string template) {
            Template = template ?? throw new ArgumentNullException(nameof(template));
            var parts = template.Split(new[] { '?' }, 2);
            _segments = parts[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1) {
                foreach (var pair in parts[1].Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var kv = pair.Split(new[] { '=' }, 2);
                    _query.Add(new KeyValuePair<string, string>(kv[0], kv.Length > 1 ? kv[1] : string.Empty));
                }
            }
        }

        public string Template { get; }

        public IEnumerable<string> PathSegmentVariableNames => _segments.Where(IsVariable).Select(VariableName).ToList();

        public IEnumerable<string> QueryValueVariableNames => _query.Where(x => IsVariable(x.Value)).Select(x => VariableName(x.Value)).ToList();

        /// <summary>
        /// Null when the request path (below the base path) or a literal query value differs.
        /// </summary>
        public UriTemplateMatchSlim Match(Uri baseUri, Uri candidate) {
            var baseSegments = Segments(baseUri);
            var segments = Segments(candidate);
            // Quick rejection: the request must have exactly the base's segments plus the
            // template's, e.g. base /api with template jobs/{jobId} needs three segments such as
            // /api/jobs/42.
            if (segments.Length != baseSegments.Length + _segments.Length)
                return null;

            for (var i = 0; i < baseSegments.Length; i++) {
                if (!EqualsIgnoreCase(baseSegments[i], segments[i]))
                    return null;
            }

            var bound = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < _segments.Length; i++) {
                var value = segments[baseSegments.Length + i];
                if (IsVariable(_segments[i]))
                    bound.Add(VariableName(_segments[i]), value);
                else if (!EqualsIgnoreCase(_segments[i], value))
                    return null;
            }

            var query = ParseQuery(candidate.Query);
            foreach (var kv in _query) {
                // Get joins repeated keys with commas, so ?a=1&a=2 yields "1,2".
                var value = query.Get(kv.Key);
                if (IsVariable(kv.Value)) {
                    // A query variable missing from the request stays unbound rather than failing
                    // the match, so callers must allow for its absence in BoundVariables.
                    if (value != null)
                        bound.Add(VariableName(kv.Value), value);
                }
                else if (!EqualsIgnoreCase(kv.Value, value ?? string.Empty)) {
                    return null;
                }
            }

            return new UriTemplateMatchSlim(this, bound);
        }

        /// <summary>
        /// Builds the request Uri: path variables are escaped into their segments; a query variable
        /// whose value is null is left out.
        /// </summary>
        public Uri BindByName(Uri baseUri, IDictionary<string, string> parameters) {
            // GetLeftPart(Path) drops any query and fragment of the base Uri, and trimming '/'
            // avoids a double slash before the first segment.
            var sb = new StringBuilder(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/'));
            foreach (var segment in _segments) {
                sb.Append('/');
                sb.Append(IsVariable(segment)
                    ? Uri.EscapeDataString(Lookup(parameters, VariableName(segment)) ?? throw new ArgumentNullException(VariableName(segment)))
                    : segment);
            }

            // With no template segments, a trailing slash on the base path is restored, since the
            // TrimEnd above removed it.
            if (_segments.Length == 0 && baseUri.AbsolutePath.EndsWith("/"))
                sb.Append('/');

            var separator = '?';
            foreach (var kv in _query) {
                // Literal query values are always written; only a variable with no non-null entry
                // in parameters is skipped.
                var value = IsVariable(kv.Value) ? Lookup(parameters, VariableName(kv.Value)) : kv.Value;
                if (value == null)
                    continue;
                sb.Append(separator).Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(value));
                separator = '&';
            }

            return new Uri(sb.ToString());
        }

        public override string ToString() => Template;

        static string Lookup(IDictionary<string, string> parameters, string name) =>
            parameters.FirstOrDefault(x => EqualsIgnoreCase(x.Key, name)).Value;

        static string[] Segments(Uri uri) =>
            uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

        static NameValueCollection ParseQuery(string query) {
            var result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
                var kv = pair.Split(new[] { '=' }, 2);
                result.Add(Unescape(kv[0]), kv.Length > 1 ? Unescape(kv[1]) : string.Empty);
            }
            return result;
        }

        /// <summary>
        /// '+' becomes a space before percent-decoding, as in form-encoded queries; path segments
        /// do not get this treatment.
        /// </summary>
        static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        /// <summary>
        /// Length over 2 rejects "{}", so an empty name is treated as a literal.
        /// </summary>
        static bool IsVariable(string s) => s.Length > 2 && s[0] == '{' && s[s.Length - 1] == '}';

        static string VariableName(string s) => s.Substring(1, s.Length - 2);

        static bool EqualsIgnoreCase(string a, string b) =>
            string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
    }
}
