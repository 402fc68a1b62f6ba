/*
 * Data contract for a theme: version, name and last-modified strings plus PrintScout-specific
 * settings.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Members are public fields, not properties, and each is left out of the output while null, so
    /// a theme with only some values set is written with just those.
    /// </summary>
    [DataContract]
    public class Theme
    {
        /// <summary>
        /// version
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string version;

        /// <summary>
        /// name
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string name;

        /// <summary>
        /// lastModified
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string lastModified;

        /// <summary>
        /// printscout
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ThemePrintScout printscout;
    }
}
