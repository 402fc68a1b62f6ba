/*
 * Carries a template's type and name with the texts, QR codes and image URIs used to fill it.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System.Collections.Generic;

    public class TemplatePrintData
    {
        public TemplatePrintType TemplatePrintType { get; set; }
        public string Template { get; set; }
        public Dictionary<string, string> Texts { get; set; }
        public string[] QrCodes { get; set; }
        public string[] ImageUris { get; set; }
    }
}
