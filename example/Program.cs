// The ERP's part, for one batch of example/sample.sql: opens the connection, then creates the invoice
// (shop flavour), checks it and cancels it (ERP flavour), printing each answer.
// Usage: dotnet run --project example -- "<Npgsql connection string>"
using System;
using System.Text;
using BRITENIX.Tools.VNPT;

static class Program
{
    static void Main(string[] args)
    {
        ADODB.Connection conn = new ADODB.Connection();
        conn.Open(args[0]);
        string log = "", batch = "1", pos = "1", company = "1", user = "1";

        string sql = "Select d.B, d.N, d.I As InvKey, d.D As InvDate, d.D As DocDate, d.N As DocNo, 'KH01' As CusCode, d.i16 As Buyer, " +
            "d.i13 As CusName, d.i15 As CusAddr, '0901234567' As CusPhone, d.i14 As CusTaxCode, 'TM/CK' As PAYMETHOD, '10' As VatPerc, " +
            "'' As Remarks, '1' As INVType, d.i17 As email, s.N As INVMaster, s.C As Seri, s.C As SeriOp, w.I As WShift, g.* " +
            "From TrTab d Join EINVSeri s On s.POS = d.DstID Join WShift w On w.POS = d.DstID, " +
            "(Values ('XD95', 'Xăng RON 95', 'Lít', 10, 20000, 200000, 20000, 220000), ('DO', 'Dầu DO', 'Lít', 5, 18000, 90000, 9000, 99000)) " +
            "g(PCode, PName, PUnit, Qty, Price, THHOA, TVAT, TTIEN) Where d.B = 1";
        Console.WriteLine("Tạo HĐĐT: " + EInvoiceService.createInvVNPT(sql, "1", "TrTab", batch, user, pos, company, "GETFROMSQL", conn, ref log));

        StringBuilder sbLog = new StringBuilder();
        long trID = 0;
        string invKey = "";
        EInvoiceService service = new EInvoiceService(user, pos, company, "", conn, sbLog);
        Console.WriteLine("Kiểm tra HĐĐT: " + service.checkEinv(batch, "TrTab", ref trID, ref invKey, sbLog));

        Console.WriteLine("Hủy HĐĐT: " + EInvoiceServiceForERP.cancelInvVNPT("Khách trả hàng", "TrTab", batch, user, pos, company, "", conn, ref log));
        conn.Close();
    }
}
