/*
 * Calls the host's m_ menu methods on an object type and key and checks what they show, ask for or
 * refuse. Shown gives the texts of the windows the run opens, and Fails gives the CMPException the
 * run ends in. Where a method asks questions, console input and output are swapped for strings so
 * the answers can be fed in and the messages read back. Data and template changes go through
 * AddRow on the test's own copy of the sample data.
 */
using System;
using System.IO;
using Xunit;

namespace Reporting.Tests
{
    public class MenuTest : HostTest
    {
        [Fact]
        public void PreviewMethodsShowConfiguredReport()
        {
            // --mark picks the records that the list preview shows.
            Assert.Contains("1002  Housing", Shown("AIM.PART", "1001", "--mark=1001,1002", "m_PrintPreviewListSelected")[0]);
            Assert.Contains("1004  Bearing  10", Shown("AIM.PART", "1001", "m_PrintPreviewSumStlListSelected")[0]);
        }

        [Fact]
        public void EditMethodsOpenTemplateInEditor()
        {
            // The run is expected to end in a CMPException with code 4.
            Assert.Equal(4, Fails("AIM.PART", "1001", "--mark=1001", "m_EditStlListReport").Code);
        }

        [Fact]
        public void CopyAsksUntilNameIsValidThenConfiguresCopy()
        {
            string copy = Path.Combine(m_folder, "Copy.rdlc");
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Four answers that the method must refuse come first, and then the path of the copy.
            // Each refusal message only has to appear somewhere in the output.
            Console.SetIn(new StringReader("\nrelative.rdlc\n" + m_folder + "/Copy.txt\n" + m_folder + "/.rdlc\n" + copy + "\n"));
            Run("AIM.PART", "1001", "m_CopyListReport");
            foreach (string message in new[] { "exists already", "must end in .rdlc", "must be absolute", "name is missing" })
            {
                Assert.Contains(message, output.ToString());
            }
            // The copy is expected to match the List template's text, and the data file gains a
            // record named Copy with the copy's path.
            Assert.Equal(File.ReadAllText("templates/List.rdlc"), File.ReadAllText(copy));
            string data = File.ReadAllText("Sample.xml");
            Assert.Contains("<NAME>Copy</NAME>", data);
            Assert.Contains("<PATH>" + copy + "</PATH>", data);
        }

        [Fact]
        public void SeveralReportsAreChosenFromListNoneRefused()
        {
            // Answer 2 picks the second of the offered reports. With no answer at all, no window
            // opens and nothing is thrown.
            Console.SetIn(new StringReader("2\n"));
            Assert.Contains("Part list", Shown("AIM.PART", "1001", "--mark=1001", "m_PrintPreviewLabelSelected")[0]);
            Console.SetIn(new StringReader(""));
            Assert.Empty(Shown("AIM.PART", "1001", "--mark=1001", "m_PrintPreviewLabelSelected"));
            // A document whose type has no datasheet report is refused with code 7.
            Assert.Equal(7, Fails("AIM.DOC.ENG", "2001", "--mark=2001", "m_PrintPreviewDatasheetSelected").Code);
        }

        [Fact]
        public void DocumentTypeAndReportPathChooseReports()
        {
            // The document type AIM.DOC.ENG.DRAWING alone is enough to find a list report for
            // document 2001.
            Assert.Contains("2001  Gearbox drawing", Shown("AIM.DOC.ENG.DRAWING", "2001", "--mark=2001", "m_PrintPreviewListSelected")[0]);
            // Setting DBI:ReportPath to Special, together with a Report row for AIM.PART under
            // Special, makes the list preview use SUMBOM.rdlc instead.
            AddRow("Setting", "DBI:ReportPath", "Special");
            AddRow("Report", "AIM.PART", "Special", "Special", "templates/SUMBOM.rdlc");
            Assert.Contains("Summary bill of material", Shown("AIM.PART", "1001", "--mark=1001", "m_PrintPreviewListSelected")[0]);
        }
    }
}
