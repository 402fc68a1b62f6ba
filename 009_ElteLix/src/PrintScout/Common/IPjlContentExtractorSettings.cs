/*
 * Read-only settings: an enabled switch and three regex patterns, held as strings, for matching
 * user and job names.
 */
namespace ElteLix.PrintScout.Common
{
	public interface IPjlContentExtractorSettings
	{
		bool Enabled { get; }

		string MatchUserRegex { get; }

		string MatchOverrideJobNameRegex { get; }

		string MatchJobNameRegex { get; }
	}
}
