/*
 * Fixed settings that keep extraction switched off and leave every pattern null, so defaults
 * apply.
 */
namespace ElteLix.PrintScout.Common
{
    public class PjlContentExtractorSettings : IPjlContentExtractorSettings
    {
        public bool Enabled => false;
        public string MatchUserRegex => null;
        public string MatchJobNameRegex => null;
        public string MatchOverrideJobNameRegex => null;
    }
}
