/*
 * Shared helpers for the e-invoice jobs. They turn stored dates and amounts into the forms the
 * service and the printed invoice use, build and read invoice keys and numbers, and call the SOAP
 * service. CallWebService is the only network path: it shares one HttpClient across all calls and
 * reports failure through errMsg and the caller's log instead of throwing. The date, parse and SQL
 * helpers pass straight through to BOSL so callers can reach them from this class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace BRITENIX.Utilities.VNPT
{
    //Cac ham dung chung cho hoa don dien tu VNPT
    public static class WebUtils
    {
        /// <summary>
        /// Stored dates count seconds from this point, and no time zone is applied to them.
        /// </summary>
        static readonly DateTime epoch = new DateTime(1970, 1, 1);
        /// <summary>
        /// The timeout is infinite so that the CancellationTokenSource in CallWebService alone sets
        /// each call's time limit. The single instance is shared by every call.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly string[] digits = { "không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín" };

        //Ngay luu trong CSDL (so giay tu 1970) sang dd/MM/yyyy
        public static string DateTimeStrVN(string date)
        {
            // Seconds are added to the epoch without any time zone conversion, and only the day is
            // printed, so any time part is dropped. A non-numeric string throws FormatException,
            // which is not caught here.
            return epoch.AddSeconds(Int64.Parse(date)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        //Fkey cua hoa don: chi gom chu va so
        public static string EINVEncode(long id, long date, string company)
        {
            // Characters that are not letters or digits are dropped from company. For example, id
            // 101, date 1700000000 and company "1" give 1I101D1700000000. Two companies that
            // differ only in punctuation give the same prefix.
            return new string(company.Where(char.IsLetterOrDigit).ToArray()) + "I" + id + "D" + date;
        }

        //Doc so tien thanh chu
        public static string numberToWord(string amount)
        {
            // Math.Round on a decimal rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            // Zero is handled here because readNumber returns an empty string for 0, and words[0]
            // would then throw.
            long n = (long)Math.Round(Decimal.Parse(amount, CultureInfo.InvariantCulture));
            string words = n == 0 ? "không" : readNumber(n, true);
            // Only the first letter is capitalized: 319000 gives Ba trăm mười chín nghìn đồng.
            return Char.ToUpper(words[0]) + words.Substring(1) + " đồng";
        }

        /// <summary>
        /// How the number is read: n is split at the largest of billion, million and thousand it
        /// reaches. The high part is read with the same leading flag, and a nonzero remainder is
        /// read with leading false, so 2000000 is just hai triệu. A group under 1000 is then read
        /// word by word. leading false forces a hundreds word even when that digit is zero, so 1005
        /// reads một nghìn không trăm linh năm. linh marks a zero tens digit after another word,
        /// mốt replaces một after tens 2 to 9, and lăm replaces năm after any nonzero tens, as in
        /// mười lăm.
        /// </summary>
        static string readNumber(long n, bool leading)
        {
            foreach ((long size, string name) in new[] { (1000000000L, " tỷ"), (1000000L, " triệu"), (1000L, " nghìn") })
            {
                if (n >= size)
                {
                    long rest = n % size;
                    return readNumber(n / size, leading) + name + (rest > 0 ? " " + readNumber(rest, false) : "");
                }
            }
            // n is below 1000 here, so the int cast loses nothing.
            int h = (int)n / 100, t = (int)n / 10 % 10, u = (int)n % 10;
            List<string> words = new List<string>();
            if (h > 0 || !leading)
                words.Add(digits[h] + " trăm");
            if (t == 0 && u > 0 && words.Count > 0)
                words.Add("linh");
            else if (t == 1)
                words.Add("mười");
            else if (t > 1)
                words.Add(digits[t] + " mươi");
            if (u == 1 && t > 1)
                words.Add("mốt");
            else if (u == 5 && t > 0)
                words.Add("lăm");
            else if (u > 0)
                words.Add(digits[u]);
            return string.Join(" ", words);
        }

        //Goi ham func cua web service (SOAP 1.1), tra ve noi dung <funcResult>; loi: tra ve "" va errMsg
        public static string CallWebService(ref string url, ref string xmlns, ref string func, ref string wsParams, int timeout, ref string errMsg, StringBuilder sbLog)
        {
            // Cleared first, so a return of "" with errMsg still empty means the service answered
            // with an empty result.
            errMsg = "";
            try
            {
                // func, xmlns and wsParams go into the envelope unescaped, so wsParams must
                // already be a well-formed XML fragment such as the Models classes produce.
                string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" +
                    func + " xmlns=\"" + xmlns + "\">" + wsParams + "</" + func + "></soap:Body></soap:Envelope>";
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
                // The SOAPAction is xmlns and func joined directly, in quotes: xmlns ns/ and func
                // cancelInv give "ns/cancelInv".
                request.Headers.Add("SOAPAction", "\"" + xmlns + func + "\"");
                string resultName = func + "Result";
                // timeout is in milliseconds and covers both sending the request and reading the
                // body. When it runs out, the token cancels the call and the
                // OperationCanceledException branch reports it.
                using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
                using (HttpResponseMessage response = http.Send(request, cts.Token))
                {
                    // The result element is found by local name anywhere in the response, whatever
                    // its namespace or HTTP status. A body that is not XML throws and ends in the
                    // general catch.
                    XElement result = XDocument.Load(response.Content.ReadAsStream(cts.Token)).Descendants().FirstOrDefault(e => e.Name.LocalName == resultName);
                    if (result != null)
                        return result.Value;
                    errMsg = "Web service không trả về kết quả (HTTP " + (int)response.StatusCode + ")";
                }
            }
            catch (OperationCanceledException)
            {
                errMsg = "Quá thời gian chờ web service (" + timeout + " ms)";
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            // Reached only on failure. Each error adds one line to the caller's log, with a
            // 12-hour time, the AM/PM marker and the offset.
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi khi gọi web service " + func + ": " + errMsg + "\r\n");
            return "";
        }

        //Ngay web service tra ve (dd/MM/yyyy [HH:mm:ss]) sang dang ngay cua DateParse
        public static string VNPTDate2AyDate(ref string date)
        {
            // An empty date passes through as empty; any other value must match one of the two
            // formats or ParseExact throws.
            if (date == "")
                return "";
            DateTime d = DateTime.ParseExact(date, new[] { "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            // The input's length picks the output: a date alone (10 characters) gets no time, and
            // a longer one keeps hours, minutes and seconds.
            return d.ToString(date.Length > 10 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static long DateParse(ref string date)
        {
            return BOSL.localsetting.DateParse(ref date);
        }

        public static string SQLgetDate()
        {
            return BOSL.localsetting.SQLgetDate();
        }

        /// <summary>
        /// Every argument is passed by reference, so whatever BOSL.databasesys.SQLExec writes into
        /// them reaches this method's caller.
        /// </summary>
        public static void SQLExec(ref ADODB.Recordset rs, ref string sql, ref bool nestedTrans, ref string fkey, ref string output, ref string table, ref long id, ref string op)
        {
            BOSL.databasesys.SQLExec(ref rs, ref sql, ref nestedTrans, ref fkey, ref output, ref table, ref id, ref op);
        }

        //So hoa don them so 0 phia truoc cho du do dai einv_len
        public static string EInvNumber(string number, int length)
        {
            // PadLeft never shortens: "12" with length 7 gives 0000012, while a number longer than
            // length comes back whole.
            return number.PadLeft(length, '0');
        }

        //Lay noi dung giua <token> va </token> dau tien
        public static string ExtractToken(ref string xml, ref string token)
        {
            // Only the literal <token> is matched, so an opening tag with attributes or spaces is
            // not found. Example: xml <a>x</a> with token a moves start from 0 to 3, finds end at
            // 4 and returns x. The closing tag is searched for after start, and if it is missing
            // the result is "", not the text to the end.
            int start = xml.IndexOf("<" + token + ">");
            if (start < 0)
                return "";
            start += token.Length + 2;
            int end = xml.IndexOf("</" + token + ">", start);
            return end < 0 ? "" : xml.Substring(start, end - start);
        }

        //Thong bao loi cua ham kiem tra hoa don (ERR:n)
        public static string GetErrMsg(int code)
        {
            // Codes not listed, including 2, fall through to the default message, which carries
            // the number.
            switch (code)
            {
                case 0:
                    return "Lỗi kết nối gateway.";
                case 1:
                    return "Tài khoản đăng nhập sai hoặc không có quyền.";
                case 3:
                    return "Lỗi dữ liệu, định dạng xml không đúng.";
                default:
                    return "Web service trả về mã lỗi không xác định: " + code;
            }
        }
    }
}
