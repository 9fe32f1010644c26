using Xunit;

namespace Reporting.Tests
{
    public class PrintReportTest : HostTest
    {
        [Fact]
        public void ExportWritesMarkedRecords()
        {
            Assert.Equal(new[] { "Part list", "1001  Gearbox", "1002  Housing" },
                Export("AIM.PART", "1001", "--mark=1001,1002", "PrintReport", "export templates/List.rdlc silent mark keep=out.pdf"));
        }
    }
}
