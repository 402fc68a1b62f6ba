/*
 * Narrows the virtual printer's media list to what the device reports and sets the default media
 * from intended options. Filtering works on the media-col database by media key, and the default
 * lookup goes through Map so short names resolve to full size keywords.
 */
using ElteLix.IppCore;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    class ConfiguratorPaperSizes : VirtualPrinterConfiguratorBase
    {
        public ConfiguratorPaperSizes(IppPrinterObject virtualPrinter)
            : base(virtualPrinter)
        {
        }

        public override void ApplyCapabilities(IppMessage deviceCapabilities)
        {
            var printerMediaSupported = deviceCapabilities.GetPrinterAttribute<string[]>("media-supported");
            if (printerMediaSupported == null || printerMediaSupported.Length == 0)
            {
                return;
            }

            var filtered = new HashSet<string>(VirtualPrinter.MediaSupported.Intersect(printerMediaSupported));
            // An empty overlap keeps the full list rather than leaving the printer with no media.
            if (filtered.Count == 0)
            {
                return;
            }

            VirtualPrinter.SetMediaCols(x => filtered.Contains(x.MediaKey)); // equivalent of media-col-database filtering
        }

        public override void ApplyDefaults(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            // 'media-default' wins over 'media-size-default'; with neither present nothing
            // changes.
            if (!intendedDefaults.TryGetValue("media-default", out var defaultMedia) &&
                !intendedDefaults.TryGetValue("media-size-default", out defaultMedia))
            {
                return;
            }

            // Example: 'A4' matches the case-insensitive Map key 'a4' and becomes
            // 'iso_a4_210x297mm'; an unmapped value such as 'na_letter_8.5x11in' passes through
            // unchanged.
            defaultMedia = Map.TryGetValue(defaultMedia, out var m) ? m : defaultMedia;
            if (VirtualPrinter.MediaSupported.Contains(defaultMedia))
            {
                VirtualPrinter.MediaDefault = defaultMedia;
            }

            // The media-col default is searched independently, so it can be set even when the
            // keyword is missing from MediaSupported.
            var defaultMediaCol = FindMediaCol(VirtualPrinter.MediaColDatabase, defaultMedia);
            if (defaultMediaCol != null)
            {
                VirtualPrinter.MediaColDefault = defaultMediaCol;
            }
        }

        /// <summary>
        /// Maps ipp standard keywords to the preferred IPP 'media' capability keyword.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Map = new Dictionary<string, string>(System.StringComparer.InvariantCultureIgnoreCase)
        {
            { "na_letter", "na_letter_8.5x11in" },
            { "na_legal", "na_legal_8.5x14in" },
            { "na_ledger", "na_ledger_11x17in" },
            { "iso_a5", "iso_a5_148x210mm" },
            { "iso_a4", "iso_a4_210x297mm" },
            { "iso_a3", "iso_a3_297x420mm" },

            // Majority of test clients do not give internationalized alias keyword.
            // Client apps are advised not to use 'mediaKey' value
            { "letter", "na_letter_8.5x11in" },
            { "legal", "na_legal_8.5x14in" },
            { "ledger", "na_ledger_11x17in" },
            { "a5", "iso_a5_148x210mm" },
            { "a4", "iso_a4_210x297mm" },
            { "a3", "iso_a3_297x420mm" },
        };

        /// <summary>
        /// Returns the value of the first 'media-key' member, or null if the collection has none.
        /// </summary>
        public static string GetMediaKey(Collection mediaCol)
        {
            var mediaKey = mediaCol.FirstOrDefault(x => x.Name == "media-key");
            return mediaKey?.GetValue<string>();
        }

        public static Collection FindMediaCol(Collection[] mediaDatabase, string mediaKey)
        {
            // A null or empty key returns null without scanning; otherwise the first collection
            // whose media key matches exactly is returned, or null.
            if (!string.IsNullOrEmpty(mediaKey))
            {
                return mediaDatabase.FirstOrDefault(x => GetMediaKey(x) == mediaKey);
            }
            return null;
        }
    }
}
