/*
 * Checks that PaintCsv.Parse splits rows at both CRLF and LF line ends, keeps commas inside quoted
 * cells and reads a doubled quote as one quote.
 */
using Xunit;

namespace JalnoNor.Tests
{
    public class PaintCsvTests
    {
        [Fact]
        public void QuotedCellsKeepCommasAndDoubledQuotes()
        {
            var rows = PaintCsv.Parse("name,hex\r\n\"Red, deep\",\"#\"\"A\"\"\"\nBlue,#00F");
            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "Red, deep", "#\"A\"" }, rows[1]);
            Assert.Equal(new[] { "Blue", "#00F" }, rows[2]);
        }
    }
}
