// Stand-in for the VNPT e-invoice SOAP web service, which can't be had here: a small SOAP 1.1 server on
// 127.0.0.1 with the three functions that the library calls (ImportAndPublishInv, listInvByCusFkey,
// cancelInv). It numbers, keeps, reports and cancels in memory what it is sent, for as long as it runs.
// Start: VnptService <port> <account> <account password> <user> <user password> <pattern>,<serial>,<size> ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace VnptService
{
    public class InvoiceRange
    {
        public string Pattern, Serial;
        public int Size, Used;
    }

    public class IssuedInvoice
    {
        public string Key, Pattern, Serial;
        public int Number, Status;
        public DateTime Published;
        public DateTime? Cancelled;
        public XElement Data;
    }

    public class EInvoiceStandIn
    {
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", service = "http://tempuri.org/";
        readonly HttpListener listener = new HttpListener();
        readonly string account, accountPassword, user, userPassword;
        readonly List<InvoiceRange> ranges;
        public readonly Dictionary<string, IssuedInvoice> Issued = new Dictionary<string, IssuedInvoice>();

        public EInvoiceStandIn(int port, string account, string accountPassword, string user, string userPassword, List<InvoiceRange> ranges)
        {
            this.account = account;
            this.accountPassword = accountPassword;
            this.user = user;
            this.userPassword = userPassword;
            this.ranges = ranges;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                try
                {
                    XElement call = XDocument.Load(context.Request.InputStream).Root.Element(soap + "Body").Elements().First();
                    string func = call.Name.LocalName;
                    Dictionary<string, string> args = call.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
                    string result;
                    lock (Issued)
                        result = func == "ImportAndPublishInv" ? Publish(args) : func == "listInvByCusFkey" ? List(args) : func == "cancelInv" ? Cancel(args) : null;
                    if (result == null)
                        throw new ArgumentException("Unknown function " + func);
                    XDocument answer = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
                        new XElement(soap + "Body", new XElement(service + (func + "Response"), new XElement(service + (func + "Result"), result)))));
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    answer.Save(context.Response.OutputStream);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(ex.Message);
                }
                context.Response.Close();
            }
        }

        static string Arg(Dictionary<string, string> args, string name)
        {
            return args.TryGetValue(name, out string value) ? value : "";
        }

        string Publish(Dictionary<string, string> args)
        {
            if (Arg(args, "Account") != account || Arg(args, "ACpass") != accountPassword || Arg(args, "username") != user || Arg(args, "password") != userPassword)
                return "ERR:1";
            List<XElement> invs;
            try
            {
                invs = XElement.Parse(Arg(args, "xmlInvData")).Elements("Inv").ToList();
            }
            catch (XmlException)
            {
                return "ERR:3";
            }
            if (invs.Count == 0 || invs.Any(i => i.Element("key") == null || i.Element("Invoice") == null))
                return "ERR:3";
            InvoiceRange range = ranges.Find(r => r.Pattern == Arg(args, "pattern") && r.Serial == Arg(args, "serial"));
            if (range == null)
                return "ERR:20";
            if (invs.Any(i => Issued.ContainsKey(i.Element("key").Value)))
                return "ERR:13";
            if (range.Size - range.Used < invs.Count)
                return "ERR:21";
            DateTime now = DateTime.Now;
            IEnumerable<string> issued = invs.Select(i =>
            {
                IssuedInvoice inv = new IssuedInvoice { Key = i.Element("key").Value, Pattern = range.Pattern, Serial = range.Serial, Number = ++range.Used, Status = 1, Published = now, Data = i.Element("Invoice") };
                Issued[inv.Key] = inv;
                return inv.Key + "_" + inv.Number + "_" + now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            });
            return "OK:" + range.Pattern + ";" + range.Serial + "-" + string.Join(",", issued.ToList());
        }

        string List(Dictionary<string, string> args)
        {
            if (Arg(args, "userName") != user || Arg(args, "userPass") != userPassword)
                return "ERR:1";
            XElement data = new XElement("Data");
            if (Issued.TryGetValue(Arg(args, "key"), out IssuedInvoice inv))
                data.Add(new XElement("Item", new XElement("pattern", inv.Pattern), new XElement("serial", inv.Serial), new XElement("invNum", inv.Number),
                    new XElement("status", inv.Status), new XElement("publishDate", inv.Published.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)),
                    new XElement("CancelDate", inv.Cancelled?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "")));
            return data.ToString(SaveOptions.DisableFormatting);
        }

        string Cancel(Dictionary<string, string> args)
        {
            if (Arg(args, "Account") != account || Arg(args, "ACpass") != accountPassword || Arg(args, "userName") != user || Arg(args, "userPass") != userPassword)
                return "ERR:1";
            if (!Issued.TryGetValue(Arg(args, "fkey"), out IssuedInvoice inv))
                return "ERR:2";
            if (inv.Status == 5)
                return "ERR:9";
            inv.Status = 5;
            inv.Cancelled = DateTime.Today;
            return "OK:" + DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            List<InvoiceRange> ranges = args.Skip(5).Select(r => r.Split(',')).Select(r => new InvoiceRange { Pattern = r[0], Serial = r[1], Size = int.Parse(r[2]) }).ToList();
            new EInvoiceStandIn(int.Parse(args[0]), args[1], args[2], args[3], args[4], ranges).Start();
            Console.WriteLine("VNPT e-invoice stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
