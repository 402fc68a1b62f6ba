/*
 * Holds a PPD printer description as an editable list of lines, and lets callers read and change
 * its features, defaults and a few root keywords before writing it back. Lines come from
 * PpdParser.Parse or from a caller's sequence. ImportLines groups each OpenUI to CloseUI run into
 * one PpdUiBlock, so feature options are edited through that block. _lines never shrinks: removals
 * replace entries in place with PpdDeleted, which writes them as marked comment lines, and new
 * statements are inserted before a chosen line or at the end. Save and GetString write every entry
 * in order, each followed by a line break.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Evritro.Mps.PpdParser
{
    public class PpdFile
    {
        /// <summary>
        /// Top-level entries in file order. Each OpenUI to CloseUI run is one PpdUiBlock, and
        /// removed lines stay here as PpdDeleted.
        /// </summary>
        private readonly List<IPpdLine> _lines;

        #region Construction

        public PpdFile(IEnumerable<IPpdLine> lines)
        {
            this._lines = ImportLines(lines);
        }

        public PpdFile(string file)
        {
            // The reader is disposed after parsing. ImportLines enumerates the whole sequence
            // before returning, so nothing reads from it afterwards.
            using (var reader = new StreamReader(file))
            {
                this._lines = ImportLines(PpdParser.Parse(reader));
            }
        }

        #endregion

        #region Information

        /// <summary>
        /// Null unless the first line is a *PPD-Adobe statement. Surrounding quotes are trimmed, so
        /// "4.3" reads as 4.3.
        /// </summary>
        public string Version => GetVersion();

        public string Manufacturer => GetInformation(PpdKeyword.Manufacturer);

        public string Product => GetInformation(PpdKeyword.Product);

        public string ModelName => GetInformation(PpdKeyword.ModelName);

        #endregion

        #region Static

        /// <summary>
        /// Return a copy of the sample PPD file from CUPS, "ippeve.ppd".
        /// </summary>
        public static PpdFile GetIppeve() => GetIppeve("ippeve.ppd");
        private static PpdFile GetIppeve(string name)
        {
            var module = typeof(PpdFile).Assembly;
            // First takes the first resource whose name ends with the given name, and throws when
            // none does.
            var resource = module.GetManifestResourceNames().First(x => x.EndsWith(name));
            using (var reader = new StreamReader(module.GetManifestResourceStream(resource)))
            {
                return new PpdFile(PpdParser.Parse(reader));
            }
        }

        #endregion

        #region Color Device

        public bool? ColorDevice
        {
            get => this.GetColorDevice();
            set => this.SetColorDevice(value);
        }

        #endregion

        #region Copies

        public int? MaxCopies
        {
            get => this.GetMaxCopies();
            set => this.SetMaxCopies(value);
        }

        #endregion

        #region Paper Sizes

        /// <summary>
        /// Reads the default from *PaperDimension only. The setter writes the same value to all
        /// four size-related features so they stay in step.
        /// </summary>
        public string DefaultPaperSize
        {
            get => this.GetDefault("*PaperDimension");
            set
            {
                this.SetDefault("*PaperDimension", value);
                this.SetDefault("*ImageableArea", value);
                this.SetDefault("*PageSize", value);
                this.SetDefault("*PageRegion", value);
            }
        }

        public IEnumerable<string> GetPaperDimensions()
        {
            // Only top-level statements are searched, and statements with no option key are
            // skipped.
            return GetRootStatements(stm => stm.MainKey.Key == "*PaperDimension")
                .Select(x => x.Option?.Key)
                .Where(x => x != null);
        }

        public void RemovePaperSizes(params string[] paperSizes)
        {
            GetUiBlock("*PageSize")?.RemoveOptions(paperSizes);
            GetUiBlock("*PageRegion")?.RemoveOptions(paperSizes);
            // After the PageSize and PageRegion blocks lose the options, matching *PaperDimension
            // and *ImageableArea statements are marked deleted. Statements with no option never
            // match.
            DeleteLines((x) =>
                (x as PpdStatement)?.Option != null &&
                (x as PpdStatement)?.MainKey.Key is ("*PaperDimension" or "*ImageableArea") &&
                paperSizes.Contains<string>((x as PpdStatement)?.Option?.Key));
        }
        #endregion

        #region Duplex

        public IEnumerable<string> GetDuplexOptions() => GetUiOptions("*Duplex");

        public void RemoveDuplexOptions(params string[] duplexOptions) => RemoveUiOptions("*Duplex", duplexOptions);

        #endregion

        #region Input

        public IEnumerable<string> GetInputSlots() => GetUiOptions("*InputSlot");

        public void RemoveInputSlots(params string[] inputSlots) => RemoveUiOptions("*InputSlot", inputSlots);

        #endregion

        #region Media

        public IEnumerable<string> GetMediaTypes() => GetUiOptions("*MediaType");

        public void RemoveMediaTypes(params string[] mediaTypes) => RemoveUiOptions("*MediaType", mediaTypes);

        #endregion

        #region Output

        public IEnumerable<string> GetOutputBins() => GetUiOptions("*OutputBin");

        public void RemoveOutputBins(params string[] outputBins) => RemoveUiOptions("*OutputBin", outputBins);

        #endregion

        #region Staple

        public IEnumerable<string> GetStapleLocations() => GetUiOptions("*StapleLocation");

        public void RemoveStapleLocations(params string[] stapleLocations) => RemoveUiOptions("*StapleLocation", stapleLocations);

        #endregion

        #region Bind

        public IEnumerable<string> GetBindTypes() => GetUiOptions("*BindType");

        public void RemoveBindTypes(params string[] bindTypes) => RemoveUiOptions("*BindType", bindTypes);

        #endregion

        #region Punch

        public IEnumerable<string> GetPunchMedias() => GetUiOptions("*PunchMedia");

        public void RemovePunchMedias(params string[] punchMedias) => RemoveUiOptions("*PunchMedia", punchMedias);

        #endregion

        #region Fold

        public IEnumerable<string> GetFoldTypes() => GetUiOptions("*FoldType");

        public void RemoveFoldTypes(params string[] folds) => RemoveUiOptions("*FoldType", folds);

        #endregion

        #region Booklet

        public IEnumerable<string> GetBooklets() => GetUiOptions("*Booklet");

        public void RemoveBooklets(params string[] booklets) => RemoveUiOptions("*Booklet", booklets);

        /// <summary>
        /// Marks the whole Booklet UI block deleted, so it is written as comment lines instead of
        /// vanishing. DisableCollate does the same for Collate.
        /// </summary>
        public void DisableBooklet() => DeleteLines((x) => (x as PpdUiBlock)?.Name == "*Booklet");

        #endregion

        #region Collate

        public IEnumerable<string> GetCollates() => GetUiOptions("*Collate");

        public void DisableCollate() => DeleteLines((x) => (x as PpdUiBlock)?.Name == "*Collate");

        #endregion

        #region Defaults

        /// <summary>
        /// A UI block's default wins. Otherwise the root statement named *Default plus the feature
        /// name without its leading star is read, so *PaperDimension gives *DefaultPaperDimension.
        /// Returns null when neither exists.
        /// </summary>
        public string GetDefault(string featureName)
        {
            var ui = GetUiBlock(featureName);
            if (ui != null)
                return ui.Default;
            var key = "*Default" + featureName.TrimStart(new[] {'*'});
            return GetRootStatements(x => x.MainKey.Key == key)
                .FirstOrDefault()
                ?.Value?.ValueToken;
        }

        public void SetDefault(string featureName, string value)
        {
            var key = "*Default" + featureName.TrimStart(new[] { '*' });
            // The UI block takes priority over:
            // "*Default" + XXX, where xxx is defined in "Policy Kit Controlled Features"
            var ui = GetUiBlock(featureName);
            if (ui != null)
                ui.Default = value;

            // With a UI block, or when clearing with null, every standalone *Default statement for
            // the feature is marked deleted, so at most the block's default remains.
            if (ui != null || value == null)
            {
                DeleteLines((x) => (x as PpdStatement)?.MainKey.Key == key);
                return;
            }

            // Otherwise the first existing statement gets the new value and later duplicates are
            // marked deleted. ReferenceEquals keeps the updated line itself from matching.
            var index = PpdLineExtensions.IndexOf(_lines, new PpdKeyword(key));
            if (index != -1)
            {
                var newDefault = ((PpdStatement)_lines[index]).WithValue(value);
                _lines[index] = newDefault;
                DeleteLines((x) =>
                    !ReferenceEquals(newDefault, x) &&
                    (x as PpdStatement)?.MainKey.Key == key);
            }
            else
            {
                // With none present, a new *Default statement goes before the first UI block, or
                // at the end if there is none.
                var line = new PpdStatement(
                    new PpdKeyword(key), null, null, null)
                    .WithValue(value);
                InsertPpdLine(line, (x) => x is PpdUiBlock);
            }
        }

        #endregion

        #region General

        /// <summary>
        /// Returns null, not an empty sequence, when the feature has no UI block. The Remove calls
        /// then do nothing.
        /// </summary>
        public IEnumerable<string> GetUiOptions(string featureName) => GetUiBlock(featureName)?.Options;

        public void RemoveUiOptions(string featureName, params string[] options) => GetUiBlock(featureName)?.RemoveOptions(options);

        /// <summary>
        /// Only the first block with that name is used; later blocks with the same name are never
        /// read or edited.
        /// </summary>
        public PpdUiBlock GetUiBlock(string featureName) => _lines
            .OfType<PpdUiBlock>()
            .FirstOrDefault(x => x.Name == featureName);

        public IEnumerable<PpdStatement> GetRootStatements(Func<PpdStatement, bool> predicate) =>
            _lines.FilterStatements(predicate);

        /// <summary>
        /// Replaces matches in place with PpdDeleted instead of removing them, so indexes stay
        /// valid during the loop and the lines survive as comments on save. Predicates that test
        /// for PpdStatement or PpdUiBlock therefore skip lines that are already deleted.
        /// </summary>
        public void DeleteLines(Func<IPpdLine, bool> predicate)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                var line = _lines[i];
                if (predicate(line))
                    _lines[i] = new PpdDeleted(line);
            }
        }

        #endregion

        #region Save / Export

        public void Save(TextWriter writer, string lineBreak = null)
        {
            var lb = lineBreak ?? Environment.NewLine;
            // Each entry is followed by a break, so the output ends with one. Multi-line entries
            // get the same break passed in.
            foreach (var line in this._lines)
            {
                writer.Write(line.GetString(lb));
                writer.Write(lb);
            }
        }

        public void Save(string filename, string lineBreak = null)
        {
            using (var writer = new StreamWriter(filename))
            {
                Save(writer, lineBreak);
            }
        }

        public string GetString(string lineBreak = null)
        {
            var sb = new StringBuilder();
            using (var writer = new StringWriter(sb))
            {
                Save(writer, lineBreak);
            }
            return sb.ToString();
        }

        #endregion

        #region Validation

        public void Validate()
        {
            // Version is checked first, so a file without the header fails on that even if
            // required keywords are also absent.
            if (string.IsNullOrEmpty(this.Version))
                throw new InvalidDataException("Missing '*PPD-Adobe: \"4.3\"'");

            // Main keys of the top-level statements are gathered once into a set, so each required
            // keyword is a single lookup relying on PpdKeyword equality.
            var have = new HashSet<PpdKeyword>(this._lines.OfType<PpdStatement>().Select(x => x.MainKey));
            foreach (var need in PpdKeyword.RequiredKeywords)
            {
                if (!have.Contains(need))
                    throw new InvalidDataException("Missing required keyword '" + need.Key + "'");
            }
        }

        #endregion
        
        #region Misc

        private string GetVersion()
        {
            var h = this._lines.FirstOrDefault() as PpdStatement;
            if (h == null)
                return null;
            if (!(h.MainKey == PpdKeyword.PPDAdobe))
                return null;
            return h.Value?.ValueToken.Trim(new char[] {'"'});
        }

        private string GetInformation(PpdKeyword mainKeyword)
            => this._lines.Find(mainKeyword)?.Value?.ValueToken.Trim(new[] {'"'});

        private bool? GetColorDevice()
        {
            // Only the first *ColorDevice statement is read. Any token other than True, in any
            // case, gives false, and a missing statement gives null.
            var stm = this._lines.OfType<PpdStatement>().FirstOrDefault(x => x.MainKey == PpdKeyword.ColorDevice);
            var token = stm?.Value?.ValueToken;
            return token == null
                ? (bool?) null
                : StringComparer.OrdinalIgnoreCase.Equals(token, "True");
        }

        private void SetColorDevice(bool? value)
        {
            // Null deletes every *ColorDevice statement. A missing one is inserted before
            // *cupsVersion or the first UI block, whichever comes first.
            var valueText = value.HasValue ? value.Value ? "True" : "False" : null;
            SetRootStatement(PpdKeyword.ColorDevice, valueText, PreferToInsertBefore((PpdKeyword)"*cupsVersion"));
        }

        private int? GetMaxCopies()
        {
            // On Windows the XPS key is read, elsewhere the CUPS key. Zero, negative or unparsable
            // values read as null.
            var key = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? "*MSXPSMaxCopies"
                : "*cupsMaxCopies";
            return this._lines.Find((PpdKeyword)key)?.Value?.ValueToken is { } s && int.TryParse(s, out var v) && v > 0
                ? v
                : (int?) null;
        }

        private void SetMaxCopies(int? copies)
        {
            // Both keys are written whatever the platform, using invariant digits, and null
            // deletes both. A missing *cupsMaxCopies is its own insert anchor, so it in effect
            // lands before the first UI block.
            var s = copies?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SetRootStatement((PpdKeyword)"*cupsMaxCopies", s, PreferToInsertBefore((PpdKeyword)"*cupsMaxCopies"));
            SetRootStatement((PpdKeyword)"*MSXPSMaxCopies", s, PreferToInsertBefore((PpdKeyword)"*MSPrintSchemaPrivateNamespaceURI"));
        }

        /// <summary>
        /// Updates every statement with that main key, not just the first, and a null value turns
        /// each into PpdDeleted. A new statement is added only when none matched and the value is
        /// non-null.
        /// </summary>
        private void SetRootStatement(PpdKeyword keyword, string value, Predicate<IPpdLine> insertBeforeWhenMissing = null)
        {
            var match = false;
            for (int i = 0; i < _lines.Count; i++)
            {
                if (this._lines[i] is PpdStatement stm && stm.MainKey == keyword)
                {
                    this._lines[i] = value != null
                        ? (IPpdLine) stm.WithValue(PpdValue.StringValue(value))
                        : new PpdDeleted(stm);
                    match = true;
                }
            }

            if (match || value == null)
                return;

            var newStm = new PpdStatement(keyword, null, null, PpdValue.StringValue(value));
            InsertPpdLine(newStm, insertBeforeWhenMissing);
        }
        
        private int InsertPpdLine(IPpdLine line, Predicate<IPpdLine> insertBefore)
        {
            var i = this.GetInsertIndex(insertBefore);
            this._lines.Insert(i, line);
            return i;
        }

        private static Predicate<IPpdLine> PreferToInsertBefore(PpdKeyword keyword)
        {
            return x => (x is PpdStatement stm && stm.MainKey == keyword)
                        || x is PpdUiBlock;
        }
        
        private int GetInsertIndex(Predicate<IPpdLine> insertBefore)
        {
            // Without a predicate, or when no line matches, the new line is appended at the end.
            if (insertBefore == null)
                return this._lines.Count;
            for (int i = 0; i < this._lines.Count; i++)
            {
                if (insertBefore(this._lines[i]))
                    return i;
            }
            return this._lines.Count;
        }

        /// <summary>
        /// Collects the lines from each OpenUI through the next CloseUI into one PpdUiBlock, and
        /// passes every other line through unchanged. An OpenUI met inside a block is just added to
        /// it, so the first CloseUI ends the block.
        /// </summary>
        private static List<IPpdLine> ImportLines(IEnumerable<IPpdLine> lines)
        {
            var result = new List<IPpdLine>();
            List<IPpdLine> ui = null;
            foreach (var line in lines)
            {
                if (ui != null)
                {
                    ui.Add(line);
                    if (line is PpdStatement uist && uist.MainKey == PpdKeyword.CloseUI)
                    {
                        result.Add(new PpdUiBlock(ui));
                        ui = null;
                    }
                    continue;
                }

                if (line is PpdStatement stm && stm.MainKey == PpdKeyword.OpenUI)
                {
                    ui = new List<IPpdLine> {line};
                    continue;
                }

                result.Add(line);
            }
            return result;
        }

        #endregion
    }
}
