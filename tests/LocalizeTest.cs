/*
 * Runs LocalizeReportTemplate, whose argument names a source template and then a name for the
 * localized copy, and checks both the copy and the refusals.
 */
using System.IO;
using CMPNetModule;
using Xunit;

namespace Reporting.Tests
{
    public class LocalizeTest : HostTest
    {
        [Fact]
        public void WritesLocalizedCopyBesideSource()
        {
            // A stale file with the target name is expected to be replaced by the copy, which is
            // written beside the source.
            File.WriteAllText("templates/Localized.rdlc", "old");
            Run("AIM.PART", "1001", "LocalizeReportTemplate", "templates/BOM.rdlc Localized");
            string text = File.ReadAllText("templates/Localized.rdlc");
            Assert.Contains("<Value>Bill of material #Fixed_NAME</Value>", text);
            Assert.Contains("<Value>=Fields!NAME.Value</Value>", text);
        }

        [Fact]
        public void RefusesMissingArgumentOrSource()
        {
            // Leaving out the name gives code 1. A source that does not exist gives code 3 with
            // text #TxMsg1413.
            Assert.Equal(1, Fails("AIM.PART", "1001", "LocalizeReportTemplate", "templates/BOM.rdlc").Code);
            CMPException exception = Fails("AIM.PART", "1001", "LocalizeReportTemplate", "templates/None.rdlc Copy");
            Assert.Equal(3, exception.Code);
            Assert.Equal("#TxMsg1413", exception.DisplayText);
        }
    }
}
