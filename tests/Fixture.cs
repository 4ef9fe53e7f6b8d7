/*
 * Sets up what every test in the db collection shares. That is a newly created database seeded
 * with the shop, range, signature and URL rows the library reads, and an ADODB connection on it
 * that is handed to the library. It also starts the local SOAP service listening where those URLs
 * point. Exec and Scalar run parameterized SQL over a separate Npgsql connection for seeding and
 * checks, Doc adds one document row, and Query writes the SQL the create calls receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using VnptService;
using Xunit;

namespace EInvoice.Tests
{
    // A fresh database in the throwaway PostgreSQL (EINV_DB), loaded with db/schema.sql and the settings
    // of shop 1 to 9, and the e-invoice stand-in on a free port of 127.0.0.1.
    public class Fixture : IDisposable
    {
        /// <summary>
        /// SmallPattern covers the tiny ranges that let a test use up a range: BA/20E holds one
        /// invoice and BB/20E holds ten.
        /// </summary>
        public const string Pattern = "01GTKT0/001", SmallPattern = "01GTKT0/002";
        public readonly ADODB.Connection Conn = new ADODB.Connection();
        public readonly EInvoiceStandIn Service;
        /// <summary>
        /// Taken as seconds since 1970. Today - Today % 86400 gives the start of its day, which is
        /// used for shift dates and for the expected i5 and i6 values.
        /// </summary>
        public readonly long Today = long.Parse(BOSL.localsetting.SQLgetDate());
        public string PublishUrl;
        readonly NpgsqlConnection db;

        public Fixture()
        {
            string admin = Environment.GetEnvironmentVariable("EINV_DB") ?? throw new InvalidOperationException("EINV_DB is not set: run the tests through with-postgres.sh");
            // The N format gives 32 hex digits with no hyphens, so the name is a valid unquoted
            // identifier and each Fixture gets its own database.
            string name = "einv_" + Guid.NewGuid().ToString("N");
            using (NpgsqlConnection c = new NpgsqlConnection(admin))
            {
                c.Open();
                new NpgsqlCommand("CREATE DATABASE " + name, c).ExecuteNonQuery();
            }
            db = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(admin) { Database = name }.ConnectionString);
            db.Open();
            // schema.sql is read from the test output folder, so the build must copy it there.
            Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            Conn.Open(db.ConnectionString);

            int port = FreePort();
            // These credentials must match the EINVSign rows below, which store the two passwords
            // base64-encoded.
            Service = new EInvoiceStandIn(port, "acct", "acpass", "user", "upass", new List<InvoiceRange> {
                new InvoiceRange { Pattern = Pattern, Serial = "AA/20E", Size = 1000 },
                new InvoiceRange { Pattern = Pattern, Serial = "AC/20E", Size = 1000 },
                new InvoiceRange { Pattern = SmallPattern, Serial = "BA/20E", Size = 1 },
                new InvoiceRange { Pattern = SmallPattern, Serial = "BB/20E", Size = 10 } });
            Service.Start();

            // The service listens on the whole port, so the path after the port does not route
            // calls.
            PublishUrl = "http://127.0.0.1:" + port + "/[=SIGN]/PublishService.asmx";
            Exec("INSERT INTO MD.sysparams VALUES ('einv_url', $1, 79), ('einv_url1', $2, 79), ('einv_url2', $2, 79)",
                PublishUrl, "http://127.0.0.1:" + port + "/[=SIGN]/PortalService.asmx");
            Exec("INSERT INTO EINVInfo VALUES ('einv_timeout', '5000')");
            // Company 1's name holds <, > and &, so that CreateShopInvoice can check the name
            // survives XML escaping and parsing.
            Exec("INSERT INTO MD.Company VALUES (1, 1, 'Công ty Xăng dầu <Miền Nam> & Dịch vụ', '12 Lê Lợi, Q.1', 2), (2, 2, 'Tổng công ty', 'Hà Nội', NULL)");
            // Each shop pos gets shift pos*10, dated at the start of today, which is the shift id
            // the tests pass. Shop 9 alone uses BA/20E under SmallPattern, and shop 8 gets no
            // EINVSign row so that the missing-signature path can run.
            for (int pos = 1; pos <= 9; pos++)
            {
                Exec("INSERT INTO POS VALUES ($1, $2, $3, 'Quận 1')", pos, "CH0" + pos, "Cửa hàng số " + pos);
                Exec("INSERT INTO WShift VALUES ($1, $2, $3)", pos * 10, Today - Today % 86400, pos);
                Exec("INSERT INTO EINVSeri VALUES ($1, $2, $3, 1, 1)", pos == 9 ? "BA/20E" : "AA/20E", pos == 9 ? SmallPattern : Pattern, pos);
                if (pos != 8)
                    Exec("INSERT INTO EINVSign VALUES ('0100109106-999', 'acct', $1, 'user', $2, NULL, $3)",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes("acpass")), Convert.ToBase64String(Encoding.UTF8.GetBytes("upass")), pos);
            }
            // Links range BA/20E to BB/20E, the switch shop 9 makes in
            // BackupRangeWhenRangeIsUsedUp.
            Exec("INSERT INTO EINVSign VALUES ('BA/20E', NULL, NULL, 'BB/20E', NULL, 1, NULL)");
        }

        /// <summary>
        /// Binds port 0 so the OS picks a free loopback port, reads the port back and releases it.
        /// Nothing listens on it afterwards.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Exec(string sql, params object[] values)
        {
            Scalar(sql, values);
        }

        public object Scalar(string sql, params object[] values)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, db))
            {
                // The parameters have no names, so Npgsql binds them by position to $1, $2 and so
                // on.
                foreach (object v in values)
                    cmd.Parameters.Add(new NpgsqlParameter { Value = v });
                return cmd.ExecuteScalar();
            }
        }

        // One document (ET 3, Fin 1, T1) of a batch at a shop
        public void Doc(long id, long batch, int pos, long date, string taxCode = "0312345678", string name = "Nguyễn Văn A", string mail = "a@example.com")
        {
            // date fills both D and i2, and pos goes to DstID as a long; DstID is what Query joins
            // to the shop's EINVSeri row.
            Exec("INSERT INTO TrTab (I, B, D, N, T, TT, ET, Fin, DstID, WaterClass, i2, i13, i14, i15, i16, i17) VALUES ($1, $2, $3, $4, 'T1', 1, 3, 1, $5, '333001', $3, $6, $7, '5 Hai Bà Trưng', 'Anh A', $8)",
                id, batch, date, "HD" + id, (long)pos, name, taxCode, mail);
        }

        // The caller's query of a batch: the document row, its shop's range, and two goods lines
        public static string Query(long batch)
        {
            // Each document row is cross-joined with two fixed goods lines. The first is 10 ×
            // 20000 = 200000 with VAT 20000, and the second is 5 × 18000 = 90000 with VAT 9000, so
            // the totals are 290000, 29000 and 319000. SeriOp is fixed to AC/20E. batch is a long,
            // so only digits enter the SQL.
            return "Select d.B, d.N, d.I As InvKey, d.D As InvDate, d.D As DocDate, d.N As DocNo, 'KH' || d.I As CusCode, d.i16 As Buyer, d.i13 As CusName, " +
                "d.i15 As CusAddr, '0901234567' As CusPhone, d.i14 As CusTaxCode, 'TM/CK' As PAYMETHOD, '10' As VatPerc, 'Giao tại cửa hàng' As Remarks, " +
                "'1' As INVType, d.i17 As email, s.N As INVMaster, s.C As Seri, 'AC/20E' As SeriOp, g.* " +
                "From TrTab d Join EINVSeri s On s.POS = d.DstID, (Values ('XD95', 'Xăng RON 95', 'Lít', 10, 20000, 200000, 20000, 220000), " +
                "('DO', 'Dầu DO', 'Lít', 5, 18000, 90000, 9000, 99000)) g(PCode, PName, PUnit, Qty, Price, THHOA, TVAT, TTIEN) " +
                "Where d.B = " + batch;
        }

        public void Dispose()
        {
            Service.Stop();
            Conn.Close();
            db.Close();
        }
    }

    /// <summary>
    /// xUnit builds one Fixture for every class in the db collection and runs their tests one at a
    /// time, so those tests share the database and the service's issued invoices.
    /// </summary>
    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<Fixture>
    {
    }
}
