/*
 * Pulls a user name, an optional domain and a job name out of the PJL header of a print file. When
 * the settings enable it, ExtractIfEnabled reads the first buffer of the file line by line and
 * applies three case-insensitive regexes, each taken from settings or from a built-in default. A
 * document name matching the override pattern is discarded so the PJL job name can replace it.
 * Every failure is caught and logged, leaving the out values null or partly filled.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ElteLix.PrintScout.Common
{
    public class PjlContentExtractor
    {
        private const string DefaultUserRegex = @"@PJL\s+SET\s+USERNAME\s*=\s*""(\S+?)""";
        private const string DefaultJobNameRegex = @"@PJL\s+SET\s+JOBNAME\s*=\s*""(.+?)""";
        private const string DefaultOverrideJobNameRegex = @"Remote\s+Downlevel\s+Document";
        private readonly string _extractFrom;
        private readonly Action<string> _log;
        private readonly int _bufferSize;
        private readonly IPjlContentExtractorSettings _settings;

        /// <summary>
        /// A null file path throws immediately. Without settings, the default settings disable
        /// extraction, and the buffer defaults to 1,048,576 bytes, the only part of the file ever
        /// examined.
        /// </summary>
        public PjlContentExtractor(string extractFrom, Action<string> log, IPjlContentExtractorSettings settings = null,
            int bufferSize = 1024 * 1024)
        {
            _extractFrom = extractFrom ?? throw new ArgumentNullException();
            _settings = settings ?? new PjlContentExtractorSettings();
            _log = log;
            _bufferSize = bufferSize;
        }

        public void ExtractIfEnabled(string documentName, out string userName, out string domainName, out string newDocumentName)
        {
            // Cleared first so the early return, the catch path and the no-match case all leave
            // nulls rather than unassigned outputs.
            userName = domainName = newDocumentName = null;

            try
            {
                var extractUserFromJobDataEnabled = _settings.Enabled;
                Log($"[PjlContentExtractor.ExtractIfEnabled] PrinterServerUserFromJobData.Enabled = {extractUserFromJobDataEnabled}");

                if (!extractUserFromJobDataEnabled)
                {
                    return;
                }

                var userRegex = new Regex(GetMatchUserRegex(), RegexOptions.IgnoreCase);
                var overrideJobNameRegex = new Regex(GetMatchOverrideJobNameRegex(), RegexOptions.IgnoreCase);
                var jobNameRegex = new Regex(GetMatchJobNameRegex(), RegexOptions.IgnoreCase);

                var overrideJobName = overrideJobNameRegex.Match(documentName ?? string.Empty);
                // A non-matching name is kept, which also stops the job name search below; a
                // matching name such as "Remote Downlevel Document", or a null name, leaves
                // newDocumentName null so the PJL job name is used.
                newDocumentName = overrideJobName.Success ? null : documentName;

                var bytes = LoadPjlFile();
                using var ms = new MemoryStream(bytes);
                using var sr = new StreamReader(ms);
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    if (userName == null)
                    {
                        var userMatch = userRegex.Match(line);
                        if (userMatch.Success)
                        {
                            // The name is upper-cased before splitting, and only exactly one '@'
                            // yields a domain: "ab@cd" gives user "AB" and domain "CD", while
                            // "a@b@c" stays "A@B@C" with a null domain.
                            userName = userMatch.Groups[1].Value.ToUpper(CultureInfo.InvariantCulture);
                            var splitUserName = userName.Split('@');
                            if (splitUserName.Length == 2)
                            {
                                userName = splitUserName[0];
                                domainName = splitUserName[1];
                            }
                            Log($"[PjlContentExtractor.ExtractIfEnabled] Extracted UserName={userName}, DomainName={domainName}");
                        }
                    }

                    if (newDocumentName == null)
                    {
                        var jobMatch = jobNameRegex.Match(line);
                        if (jobMatch.Success)
                        {
                            newDocumentName = jobMatch.Groups[1].Value;
                            Log($"[PjlContentExtractor.ExtractIfEnabled] Extracted JobName={newDocumentName}");
                        }
                    }

                    // The first match of each kind wins; scanning stops as soon as both are known.
                    if (userName != null && newDocumentName != null)
                    {
                        return;
                    }
                }

                Log($@"[PjlContentExtractor.ExtractIfEnabled] Failed to extract username or job name after examine the first {_bufferSize} bytes of the print file");
            }
            catch (Exception ex)
            {
                Log($@"[PjlContentExtractor.ExtractIfEnabled] Failed to extract username or job name, exception was {ex.Message}");
            }
        }

        /// <summary>
        /// Always returns an array of the full buffer size; bytes past the end of a shorter file
        /// stay zero.
        /// </summary>
        private byte[] LoadPjlFile()
        {
            using var fileStream = new FileStream(_extractFrom, FileMode.Open, FileAccess.Read);
            var bytes = new byte[_bufferSize];
            fileStream.Read(bytes, 0, _bufferSize);
            return bytes;
        }

        /// <summary>
        /// A null or empty setting falls back to the built-in pattern; the choice is logged on
        /// every call.
        /// </summary>
        private string GetMatchUserRegex()
        {
            var matchUserRegex = _settings.MatchUserRegex;
            if (string.IsNullOrEmpty(matchUserRegex))
            {
                matchUserRegex = DefaultUserRegex;
            }
            Log($"[PjlContentExtractor.GetMatchUserRegex] Extracting UserName using regex {matchUserRegex}");
            return matchUserRegex;
        }

        private string GetMatchJobNameRegex()
        {
            var matchJobNameRegex = _settings.MatchJobNameRegex;
            if (string.IsNullOrEmpty(matchJobNameRegex))
            {
                matchJobNameRegex = DefaultJobNameRegex;
            }
            Log($"[PjlContentExtractor.GetMatchJobNameRegex] Extracting JobName using regex {matchJobNameRegex}");
            return matchJobNameRegex;
        }

        private string GetMatchOverrideJobNameRegex()
        {
            var matchOverrideJobNameRegex = _settings.MatchOverrideJobNameRegex;
            if (string.IsNullOrEmpty(matchOverrideJobNameRegex))
            {
                matchOverrideJobNameRegex = DefaultOverrideJobNameRegex;
            }
            Log($"[PjlContentExtractor.GetMatchOverrideJobNameRegex] Overriding job names using regex: {matchOverrideJobNameRegex}");
            return matchOverrideJobNameRegex;
        }

        /// <summary>
        /// A null log delegate is allowed and silently drops messages.
        /// </summary>
        private void Log(string message)
        {
            _log?.Invoke(message);
        }
    }
}
