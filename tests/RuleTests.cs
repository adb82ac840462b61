using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace RalveLor.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: the choice of language, and how a frame is decoded.
    /// </summary>
    public class RuleTests
    {
        static string[] Report(string bytesHex)
        {
            ClassResults results = new ClassResults();
            results.Crack(bytesHex);
            results.DumpCsv();
            string[] lines = File.ReadAllLines(results.GetReportFilename());
            File.Delete(results.GetReportFilename());
            return lines;
        }

        [Fact]
        public void Language_IsEnglishUnderAnEnglishCulture()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                using (frmMain form = new frmMain())
                {
                    Assert.Equal("Port:", form.Controls["labelPort"].Text);
                    // an empty text has no row: it gets the placeholder
                    Assert.Equal("xxx", form.language.tr(""));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            }
        }

        [Fact]
        public void Crack_ReadsAFrameWithoutTransferParameters()
        {
            Assert.Equal(new[] { "Trigger;-1", "Nr;Wert", "1;100", "2;-2" },
                Report("ffd5d5d5" + "020102" + "1e" + "ffff" + "0004" + "0064fffe" + "ffaaaaaa"));
        }

        [Fact]
        public void Crack_SkipsBytesBeforeTheStartMarker()
        {
            Assert.Equal(new[] { "Trigger;7", "Nr;Wert", "1;3000" },
                Report("00ffd512" + "ffd5d5d5" + "0101" + "0a0100" + "1e" + "0007" + "0002" + "0bb8" + "ffaaaaaa"));
            // only the tail of a frame: no start marker at all
            Assert.Equal(new[] { "Trigger;0", "Nr;Wert" }, Report("00010002" + "ffaaaaaa"));
        }
    }
}
