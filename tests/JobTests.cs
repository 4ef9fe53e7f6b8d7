/*
 * Drives each job through the library's public calls and checks the result string, the rows
 * written and the invoices the local service holds. All tests share one database and one service,
 * so each uses its own document ids and batch numbers. A key is predicted with WebUtils.EINVEncode
 * and then looked up in Service.Issued. xUnit makes a new JobTests for each test, so sb and log
 * start empty every time.
 */
using System;
using System.Linq;
using System.Text;
using BRITENIX.Tools.VNPT;
using BRITENIX.Utilities.VNPT;
using Xunit;

namespace EInvoice.Tests
{
    // Each job through the library's public calls, against PostgreSQL and the e-invoice stand-in
    [Collection("db")]
    public class JobTests
    {
        readonly Fixture f;
        readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Passed by ref to the static create and cancel calls.
        /// </summary>
        string log = "";

        public JobTests(Fixture f)
        {
            this.f = f;
        }

        string CreateShop(long batch, int pos)
        {
            // The shift argument pos*10 matches the WShift row the fixture made for that shop.
            return EInvoiceService.createInvVNPT(Fixture.Query(batch), "1", "TrTab", batch.ToString(), "1", pos.ToString(), "1", (pos * 10).ToString(), f.Conn, ref log);
        }

        string CreateERP(long batch, int pos)
        {
            return EInvoiceServiceForERP.createInvVNPT(Fixture.Query(batch), "1", "TrTab", batch.ToString(), "1", pos.ToString(), "1", (pos * 10).ToString(), f.Conn, ref log);
        }

        /// <summary>
        /// Company "1" is the one the fixture seeds, so document 101 on day d gives 1I101D followed
        /// by d.
        /// </summary>
        string Key(long id, long date)
        {
            return WebUtils.EINVEncode(id, date, "1");
        }

        [Fact]
        public void CreateShopInvoice()
        {
            f.Doc(101, 1001, 1, f.Today);
            string key = Key(101, f.Today);

            string res = CreateShop(1001, 1);

            var inv = f.Service.Issued[key];
            // The fields are OKH, the pattern, the serial, the number the service gave, 999, an
            // empty field, the key, then 1 and 1. The 999 also lands in EINVLog.ercode.
            Assert.Equal("OKH|" + Fixture.Pattern + "|AA/20E|" + inv.Number + "|999||" + key + "|1|1", res);
            // After success, U4 is 0, i11 and i12 hold the serial and the number as text, and i5
            // holds the start of the document's day.
            Assert.Equal(new object[] { 0, "AA/20E", inv.Number.ToString(), f.Today - f.Today % 86400 },
                new[] { "U4", "i11", "i12", "i5" }.Select(c => f.Scalar("Select " + c + " From TrTab Where I = 101")));
            Assert.Equal(999, f.Scalar("Select ercode From EINVLog Where B = 1001"));
            Assert.Equal(2, inv.Data.Element("Products").Elements("Product").Count());
            // The name with <, > and & survives being escaped into xmlInvData and parsed back.
            Assert.Equal("Công ty Xăng dầu <Miền Nam> & Dịch vụ", inv.Data.Element("SellerName").Value);
            // Both goods lines are at 10%: 200000 + 90000 = 290000 and 20000 + 9000 = 29000. So
            // Amount is 319000, read out by numberToWord, and the whole sum lands in the 10%
            // fields.
            Assert.Equal(new[] { "290000", "29000", "319000", "Ba trăm mười chín nghìn đồng", "290000", "29000" },
                new[] { "Total", "VATAmount", "Amount", "AmountInWords", "Amount10", "VATAmount10" }.Select(e => inv.Data.Element(e).Value));
        }

        [Fact]
        public void CreateERPInvoice()
        {
            f.Doc(201, 2001, 2, f.Today);
            string key = Key(201, f.Today);

            string res = CreateERP(2001, 2);

            int number = f.Service.Issued[key].Number;
            // The ERP path reports its result as HTML table cells and stores the number, pattern
            // and key in i12, i17 and i19.
            Assert.Equal("<td><font color='green'><b>Success</b></font></td><td>" + Fixture.Pattern + "</td><td>AA/20E</td><td>" + number + "</td><td>" + key + "</td>", res);
            Assert.Equal(new object[] { 0, number.ToString(), Fixture.Pattern, key },
                new[] { "U4", "i12", "i17", "i19" }.Select(c => f.Scalar("Select " + c + " From TrTab Where I = 201")));
        }

