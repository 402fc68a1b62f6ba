/*
 * PrintScout branding values nested in a Theme: a background image, a product name and a secure
 * printer name.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// As in Theme, these are public fields that are omitted from serialized output while null.
    /// </summary>
    [DataContract]
    public class ThemePrintScout
    {
        /// <summary>
        /// OpenIdBackgroundImage
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string OpenIdBackgroundImage;

        /// <summary>
        /// ProductName
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ProductName;

        /// <summary>
        /// SecurePrinterName
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string SecurePrinterName;
    }
}
