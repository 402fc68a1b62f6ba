/*
 * Tests for JobAnalyser, which reports which changes (copies, duplex, mono) a PCL 5, PCL XL or PJL
 * job allows. Also tests JobModifierStream, which rewrites a job while it is read to apply copies,
 * duplex and mono settings. Jobs are built as Latin-1 strings so that each char, including escape
 * and binary PCL XL bytes, is exactly one byte. AnalyseRules covers the analysis rules case by
 * case, and the modify tests compare the whole output byte for byte.
 */
using System;
using System.IO;
using System.Text;
using SecurePullPrint.JobParser;
using Xunit;

namespace SecurePullPrint.Tests.JobParser
{
    public class JobParserTests
    {
        const string Uel = "\x1B%-12345X";
        /// <summary>
        /// One PJL QTY, a reset, a sides command and a single page; nothing blocks any change, so
        /// the analyser must allow all three.
        /// </summary>
        const string Pcl5Job = Uel + "@PJL SET QTY=2\r\n@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "E\x1B&l1Shello\f" + Uel;
        // PCL XL: PJL switch, stream header, BeginSession (UnitsPerMeasure, Measure), pages, EndSession.
        const string XlHead = Uel + "@PJL ENTER LANGUAGE=PCLXL\r\n) HP-PCL XL;2;0\n\xD1\x58\x02\x58\x02\xF8\x89\xC0\x00\xF8\x86\x41";
        const string XlPage = "\xC0\x00\xF8\x28\xC0\x02\xF8\x25\x43\x44"; // BeginPage(Orientation, MediaSize) EndPage
        /// <summary>
        /// Shared ending for every XL job built here, closed by UEL.
        /// </summary>
        const string XlTail = "\x42" + Uel;

        /// <summary>
        /// Latin-1 maps chars 0 to 255 straight to bytes, so each \x escape becomes exactly the
        /// byte the parser reads.
        /// </summary>
        static byte[] B(string s) => Encoding.Latin1.GetBytes(s);

        static JobModificationCapabilities Analyse(string job) => JobAnalyser.Analyse(new MemoryStream(B(job)));

        /// <summary>
        /// Arguments are copies, duplex and mono; null leaves that setting untouched. The whole
        /// output is read before the using block disposes the stream.
        /// </summary>
        static string Modify(int? copies, int? duplex, bool? mono, string job)
        {
            var output = new MemoryStream();
            using (var s = new JobModifierStream(copies, duplex, mono, new MemoryStream(B(job))))
                s.CopyTo(output);
            return Encoding.Latin1.GetString(output.ToArray());
        }

        [Fact]
        public void AnalysePcl5Job()
        {
            var all = JobModificationCapabilities.Copies | JobModificationCapabilities.Duplex | JobModificationCapabilities.MonoSupport;
            Assert.Equal(all, Analyse(Pcl5Job));
        }

        [Fact]
        public void AnalysePclXlJob()
        {
            var all = JobModificationCapabilities.Copies | JobModificationCapabilities.Duplex | JobModificationCapabilities.MonoSupport;
            Assert.Equal(all, Analyse(XlHead + XlPage + XlPage + XlTail));
        }