        [Fact]
        public void CheckInvoice()
        {
            f.Doc(301, 3001, 3, f.Today);
            CreateShop(3001, 3);
            var inv = f.Service.Issued[Key(301, f.Today)];
            EInvoiceService service = new EInvoiceService("1", "3", "1", "30", f.Conn, sb);
            long trID = 0;
            string invKey = "";

            // trID and invKey come back by reference, holding the document id and its key.
            string res = service.checkEinv("3001", "TrTab", ref trID, ref invKey, sb);

            // Published is turned into seconds since 1970 without time zone conversion, the same
            // form the result carries.
            long published = (long)(inv.Published - new DateTime(1970, 1, 1)).TotalSeconds;
            // Status 1 is what the service sets on publishing; the empty field after the seconds
            // holds no cancel date yet.
            Assert.Equal("1|AA/20E|" + inv.Number + "|" + published + "||Hóa đơn đang hiện hành.", res);
            Assert.Equal((301L, inv.Key), (trID, invKey));
            // A batch with no document gives status 10 and empty fields.
            Assert.StartsWith("10|||||", service.checkEinv("3999", "TrTab", ref trID, ref invKey, sb));
        }

        [Fact]
        public void CancelShopInvoice()
        {
            f.Doc(401, 4001, 4, f.Today);
            CreateShop(4001, 4);
            EInvoiceService service = new EInvoiceService("1", "4", "1", "40", f.Conn, sb);

            // Cancelling sets status 5 in the service and sets i6 to the start of today.
            Assert.Equal("OK|1|Hủy hóa đơn điện tử thành công.|1|1", service.cancelEinv("4001", "TrTab", "Khách trả hàng", sb));
            Assert.Equal(5, f.Service.Issued[Key(401, f.Today)].Status);
            Assert.Equal(f.Today - f.Today % 86400, f.Scalar("Select i6 From TrTab Where I = 401"));
            // A second cancel still returns OK, with status 5 and a message that the invoice is
            // already cancelled, instead of an error.
            Assert.Equal("OK|5|Hóa đơn điện tử đã hủy.|1|1", service.cancelEinv("4001", "TrTab", "Khách trả hàng", sb));
        }

        [Fact]
        public void CancelERPInvoice()
        {
            f.Doc(501, 5001, 5, f.Today);
            CreateShop(5001, 5);

            string res = EInvoiceServiceForERP.cancelInvVNPT("Khách trả hàng", "TrTab", "5001", "1", "5", "1", "50", f.Conn, ref log);

            Assert.Equal("<br><font color='green'><b>Hủy hóa đơn điện tử thành công.<b></font>", res);
            Assert.Equal(5, f.Service.Issued[Key(501, f.Today)].Status);
        }

        [Fact]
        public void CustomerByTaxCode()
        {
            // Both documents share one tax code. 601 is a day older and has the lower id, so the
            // expected values are those of 602.
            f.Doc(601, 6001, 6, f.Today - 86400, "0319999999", "Tên cũ", "cu@example.com");
            f.Doc(602, 6002, 6, f.Today, "0319999999", "Công ty Mới", "moi@example.com");

            string expected = "Công ty Mới|5 Hai Bà Trưng|moi@example.com";
            Assert.Equal(expected, EInvoiceService.getMST("0319999999", "TrTab", f.Conn));
            Assert.Equal(expected, EInvoiceServiceForERP.getMST("0319999999", "TrTab", f.Conn));
            // An unknown tax code gives an empty string from both classes.
            Assert.Equal("", EInvoiceService.getMST("0300000000", "TrTab", f.Conn));
            Assert.Equal("", EInvoiceServiceForERP.getMST("0300000000", "TrTab", f.Conn));
        }

        [Fact]
        public void WaitForCreation()
        {
            f.Doc(701, 7001, 7, f.Today);
            f.Doc(702, 7001, 7, f.Today);
            // Only document 701 keeps type T1, and the last argument is a quoted SQL list of
            // types.
            f.Exec("Update TrTab Set T = 'T2' Where I = 702");

            string res = EInvoiceServiceForERP.waitForCreationEINV(f.Conn, "TrTab", "7001", "'T1'");

            Assert.Equal("<div id='einv_err'><font color='green'>Đã cập nhật trạng thái chờ tạo.</font><br/></div>", res);
            // -100 marks the matching document as waiting, and 702 is left NULL.
            Assert.Equal(-100, f.Scalar("Select U4 From TrTab Where I = 701"));
            Assert.Equal(DBNull.Value, f.Scalar("Select U4 From TrTab Where I = 702"));
        }

