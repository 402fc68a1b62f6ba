/*
 * Loads a hand-made PPD through PpdFile and checks its queries, an exact round trip of unedited
 * text, edits that survive a save and reload, and validation of the bundled IPP Everywhere PPD.
 */
using System.IO;
using System.Linq;
using Evritro.Mps.PpdParser;
using Xunit;

namespace SecurePullPrint.Tests.PpdParser
{
    public class PpdFileTests
    {
        /// <summary>
        /// The text includes a comment, a value with trailing spaces, a duplicated root default, a
        /// quoted value over two lines closed by *End, a blank line and two UI blocks, so that both
        /// parsing and exact round trips are exercised.
        /// </summary>
        const string Ppd = "*PPD-Adobe: \"4.3\"\n*% hand-made test printer\n*Manufacturer: \"Acme\"\n*ModelName: \"Acme Laser\"\n"
            + "*ColorDevice: True  \n*cupsMaxCopies: 99\n*DefaultResolution: 600dpi\n*DefaultResolution: 300dpi\n"
            + "*JCLBegin: \"@PJL\n  JOB\"\n*End\n\n"
            + "*OpenUI *PageSize/Media Size: PickOne\n*DefaultPageSize: Letter\n*PageSize Letter/US Letter: \"<</PageSize[612 792]>>setpagedevice\"\n"
            + "*PageSize A4/A4: \"<</PageSize[595 842]>>setpagedevice\"\n*CloseUI: *PageSize\n"
            + "*OpenUI *Duplex: PickOne\n*DefaultDuplex: None\n*Duplex None: \"\"\n*Duplex DuplexTumble/Short Edge: \"\"\n*CloseUI: *Duplex\n"
            + "*DefaultPaperDimension: Letter\n*PaperDimension Letter: \"612 792\"\n*PaperDimension A4: \"595 842\"\n";

        static PpdFile Load(string text)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            // The temp file is deleted as soon as the constructor returns, so every later query
            // and GetString works on what was loaded into memory.
            try { return new PpdFile(path); } finally { File.Delete(path); }
        }

        [Fact]
        public void LoadAnswersQueries()
        {
            var ppd = Load(Ppd);
            // ColorDevice reads "True  " as true despite the trailing spaces, and MaxCopies comes
            // from cupsMaxCopies.
            Assert.Equal(("4.3", "Acme", "Acme Laser", true, 99), (ppd.Version, ppd.Manufacturer, ppd.ModelName, ppd.ColorDevice, ppd.MaxCopies));
            Assert.Equal(new[] { "Letter", "A4" }, ppd.GetUiOptions("*PageSize"));
            // The option keywords are returned, not their translations such as "Short Edge".
            Assert.Equal(new[] { "None", "DuplexTumble" }, ppd.GetDuplexOptions());
            // The text has no InputSlot block, and the result is then null rather than an empty
            // list.
            Assert.Null(ppd.GetInputSlots());
            // A UI block's default, else the root "*Default..." statement.
            Assert.Equal(("Letter", "600dpi", "Letter"), (ppd.GetDefault("*PageSize"), ppd.GetDefault("*Resolution"), ppd.DefaultPaperSize));
            Assert.Equal(new[] { "Letter", "A4" }, ppd.GetPaperDimensions());
            // Reads the translation after the slash of the last option statement in the Duplex
            // block.
            Assert.Equal("Short Edge", ppd.GetUiBlock("*Duplex").Lines.OfType<PpdStatement>().Last(x => x.Option != null).Translation);
        }

        [Fact]
        public void UneditedLoadSaveGivesTextBack()
        {
            // Unedited text comes back byte for byte with either line ending, comment and trailing
            // spaces included.
            Assert.Equal(Ppd, Load(Ppd).GetString("\n"));
            Assert.Equal(Ppd.Replace("\n", "\r\n"), Load(Ppd.Replace("\n", "\r\n")).GetString("\r\n"));
        }

        [Fact]
        public void EditAndSave()
        {
            var ppd = Load(Ppd);
            ppd.SetDefault("*Duplex", "DuplexTumble");
            ppd.SetDefault("*Resolution", "300dpi");
            // With no InputSlot block and no root default to change, SetDefault has to add a new
            // root statement.
            ppd.SetDefault("*InputSlot", "Auto");
            ppd.RemovePaperSizes("A4");
            ppd.RemoveDuplexOptions("None");
            ppd.ColorDevice = false;
            ppd.MaxCopies = 5;
            ppd.DeleteLines(x => x is PpdStatement s && s.MainKey == new PpdKeyword("*JCLBegin"));

            var path = Path.GetTempFileName();
            ppd.Save(path, "\n");
            var text = File.ReadAllText(path);
            File.Delete(path);

            // The duplicate 300dpi default is kept as a comment with the "*% -delete- " prefix,
            // and the reloaded file still reports 300dpi.
            Assert.Contains("*% -delete- *DefaultResolution: 300dpi\n", text);
            // Each physical line of the two-line JCLBegin value gets the prefix.
            Assert.Contains("*% -delete- *JCLBegin: \"@PJL\n*% -delete-   JOB\"\n", text);
            // The new root statements land after the blank line and before the first OpenUI, and
            // MaxCopies is saved as MSXPSMaxCopies.
            Assert.Contains("\n\n*DefaultInputSlot: Auto\n*MSXPSMaxCopies: 5\n*OpenUI *PageSize", text);
            // Reloading the saved text checks that each edit is read back, not only written.
            var saved = Load(text);
            Assert.Equal(("DuplexTumble", "300dpi", "Auto"), (saved.GetDefault("*Duplex"), saved.GetDefault("*Resolution"), saved.GetDefault("*InputSlot")));
            Assert.Equal(new[] { "Letter" }, saved.GetUiOptions("*PageSize"));
            Assert.Equal(new[] { "Letter" }, saved.GetPaperDimensions());
            Assert.Equal(new[] { "DuplexTumble" }, saved.GetDuplexOptions());
            Assert.Equal((false, 5), (saved.ColorDevice, saved.MaxCopies));

            // A UI block deleted whole is no longer found; a null default removes the root default.
            saved.DeleteLines(x => x == saved.GetUiBlock("*Duplex"));
            saved.SetDefault("*Resolution", null);
            Assert.Null(saved.GetUiBlock("*Duplex"));
            Assert.Null(saved.GetDefault("*Resolution"));
        }

        [Fact]
        public void IppeveResourceIsAValidPpd()
        {
            var ppd = PpdFile.GetIppeve();
            ppd.Validate();
            // SingleAuto is listed as a staple location and is backed by the cupsIPPFinishings
            // value 4 line.
            Assert.Contains("SingleAuto", ppd.GetStapleLocations());
            Assert.Contains("*cupsIPPFinishings 4/SingleAuto", ppd.GetString("\n"));
            // Missing required keywords fail validation.
            Assert.Throws<InvalidDataException>(() => Load(Ppd).Validate());
            // A file with no PPD-Adobe header fails as well.
            Assert.Throws<InvalidDataException>(() => Load("*% no header\n").Validate());
        }
    }
}
