/*
 * Runs PrintReport with a command string: a mode (preview, print, report, export or layout), a
 * template, then flags such as silent, mark, keep= and fixed=. Each test checks the Tj text lines
 * of out.pdf, the windows the run opens, or the code and display text of the CMPException it ends
 * in. One test waits for a silently printed file to appear in the user's PDF folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CMPNetModule;
using Xunit;

namespace Reporting.Tests
{
    public class PrintReportTest : HostTest
    {
        [Fact]
        public void ExportWritesMarkedRecords()
        {
            // With mark, each marked record becomes a row under the heading.
            Assert.Equal(new[] { "Part list", "1001  Gearbox", "1002  Housing" },
                Export("AIM.PART", "1001", "--mark=1001,1002", "PrintReport", "export templates/List.rdlc silent mark keep=out.pdf"));
            // Without silent, export opens exactly one window and still writes out.pdf.
            Assert.Single(Shown("AIM.PART", "1001", "PrintReport", "export templates/List.rdlc keep=out.pdf"));
            Assert.True(File.Exists("out.pdf"));
        }

        [Fact]
        public void PreviewShowsCurrentOrMarkedRecords()
        {
            // Without mark, only the current record 1002 is previewed even though 1001 and 1003
            // are marked. With mark, only the marked records are shown and the current one is left
            // out.
            string current = Shown("AIM.PART", "1002", "--mark=1001,1003", "PrintReport", "preview templates/List.rdlc").Single();
            Assert.StartsWith("Report preview|", current);
            Assert.Contains("1002  Housing", current);
            Assert.DoesNotContain("1001", current);
            string marked = Shown("AIM.PART", "1002", "--mark=1001,1003", "PrintReport", "preview templates/List.rdlc mark").Single();
            Assert.Contains("1001  Gearbox", marked);
            Assert.Contains("1003  Shaft assembly", marked);
            Assert.DoesNotContain("1002", marked);
        }

        [Fact]
        public void SingleMarkOtherThanCurrentRendersCurrent()
        {
            // A single mark on a record other than the current one is ignored, so 1002 is rendered
            // rather than 1003.
            Assert.Equal(new[] { "Part list", "1002  Housing" },
                Export("AIM.PART", "1002", "--mark=1003", "PrintReport", "export templates/List.rdlc silent mark keep=out.pdf"));
        }

        [Fact]
        public void ReportOpensPrintDialogOrPrintsSilently()
        {
            // Without silent, report opens two windows, and the second holds the report's rows.
            var windows = Shown("AIM.PART", "1001", "PrintReport", "report templates/List.rdlc");
            Assert.Equal(2, windows.Count);
            Assert.Contains("1001  Gearbox", windows[1]);

            // A silent print is detected by polling up to 60 times at 500 ms intervals, about 30
            // seconds in all. The test looks for a file in the user's PDF folder written since one
            // second before the run and containing /Image.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            DateTime start = DateTime.Now.AddSeconds(-1);
            Run("AIM.PART", "1001", "PrintReport", "report templates/List.rdlc silent");
            bool printed = false;
            for (int i = 0; i < 60 && !printed; i++)
            {
                Thread.Sleep(500);
                printed = Directory.Exists(folder) && new DirectoryInfo(folder).GetFiles().Any(file =>
                    file.LastWriteTime >= start && File.ReadAllText(file.FullName).Contains("/Image"));
            }
            Assert.True(printed);
        }

        [Fact]
        public void FixedBufferFillsFixedVariables()
        {
            // fixed=__GUIViewParent__ fills the fixed variables from the view parent 1001, so the
            // heading names Gearbox while the current part is 1002.
            Assert.Equal("Bill of material Gearbox",
                Export("AIM.PART", "1002", "--parent=1001", "PrintReport", "export templates/BOM.rdlc silent keep=out.pdf fixed=__GUIViewParent__")[0]);
        }

        [Fact]
        public void ParametersSubstituteColumnsAndSetVariables()
        {
            Assert.Equal(new[] { "Part labels", "Housing  Housing rev. B" },
                Export("AIM.PART", "1002", "PrintReport", "export templates/Label.rdlc silent keep=out.pdf"));
        }

        [Fact]
        public void FieldsConvertToColumnTypes()
        {
            // Index 1 is the first data row. Its values are written in the invariant culture, so
            // the date comes out month first and includes a time.
            Assert.Equal("1001  Gearbox  5  1250.5  12.75  A  12/01/2026 00:00:00",
                Export("AIM.PART", "1001", "PrintReport", "export templates/DataSheet.rdlc silent keep=out.pdf")[1]);
        }

        [Fact]
        public void TrustedAssembliesReachRendererUpToFirstEmpty()
        {
            // Entry 3 names an assembly that cannot load, yet it is ignored while entry 2 is
            // missing. Once entry 2 names that assembly as well, the run fails with code 5.
            AddRow("Setting", "report:TrustedReportAssembly3", "NoSuchAssembly");
            Assert.NotNull(Export("AIM.PART", "1001", "PrintReport", "export templates/List.rdlc silent keep=out.pdf"));
            AddRow("Setting", "report:TrustedReportAssembly2", "NoSuchAssembly");
            Assert.Equal(5, Fails("AIM.PART", "1001", "PrintReport", "export templates/List.rdlc silent keep=out.pdf").Code);
        }

        /// <summary>
        /// Each case lists the expected code, the expected display text or null, and then the run's
        /// arguments.
        /// </summary>
        [Theory]
        [InlineData(1, null, "AIM.PART", "1001", "PrintReport", "preview")]
        [InlineData(1, null, "AIM.PART", "1001", "PrintReport", "print templates/List.rdlc")]
        [InlineData(1, "#TxMsg1415", "AIM.PART", "1001", "PrintReport", "preview templates/None.rdlc")]
        [InlineData(1, "#TxMsg1408", "AIM.PART", "1001", "PrintReport", "preview Sample.xml")]
        [InlineData(1, null, "AIM.PART", "1001", "PrintReport", "export templates/List.rdlc silent")]
        [InlineData(8, null, "AIM.PART", "1001", "--silent", "PrintReport", "preview templates/List.rdlc")]
        [InlineData(4, "#TxMsg1414", "AIM.PART", "1001", "PrintReport", "layout templates/List.rdlc")]
        public void RefusesWithCode(int code, string displayText, params string[] args)
        {
            CMPException exception = Fails(args);
            Assert.Equal(code, exception.Code);
            Assert.Equal(displayText, exception.DisplayText);
        }
    }
}
