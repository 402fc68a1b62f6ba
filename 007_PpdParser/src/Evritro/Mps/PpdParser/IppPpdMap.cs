/*
 * Translates IPP attribute values into PPD option keywords and works out which PPD options a
 * device lacks. Each map's key is an IPP value: a keyword string for media, sides, sources, bins
 * and types, or an integer named by the inline comment. Each value is one PPD option keyword, or
 * several joined by commas where one IPP value stands for more than one option.
 * GetOptionsNotSupported takes one of these maps and the supported IPP values, and returns every
 * PPD keyword in the map that those values did not reach. The result has the form the PpdFile
 * Remove methods accept.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evritro.Mps.PpdParser
{
    public static class IppPpdMap
    {
        #region Public Members

        /// <summary>
        /// Maps each IPP value through repository and drops values it lacks, adds reservedOptions,
        /// and returns every repository value left over, with comma-joined values split. Example
        /// with MediaToPaperSizeMap, ippOptions {"na_letter_8.5x11in"} and reserved {"A4"}: the
        /// kept set is {"Letter","A4"}, so the result holds "Legal", "Tabloid", "11x17", "A3" and
        /// the rest, but not Letter or A4.
        /// </summary>
        public static string[] GetOptionsNotSupported<T>(IReadOnlyDictionary<T, string> repository, IEnumerable<T> ippOptions,
            params string[] reservedOptions)
        {
            // Union also removes duplicates. A reserved option counts as supported even when no
            // IPP value maps to it.
            var ks = ippOptions
                .Select(x => repository.TryGetValue(x, out var opt) ? opt : null)
                .Where(x => x != null)
                .Select(x => x)
                .Union(reservedOptions!)
                .ToArray();

            // Except compares whole values before they are split, so "Tabloid,11x17" is kept out
            // only by that exact joined string, which mapping na_ledger_11x17in supplies. A
            // reserved "Tabloid" on its own would not exclude it. Except also yields each leftover
            // value once.
            return repository.Values
                .Except(ks)
                .ExpandCommaSeparatedKeywords()
                .ToArray();
        }

        /// <summary>
        /// Keys are IPP media names that carry their dimensions. Values are PPD page-size keywords
        /// in the form PpdFile.RemovePaperSizes takes.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> MediaToPaperSizeMap = new Dictionary<string, string>
        {
            {"na_letter_8.5x11in", "Letter"},
            {"na_legal_8.5x14in", "Legal"},
            {"na_ledger_11x17in", "Tabloid,11x17"}, // Map one option but support both options
            {"iso_a3_297x420mm", "A3"},
            {"iso_a4_210x297mm", "A4"},
            {"iso_a5_148x210mm", "A5"},
            {"na_invoice_5.5x8.5in", "Statement"},
            {"na_executive_7.25x10.5in", "Executive"},
            {"jis_b4_257x364mm", "B4"},
            {"jis_b5_182x257mm", "B5"},
            {"na_number-9_3.875x8.875in", "Env9"},
            {"na_number-10_4.125x9.5in", "Env10"},
            {"iso_dl_110x220mm", "EnvDL"},
            {"iso_c5_162x229mm", "EnvC5"},
            {"iso_c6_114x162mm", "EnvC6"},
            {"iso_b5_176x250mm", "EnvISOB5"},
            {"na_monarch_3.875x7.5in", "EnvMonarch"},
            {"jpn_hagaki_100x148mm", "Postcard"},
            {"iso_a6_105x148mm", "A6"},
            {"jpn_oufuku_148x200mm", "DoublePostcardRotated"},
            {"jis_b6_128x182mm", "B6"},
            {"na_oficio_8.5x13.4in", "Oficio,216x340mm"},
            {"na_arch-b_12x18in", "ARCHB"},
            {"na_index-4x6_4x6in", "4x6"},
            {"na_5x7_5x7in", "5x7"},
            {"na_index-5x8_5x8in", "5x8"},
            {"iso_ra3_305x430mm", "RA3"},
            {"iso_sra3_320x450mm", "SRA3"},
            {"iso_ra4_215x305mm", "RA4"},
            {"iso_sra4_225x320mm", "SRA4"},
            {"om_small-photo_100x150mm", "100x150mm"},
            {"om_8k_270x390mm", "270x390mm"},
            {"om_16k_195x270mm", "195x270mm"},
            {"om_8k_260x368mm", "260x368mm"},
            {"om_16k_184x260mm", "184x260mm"},
            {"roc_8k_10.75x15.5in", "273x394mm"},
            {"roc_16k_7.75x10.75in", "197x273mm"},
        };

        /// <summary>
        /// Values are duplex option keywords, so a result built from this map fits
        /// PpdFile.RemoveDuplexOptions.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> SidesToDuplexMap = new Dictionary<string, string>
        {
            {"one-sided", "None"},
            {"two-sided-long-edge", "DuplexNoTumble"},
            {"two-sided-short-edge", "DuplexTumble"}, // More often that a device selects landscape than portrait SEF
        };

        /// <summary>
        /// Uses the same tray keys as OutputBinMap, plus manual and by-pass-tray, which exist only
        /// here for input slots.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> MediaSourceToInputSlotMap = new Dictionary<string, string>
        {
            {"auto", "Auto"},
            {"manual", "Manual"},
            {"by-pass-tray", "ByPassTray"},
            { "tray-1", "Tray1"},
            { "tray-2", "Tray2"},
            { "tray-3", "Tray3"},
            { "tray-4", "Tray4"},
            { "tray-5", "Tray5"},
            { "tray-6", "Tray6"},
            { "tray-7", "Tray7"},
            { "tray-8", "Tray8"},
            { "tray-9", "Tray9"},
            { "tray-10", "Tray10"},
        };

        /// <summary>
        /// A separate dictionary from MediaSourceToInputSlotMap even though its tray entries match,
        /// so each feature is checked against its own set.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> OutputBinMap = new Dictionary<string, string>
        {
            { "auto", "Auto"},
            { "tray-1", "Tray1"},
            { "tray-2", "Tray2"},
            { "tray-3", "Tray3"},
            { "tray-4", "Tray4"},
            { "tray-5", "Tray5"},
            { "tray-6", "Tray6"},
            { "tray-7", "Tray7"},
            { "tray-8", "Tray8"},
            { "tray-9", "Tray9"},
            { "tray-10", "Tray10"},
        };

        /// <summary>
        /// stationery-letterhead maps to Letterhead rather than to the Stationery option, so the
        /// two are reported separately.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> MediaTypeMap = new Dictionary<string, string>
        {
            { "auto", "Auto" },
            { "cardstock", "Cardstock" },
            { "labels", "Labels" },
            { "stationery-letterhead", "Letterhead" },
            { "stationery", "Stationery" },
            { "transparency", "Transparency" },
        };

        /// <summary>
        /// Integer keys, named by their inline comments, map to staple option keywords. With these
        /// maps GetOptionsNotSupported is called with T as int and the supported values as
        /// integers.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, string> StapleMap = new Dictionary<int, string>
        {
            {3 /* none*/, "None"},
            {4 /* single */, "SingleAuto"},
            {27 /* edge-stitch-rev-landscape */, "EdgeStitchRevLandscape"},
            {24 /* edge-stitch-portrait */, "EdgeStitchPortrait"},
            {26 /* edge-stitch-rev-portrait */, "EdgeStitchRevPortrait"},
            {25 /* edge-stitch-landscape */, "EdgeStitchLandscape"},
            {8 /* saddle-stitch */, "SaddleStitch"},
            {21 /* single-rev-landscape */, "SingleRevLandscape"},
            {23 /* single-rev-portrait */, "SingleRevPortrait"},
            {31 /* dual-rev-landscape */, "DualRevLandscape"},
            {28 /* dual-portrait */, "DualPortrait"},
            {30 /* dual-rev-portrait */, "DualRevPortrait"},
            {29 /* dual-landscape */, "DualLandscape"},
            {20 /* single-portrait */, "SinglePortrait"},
            {22 /* single-landscape */, "SingleLandscape"},
        };

        /// <summary>
        /// Key 3 means none here as in the staple, punch and fold maps, but each map is looked up
        /// on its own, so the shared key never mixes features.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, string> BindMap = new Dictionary<int, string>
        {
            {3 /* none*/, "None"},
            {7 /*auto */, "BindAuto"},
            {53 /* rev-landscape */, "BindRevLandscape"},
            {50 /* portrait */, "BindPortrait"},
            {52 /* rev-portrait */, "BindRevPortrait" },
            {51 /* landscape */, "BindLandscape"},
        };

        /// <summary>
        /// In this map single is 5, not the 4 that StapleMap uses, so each finishing kind needs its
        /// own map even where the option names match.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, string> PunchMap = new Dictionary<int, string>
        {
            {3 /* none*/, "None"},
            {5 /* single */, "SingleAuto"},
            {71 /* single-rev-landscape */, "SingleRevLandscape" },
            {73 /* single-rev-portrait */, "SingleRevPortrait" },
            {77 /* dual-rev-landscape */, "DualRevLandscape" },
            {74 /* dual-portrait */, "DualPortrait" },
            {76 /* dual-rev-portrait */, "DualRevPortrait" },
            {75 /* dual-landscape */, "DualLandscape" },
            {70 /* single-portrait */, "SinglePortrait"},
            {72 /* single-landscape */, "SingleLandscape"},
            {78 /* triple-portrait */, "TriplePortrait"},
            {80 /* triple-rev-portrait */, "TripleRevPortrait"},
            {79 /* triple-landscape */, "TripleLandscape"},
            {81 /* triple-rev-landscape */, "TripleRevLandscape"},
        };

        /// <summary>
        /// The generic fold value 10 becomes the Auto option, and the named fold styles map one to
        /// one.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, string> FoldMap = new Dictionary<int, string>
        {
            {3 /* none */, "None"},
            {10 /* fold */, "Auto"},
            {90 /* accordion-folding */, "Accordion"},
            {91 /* double-gate-folding */, "DoubleGate"},
            {101 /* engineering-z-folding */, "EngineeringZ"},
            {92 /* gate-folding */, "Gate"},
            {93 /* half-fold */, "Half"},
            {94 /* half-z-folding */, "HalfZ"},
            {95 /* left-gate-folding */, "LeftGate"},
            {96 /* letter-fold */, "Letter"},
            {97 /* parallel-folding */, "Parallel"},
            {98 /* xfold */, "XFold"},
            {99 /* right-gate-folding */, "RightGate"},
            {100 /* z-folding */, "ZFold"},
        };

        /// <summary>
        /// This map has a single entry, so unless 13 is among the supported values, Booklet is the
        /// one option GetOptionsNotSupported returns for it.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, string> BookletMap = new Dictionary<int, string>
        {
            {13 /* booklet-maker */, "Booklet"},
       };

        #endregion
    }
}