        [Fact]
        public void DocumentIdOfBatch()
        {
            f.Doc(801, 8001, 1, f.Today);
            EInvoiceServiceForERP service = new EInvoiceServiceForERP("1", "1", "1", "10", f.Conn, sb);

            Assert.Equal("801", service.getTrID("TrTab", "8001", f.Conn));
            Assert.Equal("", service.getTrID("TrTab", "8999", f.Conn));
        }

        [Fact]
        public void BackupRangeWhenRangeIsUsedUp()
        {
            f.Doc(901, 9001, 9, f.Today);
            f.Doc(902, 9002, 9, f.Today);

            // BA/20E holds a single invoice, so the first batch takes number 1 and the second gets
            // error 21.
            Assert.StartsWith("OKH|" + Fixture.SmallPattern + "|BA/20E|1|", CreateShop(9001, 9));
            Assert.StartsWith("ERRH|21|", CreateShop(9002, 9));
            // Error 21 moves shop 9 to BB/20E, the range EINVSign links to BA/20E, so retrying the
            // same batch succeeds with BB/20E's first number.
            Assert.Equal("BB/20E", f.Scalar("Select C From EINVSeri Where POS = 9"));
            Assert.StartsWith("OKH|" + Fixture.SmallPattern + "|BB/20E|1|", CreateShop(9002, 9));

            f.Doc(903, 9003, 9, f.Today);
            // Resetting the serial to BA/20E shows that the ERP path also reports 21 and makes the
            // same switch.
            f.Exec("Update EINVSeri Set C = 'BA/20E' Where POS = 9");
            Assert.StartsWith("<td><font color='red'><b>FAILED: 21</b></font></td>", CreateERP(9003, 9));
            Assert.Equal("BB/20E", f.Scalar("Select C From EINVSeri Where POS = 9"));
        }

        [Fact]
        public void OlderShiftUsesSeriOp()
        {
            // A document from the previous day takes serial AC/20E, the SeriOp column, instead of
            // the shop's AA/20E.
            f.Doc(1001, 10001, 1, f.Today - 86400);

            Assert.StartsWith("OKH|" + Fixture.Pattern + "|AC/20E|", CreateShop(10001, 1));
        }

        [Fact]
        public void MissingSignatureIsReported()
        {
            f.Doc(1101, 11001, 8, f.Today);

            // Shop 8 has no EINVSign row, so the message names the shop taken from POS and error
            // 29 is logged.
            Assert.StartsWith("ERR|29|Dữ liệu chữ ký số sai hoặc chưa khai báo chữ ký số cho Cửa hàng số 8|", CreateShop(11001, 8));
            Assert.Equal(29, f.Scalar("Select ercode From EINVLog Where B = 11001"));

            f.Doc(1104, 11004, 8, f.Today);
            Assert.StartsWith("<td><font color='red'><b>FAILED: 29</b></font></td><td>Dữ liệu chữ ký số sai", CreateERP(11004, 8));
            // The ERP path writes the pattern to i17 even though it fails.
            Assert.Equal(Fixture.Pattern, f.Scalar("Select i17 From TrTab Where I = 1104"));
            // Batch 11998 has no document, yet error 29 is still what shop 8 reports.
            Assert.StartsWith("<td><font color='red'><b>FAILED: 29</b></font></td>", CreateERP(11998, 8));
        }

        [Fact]
        public void BatchWithoutDataIsReported()
        {
            // Batch 11999 has no document: the shop path returns ERRH with 31, and the ERP path an
            // orange FAILED: 31.
            Assert.StartsWith("ERRH|31|Không lấy được dữ liệu từ chứng từ EGAS|", CreateShop(11999, 1));
            Assert.Equal("<td><font color='orange'><b>FAILED: 31</b></font></td><td>Dữ liệu không đủ để tạo hoá đơn điện tử!</td>", CreateERP(11999, 2));
        }

        [Fact]
        public void ServiceThatDoesNotAnswerIsReported()
        {
            f.Doc(1102, 11002, 1, f.Today);
            f.Doc(1103, 11003, 2, f.Today);
            // A port just released by FreePort has no listener, so both paths report error 38.
            f.Exec("Update MD.sysparams Set sysvalue = $1 Where C = 'einv_url'", "http://127.0.0.1:" + Fixture.FreePort() + "/");
            try
            {
                Assert.StartsWith("ERRH|38|Không nhận được phản hồi từ E-Invoice server.|", CreateShop(11002, 1));
                Assert.StartsWith("<td><font color='red'><b>FAILED: 38</b></font></td>", CreateERP(11003, 2));
            }
            finally
            {
                // Restored in finally because later tests in the shared database need the working
                // URL.
                f.Exec("Update MD.sysparams Set sysvalue = $1 Where C = 'einv_url'", f.PublishUrl);
            }
        }
    }
}
