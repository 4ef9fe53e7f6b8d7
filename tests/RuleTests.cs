/*
 * Pins the behaviour of WebUtils helpers through xUnit facts: Vietnamese reading of amounts,
 * service date conversion and parsing, invoice number padding, first-tag extraction from XML, and
 * invoice key encoding. Each fact calls the static helpers directly and shares no state.
 */
using System.Linq;
using BRITENIX.Utilities.VNPT;
using Xunit;

namespace EInvoice.Tests
{
    // The rules that the jobs rest on
    public class RuleTests
    {
        [Fact]
        public void NumberToWordReadingRules()
        {
            Assert.Equal("Không đồng", WebUtils.numberToWord("0"));
            Assert.Equal("Mười lăm đồng", WebUtils.numberToWord("15"));
            Assert.Equal("Hai mươi mốt đồng", WebUtils.numberToWord("21"));
            Assert.Equal("Một trăm linh năm đồng", WebUtils.numberToWord("105"));
            // A zero hundreds digit inside a larger number is still read as "không trăm", and a
            // zero tens digit before a units digit is read as "linh".
            Assert.Equal("Một triệu không trăm linh năm nghìn đồng", WebUtils.numberToWord("1005000"));
            Assert.Equal("Hai tỷ ba trăm mười triệu không trăm bốn mươi lăm đồng", WebUtils.numberToWord("2310000045"));
            // A fractional amount is rounded first, so 9999.6 is read as ten thousand.
            Assert.Equal("Mười nghìn đồng", WebUtils.numberToWord("9999.6"));
        }

        [Fact]
        public void DateRoundTrip()
        {
            string serviceDate = "14/12/2026 08:30:05", dateOnly = "14/12/2026", empty = "";
            string ayDate = WebUtils.VNPTDate2AyDate(ref serviceDate), ayDay = WebUtils.VNPTDate2AyDate(ref dateOnly), ayEmpty = WebUtils.VNPTDate2AyDate(ref empty);
            long seconds = WebUtils.DateParse(ref ayDate);

            Assert.Equal(1797237005, seconds);
            // The date-only string parses to midnight of the same day, which is the full timestamp
            // with its seconds into the day (seconds % 86400) taken off.
            Assert.Equal(seconds - seconds % 86400, WebUtils.DateParse(ref ayDay));
            Assert.Equal("14/12/2026", WebUtils.DateTimeStrVN(seconds.ToString()));
            // An empty service date converts and parses to 0 rather than failing.
            Assert.Equal(0, WebUtils.DateParse(ref ayEmpty));
        }

        [Fact]
        public void InvoiceNumberPadding()
        {
            Assert.Equal("0000012", WebUtils.EInvNumber("12", 7));
            // A width of 0 leaves the number unpadded.
            Assert.Equal("12", WebUtils.EInvNumber("12", 0));
        }

        [Fact]
        public void ExtractTokenFindsFirstTagOnly()
        {
            string xml = "<Data><Item><invNum>7</invNum><CancelDate></CancelDate></Item><Item><invNum>8</invNum></Item></Data>", invNum = "invNum", cancel = "CancelDate", serial = "serial";
            Assert.Equal("7", WebUtils.ExtractToken(ref xml, ref invNum));
            // An empty element yields "", the same result as the absent tag on the next line.
            Assert.Equal("", WebUtils.ExtractToken(ref xml, ref cancel));
            Assert.Equal("", WebUtils.ExtractToken(ref xml, ref serial));
        }

        [Fact]
        public void InvoiceKeyIsStableAndDistinct()
        {
            string key = WebUtils.EINVEncode(12, 1797237005, "1");
            Assert.True(key.All(char.IsLetterOrDigit));
            Assert.Equal(key, WebUtils.EINVEncode(12, 1797237005, "1"));
            // Moving a digit between the first two arguments, or changing the third, still gives a
            // different key.
            Assert.Equal(3, new[] { key, WebUtils.EINVEncode(121, 797237005, "1"), WebUtils.EINVEncode(12, 1797237005, "2") }.Distinct().Count());
        }
    }
}
