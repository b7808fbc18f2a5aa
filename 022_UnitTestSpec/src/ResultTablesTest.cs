using BraraTix;
using NUnit.Framework;

namespace UnitTestSpec
{
    class ResultTablesTest
    {
        static string Row(params string[] cells) => string.Concat(System.Array.ConvertAll(cells, c => c.PadRight(7))) + "\r\n";

        static readonly string Report =
            Row("Stage", "Test", "FEV1", "PEF", "FVC") +
            Row("-----", "-----", "-----", "-----", "-----") +
            Row("Base", "-", "2.10", "5.0", "3.00") +
            Row("Base", "+", "2.50", "6.1", "3.40") +
            Row("Post1", "+", "2.90", "6.9", "3.60") +
            "Index  Base        Post1     \r\n" +
            "-----  ----------  ----------\r\n" +
            "PEF     412 l/min   455 l/min\r\n";

        [Test]
        public void ParsesTablesAndRetrievesSpiroParameters()
        {
            var tables = new ResultTables(Report);
            Assert.AreEqual(2, tables.Value.Count);
            Assert.AreEqual(3, tables.Value[0].Rows.Count);
            Assert.AreEqual("Test", tables.Value[0].Columns[1].ColumnName);
            CollectionAssert.AreEqual(new[] { "2.50", "3.40", "2.90", "3.60", "412", "455" }, tables.RetrieveSpiroParameters());
        }

        [Test]
        public void FindTablesByColumnNames_NeedsExactlyThoseColumns()
        {
            var tables = new ResultTables(Report);
            Assert.AreSame(tables.Value[0], tables.FindTableByColumnNames("FEV1", "Stage"));
            Assert.AreEqual(0, tables.FindTablesByColumnNames("FEV1", "Stage").Count);
            Assert.AreEqual(1, tables.FindTablesByColumnNames("Post1", "Index", "Base").Count);
        }

        [Test]
        public void BlueCherryColumnsAreTwelveWideAndRepeatedNamesGetASuffix()
        {
            var tables = new ResultTables(
                "Index       Base        Base        \r\n" +
                "------------------------------------\r\n" +
                "PEF         300 l/min   310 l/min   \r\n", true);
            var table = tables.Value[0];
            Assert.AreEqual("Base-1", table.Columns[2].ColumnName);
            Assert.AreEqual("310 l/min", table.Rows[0][2]);
        }

        [Test]
        public void ABlankLineBetweenTablesIsSkipped()
        {
            var tables = new ResultTables("A   B \r\n--  --\r\n1   2 \r\n\r\nC   D \r\n--  --\r\n3   4 \r\n");
            Assert.AreEqual(2, tables.Value.Count);
            Assert.AreEqual("3", tables.FindTableByColumnNames("C").Rows[0]["C"]);
        }

        [Test]
        public void ARowShorterThanItsHeaderGetsEmptyCells()
        {
            var tables = new ResultTables(
                "Index  Base        Post1     \r\n" +
                "-----  ----------  ----------\r\n" +
                "PEF     412 l/min\r\n");
            Assert.AreEqual("412 l/min", tables.Value[0].Rows[0]["Base"]);
            Assert.AreEqual("", tables.Value[0].Rows[0]["Post1"]);
        }
    }
}
