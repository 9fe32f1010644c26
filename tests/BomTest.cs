/*
 * Exports bill-of-material reports of part 1001 through PrintReport and compares the text lines of
 * the written PDF. The first line is the template's heading, and each later line is a data row
 * with its columns joined by two spaces. The __BOM__, __STRBOM__ or __SUMBOM__ word ahead of the
 * export command decides which rows fill the report. A null from Export means the run wrote no
 * out.pdf.
 */
using Xunit;

namespace Reporting.Tests
{
    public class BomTest : HostTest
    {
        [Fact]
        public void BomListsDirectChildrenInConfiguredOrder()
        {
            // Position 30 comes before 10 and 20 here, so the rows are expected in the configured
            // order rather than sorted by position.
            Assert.Equal(new[] { "Bill of material Gearbox", "30  Bearing  4", "10  Housing  1", "20  Shaft assembly  2" },
                Export("AIM.PART", "1001", "PrintReport", "__BOM__ export templates/BOM.rdlc silent keep=out.pdf"));
        }

        [Fact]
        public void StrBomListsLevelsInPositionOrderUpToMaxLevel()
        {
            // The level-2 rows for Bearing and Screw follow their parent, Shaft assembly at
            // position 20, and come before the level-1 row at position 30.
            Assert.Equal(new[] { "Multilevel bill of material Gearbox", "1  10  Housing  1", "1  20  Shaft assembly  2",
                "2  10  Bearing  3", "2  20  Screw  6", "1  30  Bearing  4" },
                Export("AIM.PART", "1001", "PrintReport", "__STRBOM__ export templates/STRBOM.rdlc silent keep=out.pdf"));
            // A 1 after __STRBOM__ caps the depth at level 1, so the two level-2 rows drop out.
            Assert.Equal(new[] { "Multilevel bill of material Gearbox", "1  10  Housing  1", "1  20  Shaft assembly  2", "1  30  Bearing  4" },
                Export("AIM.PART", "1001", "PrintReport", "__STRBOM__ 1 export templates/STRBOM.rdlc silent keep=out.pdf"));
        }

        [Fact]
        public void SumBomSumsQuantitiesOfLeaves()
        {
            // Leaf quantities are multiplied down the tree and summed. Bearing is 4 direct plus 2
            // shafts × 3 = 10, and Screw is 2 × 6 = 12. Shaft assembly is not a leaf, so it is
            // left out.
            Assert.Equal(new[] { "Summary bill of material Gearbox", "1005  Screw  12", "1004  Bearing  10", "1002  Housing  1" },
                Export("AIM.PART", "1001", "PrintReport", "__SUMBOM__ export templates/SUMBOM.rdlc silent keep=out.pdf"));
        }

        [Fact]
        public void RootIsViewParentInChildPartViewAndNeedsKey()
        {
            // In the child-part view, the parent 1003 becomes the root, so only its own leaves are
            // listed, with Screw 6 and Bearing 3.
            Assert.Equal(new[] { "Summary bill of material Shaft assembly", "1005  Screw  6", "1004  Bearing  3" },
                Export("AIM.PART", "1004", "--view=FOLDER_XREF_CHILD_PART", "--parent=1003", "PrintReport", "__SUMBOM__ export templates/SUMBOM.rdlc silent keep=out.pdf"));
            // The run writes no PDF in two cases: when the child view gets no --parent key, and
            // when the part key is unknown.
            Assert.Null(Export("AIM.PART", "1004", "--view=FOLDER_XREF_CHILD_PART", "PrintReport", "__SUMBOM__ export templates/SUMBOM.rdlc silent keep=out.pdf"));
            Assert.Null(Export("AIM.PART", "9999", "PrintReport", "__BOM__ export templates/BOM.rdlc silent keep=out.pdf"));
        }
    }
}