        [Theory]
        // Two PJL QTY blocks: copies cannot be forced; no sides command: no duplex.
        [InlineData(Uel + "@PJL SET QTY=2\r\n@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "Ea\f" + Uel + "@PJL SET QTY=3\r\n@PJL ENTER LANGUAGE=PCL\r\n", JobModificationCapabilities.MonoSupport)]
        // Two PLANESINUSE blocks: no mono.
        [InlineData(Uel + "@PJL SET QTY=2\r\n@PJL SET PLANESINUSE=1\r\n@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "Ea\f" + Uel + "@PJL SET PLANESINUSE=3\r\n@PJL ENTER LANGUAGE=PCL\r\n", JobModificationCapabilities.Copies)]
        // Several PCL copies commands asking for more than one copy.
        [InlineData("\x1B" + "E\x1B&l2Xa\x1B&l2Xb\f", JobModificationCapabilities.MonoSupport)]
        // A second PJL JOB (several documents), an unsupported language, large raw data first: None.
        [InlineData(Uel + "@PJL JOB\r\n@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "Ea\f" + Uel + "@PJL JOB\r\n", JobModificationCapabilities.None)]
        [InlineData(Uel + "@PJL ENTER LANGUAGE=POSTSCRIPT\r\n%!PS\n", JobModificationCapabilities.None)]
        // A single XL page cannot be duplexed; pages of different size neither.
        [InlineData(XlHead + XlPage + XlTail, JobModificationCapabilities.Copies | JobModificationCapabilities.MonoSupport)]
        [InlineData(XlHead + XlPage + "\xC0\x00\xF8\x28\xC0\x00\xF8\x25\x43\x44" + XlTail, JobModificationCapabilities.Copies | JobModificationCapabilities.MonoSupport)]
        // XL pages asking for different PageCopies.
        [InlineData(XlHead + XlPage + "\xC0\x00\xF8\x28\xC0\x02\xF8\x25\x43\xC1\x02\x00\xF8\x31\x44" + XlTail, JobModificationCapabilities.Duplex | JobModificationCapabilities.MonoSupport)]
        public void AnalyseRules(string job, JobModificationCapabilities expected)
        {
            Assert.Equal(expected, Analyse(job));
        }

        [Fact]
        public void AnalyseRejectsLargeRawDataAndUnreadableStream()
        {
            // 2000 bytes of plain data before the first PCL reset make the analyser report None.
            Assert.Equal(JobModificationCapabilities.None, Analyse(new string('x', 2000) + "\x1B" + "E"));
            // A null stream is rejected with ArgumentException instead of being analysed.
            Assert.Throws<ArgumentException>(() => JobAnalyser.Analyse(null));
        }

        [Fact]
        public void ModifyPjl()
        {
            var job = Uel + "@PJL SET QTY=5\r\n@PJL SET DUPLEX=OFF\r\n@PJL SET PLANESINUSE=3\r\n@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "Ea\f" + Uel;
            // The old QTY and DUPLEX lines are dropped. DUPLEX=ON comes first, the grayscale lines
            // turn PLANESINUSE=3 into 1, QTY=2 goes just before ENTER LANGUAGE, and the PCL body
            // passes through unchanged.
            var expected = Uel + "@PJL SET DUPLEX=ON\r\n@PJL SET RENDERMODE=GRAYSCALE\r\n@PJL SET PLANESINUSE=1\r\n@PJL SET GRAYSCALE=COMPOSITE\r\n"
                + "@PJL SET QTY=2\r\n@PJL ENTER LANGUAGE=PCL\r\n\x1B" + "Ea\f" + Uel;
            Assert.Equal(expected, Modify(2, 1, true, job));
        }

        [Fact]
        public void ModifyPcl()
        {
            // PCL without PJL gets a PJL block in front; per-page copies become 1, sides the duplex digit.
            var job = "\x1B" + "E\x1B&l3X\x1B&l0Sa\f";
            // Tracing Modify(4, 2, true): copies gives QTY=4, &l3X becomes &l1X, and &l0S becomes
            // &l2S. Mono adds the three grayscale lines, and empty @PJL lines open and close the
            // inserted block.
            var expected = Uel + "@PJL \r\n@PJL SET RENDERMODE=GRAYSCALE\r\n@PJL SET PLANESINUSE=1\r\n@PJL SET GRAYSCALE=COMPOSITE\r\n@PJL SET QTY=4\r\n@PJL \r\n"
                + "\x1B" + "E\x1B&l1X\x1B&l2Sa\f";
            Assert.Equal(expected, Modify(4, 2, true, job));
        }

        [Fact]
        public void ModifyPclXl()
        {
            // BeginPage: SimplexPageMode goes, DuplexPageMode (vertical) comes; EndPage: PageCopies 3 -> 1.
            var job = XlHead + "\xC0\x00\xF8\x28\xC0\x00\xF8\x34\x43\xC1\x03\x00\xF8\x31\x44" + XlTail;
            // The head's own UEL and ENTER LANGUAGE line are replaced by a rebuilt header carrying
            // QTY=2; taking the Substring from ')' keeps only the stream header and session bytes.
            // Mono null leaves colour alone.
            var expected = Uel + "@PJL SET QTY=2\r\n@PJL ENTER LANGUAGE=PCLXL\r\n" + XlHead.Substring(XlHead.IndexOf(')'))
                + "\xC0\x00\xF8\x28\xC0\x01\xF8\x35\x43\xC1\x01\x00\xF8\x31\x44" + XlTail;
            Assert.Equal(expected, Modify(2, 1, null, job));
        }

        [Fact]
        public void ModifyPassesUnsupportedJobThroughAndChecksArguments()
        {
            var job = Uel + "@PJL ENTER LANGUAGE=POSTSCRIPT\r\n%!PS\nshowpage\n";
            // An unsupported language passes through byte for byte, even when all three changes
            // are requested.
            Assert.Equal(job, Modify(2, 1, true, job));
            // Duplex 3 and zero copies are rejected when the stream is constructed, before any
            // data is read.
            Assert.Throws<ArgumentException>(() => new JobModifierStream(1, 3, null, new MemoryStream()));
            Assert.Throws<ArgumentException>(() => new JobModifierStream(0, null, null, new MemoryStream()));
        }
    }
}
