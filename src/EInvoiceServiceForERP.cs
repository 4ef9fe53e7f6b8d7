/*
 * Issues, looks up and cancels electronic invoices for sales documents through an external web
 * service, then writes the outcome back into the document table and adds a row to EINVLog. The
 * constructor loads credentials, endpoints and shop and company details into fields over a shared
 * ADODB connection. It keeps any configuration failure in a field, and the public calls later
 * rethrow it. CreateInvoice delegates to createInvoiceVNPT, which reads the document, builds the
 * request XML, posts it with retries and parses the reply; CreateInvoice then turns the
 * pipe-delimited result into HTML table cells. cancelEinv first runs checkEinv to learn the
 * invoice state and sends a cancel request only for a current invoice. All instance methods share
 * one Recordset, so each query must be closed before the next one opens; the static helpers open
 * their own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Web;
using ADODB;
using BRITENIX.Models.EInvoice.VNPT;
using BRITENIX.Utilities.VNPT;
using BOSL;


namespace BRITENIX.Tools.VNPT
{
    #region VNPT
    /// <summary>
    /// Each instance is bound to one user, shop (POS), company and shift. Its configuration is read
    /// once in the constructor, so the static entry points at the end build a fresh instance, and
    /// reload the configuration, on every call.
    /// </summary>
    public class EInvoiceServiceForERP
    {
        /// <summary>
        /// Holds the signing code from EINVInfo or EINVSign. Its only uses here are replacing
        /// "[=SIGN]" in the sysparams endpoint URLs and the check that all credentials are present.
        /// </summary>
        public string eSign = "";
        /// <summary>
        /// Account name and password passed to the create and cancel request builders; the password
        /// is stored after BosBase.BUtils.TBTDecrypt.
        /// </summary>
        public string acctN = "";
        public string acctP = "";
        /// <summary>
        /// User name and password sent with create, check and cancel requests; the password is also
        /// stored after TBTDecrypt.
        /// </summary>
        public string usrN = "";
        public string usrP = "";
        /// <summary>
        /// Endpoints for publishing, checking and cancelling. The sysparams rows overwrite any
        /// EINVInfo values, and the constructor records an error if any of the three is still
        /// empty.
        /// </summary>
        public string endPointPublish = "";
        public string endPointCheck = "";
        public string endPointCancel = "";
        public string posC = "";
        public string posName = "";
        public string posAddr = "";
        /// <summary>
        /// Company name and address, plus the parent company's name; CompParent is left empty when
        /// there is no parent or the parent name is exactly "3".
        /// </summary>
        public string CompName = "";
        public string CompAddr = "";
        public string CompParent = "";

        /// <summary>
        /// Embedded unquoted in several SQL statements (for example "pos =" + POS and "C1.C=" +
        /// COMPANY), so each must already be valid SQL literal text.
        /// </summary>
        public string POS;
        public string COMPANY;
        /// <summary>
        /// May be the marker "GETFROMSQL". createInvoiceVNPT then replaces it with the document's
        /// WShift column, so later calls on the same instance see the replaced value.
        /// </summary>
        public string WSHIFT;
        public string U = "";

        /// <summary>
        /// Shared by every instance method and by the private helpers that receive it as a
        /// parameter. A second Open on it only works after Close, which is why every block closes
        /// it in finally.
        /// </summary>
        private ADODB.Recordset RS;
        private ADODB.Connection Conn;

        /// <summary>
        /// Per-call timeout passed to WebUtils.CallWebService. It is 3000 unless einv_timeout is
        /// configured; a NULL einv_timeout value sets it to 5000.
        /// </summary>
        private int timeOut = 3000;
        /// <summary>
        /// Maximum number of web service attempts. The loops stop at the first non-empty reply, so
        /// with 3 there are at most three calls, and with 0 there are none.
        /// </summary>
        private int timeCnt = 3;
        /// <summary>
        /// Namespace sent with every call; einv_xmlns overrides it, and a NULL value keeps the
        /// current one.
        /// </summary>
        private string xmlns = "http://tempuri.org/";
        /// <summary>
        /// Remote function names for publish, lookup by key and cancel; each one is paired with its
        /// endpoint field.
        /// </summary>
        private string createFunc = "ImportAndPublishInv";
        private string checkInvFunc = "listInvByCusFkey";
        private string cancelFunc = "cancelInv";
        /// <summary>
        /// Length passed to WebUtils.EInvNumber when formatting the invoice number returned by a
        /// successful publish; it comes from einv_len and is 0 when NULL.
        /// </summary>
        private int einvLength = 0;
        private string einvSeri = "";
        private string einvTT = "";
        /// <summary>
        /// Pattern and series for the current document. They are set only from the document query's
        /// INVMaster and Seri columns, and they are what the publish XML and the error updates use.
        /// </summary>
        private string einvPattern = "";
        /// <summary>
        /// einv_pattern, einv_seri and einv_tt are loaded here. einvExSeri is later overwritten by
        /// the document's SeriOp column.
        /// </summary>
        private string einvExSeri = "";
        private string einvExTT = "";
        private string einvExPattern = "";
        /// <summary>
        /// Selects the provider branch in CreateInvoice; only "VNPT" is handled.
        /// </summary>
        public string EINVService = "VNPT";
        /// <summary>
        /// Failure captured by readConfigEINVVNPT. The constructor therefore never throws for
        /// configuration problems; CreateInvoice and checkEinv rethrow it at their start.
        /// </summary>
        private Exception exception = null;
        private bool isOldWS = false;

        /// <summary>
        /// Stores the context, attaches the shared Recordset to the caller's connection and loads
        /// configuration at once. The connection stays owned by the caller, and progress lines are
        /// appended to sbLog.
        /// </summary>
        public EInvoiceServiceForERP(string U, string POS, String COMPANY, String WSHIFT, ADODB.Connection conn, StringBuilder sbLog)
        {
            this.U = U;
            this.POS = POS;
            this.COMPANY = COMPANY;
            this.WSHIFT = WSHIFT;
            this.RS = new Recordset();
            this.Conn = conn;
            RS.ActiveConnection = Conn;
            readConfigEINVVNPT(sbLog);
        }

        /// <summary>
        /// Only drops the Recordset reference; it neither closes the Recordset nor touches the
        /// connection.
        /// </summary>
        ~EInvoiceServiceForERP()
        {

            this.RS = null;

        }

        /// <summary>
        /// Loads configuration in layers, and a later layer overwrites an earlier one. EINVInfo
        /// key/value rows come first, then the EINVSign signing row for this shop (or the shop-less
        /// default), then sysparams URLs that use the eSign just loaded, and finally the shop and
        /// company rows. Each database block turns any failure into one fixed message; the outer
        /// catch stores that or a validation failure in exception instead of letting it leave the
        /// constructor.
        /// </summary>
        private void readConfigEINVVNPT(StringBuilder sbLog)
        {
            try
            {
                try
                {
                    // Every row is one setting: C is the key and N is the value. Unknown keys fall
                    // through the switch and are ignored.
                    string sql = "Select C, N From EINVInfo";
                    RS.Open(sql, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                    while (!RS.EOF)
                    {
                        switch (RS.Fields["C"].Value.ToString())
                        {

                            case "einv_user":
                                usrN = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                                break;
                            case "einv_upass":
                                // Password values are stored after decryption. A NULL value leaves
                                // the field empty, which later fails the credential check.
                                usrP = !(RS.Fields["N"].Value is DBNull)
                                    ? BosBase.BUtils.TBTDecrypt(RS.Fields["N"].Value.ToString())
                                    : "";
                                break;
                            case "einv_acctn":
                                acctN = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                                break;
                            case "einv_acctp":
                                acctP = !(RS.Fields["N"].Value is DBNull)
                                    ? BosBase.BUtils.TBTDecrypt(RS.Fields["N"].Value.ToString())
                                    : "";
                                break;
                            case "einv_url":
                                endPointPublish = !(RS.Fields["N"].Value is DBNull)
                                    ? RS.Fields["N"].Value.ToString()
                                    : "";
                                break;
                            case "einv_url1":
                                endPointCheck = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                                break;
                            case "einv_url2":
                                endPointCancel = !(RS.Fields["N"].Value is DBNull)
                                    ? RS.Fields["N"].Value.ToString()
                                    : "";
                                break;
                            // int.Parse throws on non-numeric text, and this block then reports
                            // its single generic error.
                            case "einv_timeout":
                                timeOut = !(RS.Fields["N"].Value is DBNull)
                                    ? int.Parse(RS.Fields["N"].Value.ToString())
                                    : 5000;
                                break;
                            case "einv_len":
                                einvLength = !(RS.Fields["N"].Value is DBNull)
                                    ? int.Parse(RS.Fields["N"].Value.ToString())
                                    : 0;
                                break;
                            case "einv_xmlns":
                                xmlns = !(RS.Fields["N"].Value is DBNull)
                                    ? RS.Fields["N"].Value.ToString()
                                    : xmlns;
                                break;
                            case "einv_timecnt":
                                timeCnt = !(RS.Fields["N"].Value is DBNull)
                                    ? int.Parse(RS.Fields["N"].Value.ToString())
                                    : 3;
                                break;
                            case "einv_pattern":
                                einvExPattern = !(RS.Fields["N"].Value is DBNull)
                                    ? RS.Fields["N"].Value.ToString()
                                    : "";
                                break;
                            case "einv_seri":
                                einvExSeri = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                                break;
                            case "einv_tt":
                                einvExTT = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                                break;
                            case "einv_taxcode":
                                eSign = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                                break;


                        }

                        RS.MoveNext();
                    }

                    RS.Close();

                    // The full join on the constant TT pairs this shop's EINVSign row (S1) with
                    // the default row that has a NULL pos (S2). Coalesce then takes each column
                    // from the shop row when present and from the default otherwise. Example: if
                    // only the default row exists, S1 is all NULL and every value comes from S2.
                    // Only rows with a NULL T take part.
                    string query =
                        "Select Coalesce(S1.C, S2.C, '') As C, Coalesce(S1.N, S2.N) As AcctN, Coalesce(S1.VAR1, S2.VAR1, '') As AcctP, Coalesce(S1.VAR2, S2.VAR2, '') As UserN, Coalesce(S1.VAR3, S2.VAR3, '') As UserP From(Select C, N, VAR1, VAR2, VAR3, 1 As TT from EINVSign where T is null and pos =" + this.POS + ") S1 Full Join(Select C, N, VAR1, VAR2, VAR3, 1 As TT From EINVSign Where T is null and pos is null)S2 On S1.TT = S2.TT";


                    RS.Open(query, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                    while (!RS.EOF)
                    {
                        // These values overwrite EINVInfo unconditionally, and with several rows
                        // the last row wins. A NULL AcctN becomes empty through DBNull's ToString,
                        // which fails the credential check.
                        eSign = RS.Fields["C"].Value.ToString();
                        acctN = RS.Fields["AcctN"].Value.ToString();
                        acctP = BosBase.BUtils.TBTDecrypt(RS.Fields["AcctP"].Value.ToString());
                        usrN = RS.Fields["UserN"].Value.ToString();
                        usrP = BosBase.BUtils.TBTDecrypt(RS.Fields["UserP"].Value.ToString());
                        RS.MoveNext();
                    }

                    RS.Close();
                    query =
                        "Select C,sysvalue From MD.sysparams where paramClass=79";


                    // Runs after eSign is final so the substitution below uses the right code.
                    // Example: a URL template ending "/[=SIGN]/service" with eSign "S01" becomes
                    // "/S01/service".
                    RS.Open(query, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                    while (!RS.EOF)
                    {
                        switch (RS.Fields["C"].Value.ToString())
                        {
                            case "einv_url":
                                endPointPublish = RS.Fields["sysvalue"].Value.ToString().Replace("[=SIGN]", eSign);
                                Console.WriteLine(endPointPublish);
                                break;
                            case "einv_url1":
                                endPointCheck = RS.Fields["sysvalue"].Value.ToString().Replace("[=SIGN]", eSign);
                                break;
                            case "einv_url2":
                                endPointCancel = RS.Fields["sysvalue"].Value.ToString().Replace("[=SIGN]", eSign);
                                break;
                        }

                        RS.MoveNext();
                    }

                    RS.Close();
                }
                catch
                {
                    // The original error is discarded here; only this fixed message reaches the
                    // stored exception.
                    throw new Exception("Lỗi khi lấy thông số chung để tạo HĐĐT");
                }
                finally
                {
                    // Closes the shared Recordset if a failure left it open, so the next Open
                    // below does not fail.
                    if (RS.State != ObjectStateEnum.adStateClosed)
                    {
                        RS.Close();
                    }
                }

                //Lay thong tin shop, cty
                try
                {
                    // Reads only the first matching row; when none matches, the shop fields stay
                    // empty.
                    string query = "Select * From POS Where I=" + POS;
                    RS.Open(query, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                    if (!RS.EOF)
                    {
                        posC = !(RS.Fields["C"].Value is DBNull) ? RS.Fields["C"].Value.ToString() : "";
                        posName = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                        posAddr = !(RS.Fields["Address"].Value is DBNull) ? RS.Fields["Address"].Value.ToString() : "";
                    }
                    RS.Close();

                    // The self-join fetches the parent company's name as N9; a missing parent
                    // yields an empty string through Coalesce.
                    query =
                        "Select C1.*, Coalesce(C2.N,'') As N9 From MD.Company C1 Left Join MD.Company C2 On C1.PARENT=C2.I Where C1.C=" + COMPANY;
                    RS.Open(query, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                    if (!RS.EOF)
                    {
                        CompName = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value + "" : "";
                        CompAddr = !(RS.Fields["Address"].Value is DBNull) ? RS.Fields["Address"].Value.ToString() : "";
                        // A parent name equal to "3" is treated like having no parent.
                        CompParent = (!(RS.Fields["N9"].Value is DBNull) && RS.Fields["N9"].Value.ToString() != "3")
                            ? RS.Fields["N9"].Value.ToString()
                            : "";

                    }
                    RS.Close();
                }
                catch
                {
                    throw new Exception("Lỗi khi lấy thông tin cửa hàng, công ty");
                }
                finally
                {
                    if (RS.State != ObjectStateEnum.adStateClosed)
                    {
                        RS.Close();
                    }
                }




                // Validation runs after all loading, so a value from any layer satisfies it. The
                // first failing check becomes the stored exception.
                if (acctN == "" || acctP == "" || usrN == "" || usrP == "" || eSign == "")
                {
                    throw new Exception("Dữ liệu chữ ký số sai hoặc chưa khai báo chữ ký số cho " + posName);
                }
                if (endPointPublish == "")
                {
                    throw new Exception("Chưa khai báo url tạo EInvoice!");
                }
                if (endPointCheck == "")
                {
                    throw new Exception("Chưa khai báo url kiểm tra EInvoice!");
                }
                if (endPointCancel == "")
                {
                    throw new Exception("Chưa khai báo url hủy EInvoice!");
                }
                // Timestamps in the log use a 12-hour clock with an AM/PM designator and the UTC
                // offset in hours.
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lấy xong thông số cấu hình E-Invoice\r\n");

            }
            catch (Exception ex)
            {
                // Any exception raised above, whether from loading or from validation, ends here
                // and is rethrown by the next CreateInvoice or checkEinv call.
                exception = ex;
            }

        }
        /// <summary>
        /// Returns HTML table cells. The inner call returns one of three shapes: "31" when the
        /// document query gave nothing, "OKH|pattern|serial|number|code|message|key|rs|log" on
        /// success, or "ERRH|code|message|key|rs|log" on error. The catch below builds the same
        /// error shape with prefix "ERR" and code 29. TrType is not used.
        /// </summary>
        public String CreateInvoice(String TrType, String batch, String sqlCommand, String TrTab, StringBuilder sbLog)
        {
            String log = "";
            try
            {
                // Rethrowing the configuration failure sends control to the catch below. That
                // records code 29 against the document instead of trying to publish.
                if (exception != null)
                {
                    throw exception;
                }
                if (EINVService == "VNPT")
                {
                    log = createInvoiceVNPT(sqlCommand, TrTab, batch, sbLog);
                }
            }
            catch (Exception ex)
            {
                // reUpRs and reUpLog report, as 1 or 0, whether the document update and the log
                // insert succeeded; they end up in the last two pipe fields.
                int reUpRs = 1;
                int reUpLog = 1;
                // Both helpers query the shared Recordset, so they only succeed when it is closed
                // at this point. If no matching document row exists, both return empty strings.
                String invkey = this.getInvKey(TrTab, batch, RS);
                String sqlUpdate = this.getSqlUpdate(TrTab, batch, RS);
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lỗi trong khi lấy thông số cấu hình E-Invoice ");
                try
                {
                    Boolean isUpNestedTrans = true;
                    String ref_fkey = "";
                    String output = "";
                    String OP = "U";
                    long TrID = long.Parse(batch);
                    // Writes the error-mark update built by getSqlUpdate, using the batch as the
                    // transaction id. long.Parse(batch) throws on a non-numeric batch, which this
                    // try records as reUpRs = 0.
                    WebUtils.SQLExec(ref RS, ref sqlUpdate, ref isUpNestedTrans, ref ref_fkey, ref output, ref TrTab, ref TrID, ref OP);
                    sbLog.Append("(Đã update lỗi tạo vào chứng từ gốc, ");
                }
                catch
                {
                    sbLog.Append("(Chưa update lỗi tạo vào chứng từ gốc, ");
                    reUpRs = 0;
                }
                try
                {
                    // Single quotes in the message are doubled so it fits inside the N'...'
                    // literal; T=2 and Op 'I' mark a create attempt.
                    sqlUpdate = "Insert Into EINVLog(B, ercode, reqdate, remark, T, cc, pos, Op, SysU, SysD) " +
                                "Values(" + batch + ",29," + WebUtils.SQLgetDate() + ", N'ERR|29| " + ex.Message.Replace("'", "''") +
                                "' ,2," + COMPANY + "," + POS + ",'I',"
                                + U + "," + WebUtils.SQLgetDate() + ")";
                    Boolean isUpNestedTrans = true;
                    String ref_fkey = "";
                    String output = "";
                    String OP = "I";
                    String logTab = "EINVLog";
                    long TrID = -1;
                    WebUtils.SQLExec(ref RS, ref sqlUpdate, ref isUpNestedTrans, ref ref_fkey, ref output, ref logTab,
                        ref TrID, ref OP);
                    sbLog.Append("(Đã ghi log vào EIvnLog)\r\n" + ex.ToString() + "\r\n");
                }
                catch
                {
                    reUpLog = 0;
                    sbLog.Append("(Chưa ghi log vào EIvnLog)\r\n" + ex.ToString() + "\r\n");
                }
                // Uses the same field order as createInvoiceVNPT's error result, so the parsing
                // below treats both alike.
                log = "ERR|29|" + ex.Message + "|" + invkey + "|" + reUpRs + "|" + reUpLog;
            }
            // "31" is the only result without pipes, so it is handled before splitting.
            if (log.Equals("31"))
            {
                return "<td><font color='orange'><b>" + "FAILED: " + 31 + "</b></font></td>" +
                        "<td>" + "Dữ liệu không đủ để tạo hoá đơn điện tử!" + "</td>";
            }

            // The field positions here depend on the shapes described for this method. A message
            // that itself contains '|' shifts the later fields.
            string[] returnVal = log.Split('|');
            // Success fields: 1 pattern, 2 serial, 3 number, 4 code (999), 5 an empty message, 6
            // invoice key, 7 and 8 the update and log flags. Only pattern, serial, number and key
            // are shown.
            if (returnVal[0] == "OKH")
            {
                string PATTERN = returnVal[1];
                string SERIAL = returnVal[2];
                string INV_NO = returnVal[3];
                string ERR_CODE = returnVal[4];
                string ERR_MSG = returnVal[5];
                string INVKEY = returnVal[6];
                int reUpRs = int.Parse(returnVal[7]);
                int reUpLog = int.Parse(returnVal[8]);
                log = "<td><font color='green'><b>Success</b></font></td>";
                log += "<td>" + PATTERN + "</td>";
                log += "<td>" + SERIAL + "</td>";
                log += "<td>" + INV_NO + "</td>";
                log += "<td>" + INVKEY + "</td>";

            }
            else
            {

                // Error fields: 1 code, 2 message, 3 key, 4 and 5 the update and log flags. Only
                // the code and message are shown.
                string ERR_CODE = returnVal[1];
                string ERR_MSG = returnVal[2];
                string INVKEY = returnVal[3];
                int UPRESULT = int.Parse(returnVal[4]);
                int UPLOG = int.Parse(returnVal[5]);
                log = "<td><font color='red'><b>" + "FAILED: " + ERR_CODE + "</b></font></td>";
                log += "<td>" + ERR_MSG + "</td>";

            }
            return log;

        }
        /// <summary>
        /// Runs the publish steps in sequence; skipToUpdate makes each later step stop once one
        /// fails. Steps: read the document rows, build the invoice XML, post it, then parse the
        /// reply into a document update. Apart from code 31, the method always tries to write that
        /// update and then one EINVLog row. errCode tracks the outcome: 30–33 for local failures,
        /// 35–38 for series and reply problems, 39 for anything else, the service's own code on
        /// rejection, and 999 on success.
        /// </summary>
        private String createInvoiceVNPT(String sqlCommand, String TrTab, string batch, StringBuilder sbLog)
        {
            int errCode = -1;
            int reUpRs = 1;
            int reUpLog = 1;
            String errString = "";
            String retVal = "";
            String sqlRs = "";
            String sqlUpdate = "";
            String invKey = "";
            String invId = "";
            // Becomes "OKH|pattern|serial|number" only on a successful publish; in every other
            // case the result starts with "ERRH".
            String tagIntRet = "ERRH";
            String CusCode = "";
            String Buyer = "";
            String CusName = "";
            String CusAddr = "";
            String CusPhone = "";
            String CusTaxCode = "";
            string paymentMethod = "";
            string vatVal = "";
            decimal vatValTemp;
            String rmKList = "";
            String InvDate = "";
            String RefType = "1";
            string CompanyName = "";
            string CompanyAddr = "";
            string PosCode = "";
            string POSA = "";
            string DocNo = "";
            string CompanyIc = "";
            string DocDate = "";
            string INVType = "";
            long dInvDate;

            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "***----------Tạo HDDT----------***\r\n");

            xmlCreate createXml = null;
            string PRODCODE = "";
            String PRODNAME = "";
            String PRODUNIT = "";
            String PRODQTY = "";
            String PRODPRICE = "";
            double amountInv = 0;
            String email = "";
            String AmountToWords = "";
            String amountNoVat = "";
            String vatAmount0 = "";
            String amount0 = "";
            String amount5 = "";
            String vatAmount5 = "";
            String amount10 = "";
            String vatAmount10 = "";
            List<Product> products = new List<Product>();
            String totalAmountInvStr = "0";
            String vatAmountInvStr = "0";
            String amountInvStr = "0";

            Invs invs = null;

            String cashierSysID = "";
            // Set by any failing step; later steps then skip, and only the update and log writes
            // still run.
            bool skipToUpdate = false;
            try
            {
                try
                {
                    // sqlCommand comes from the caller and must return one row per invoice line.
                    // Every row carries the header columns read below and a B column holding the
                    // batch; only the first row is used for header fields.
                    RS.Open(sqlCommand, Missing.Value, CursorTypeEnum.adOpenUnspecified,
                        LockTypeEnum.adLockUnspecified, -1);

                    if (!RS.EOF)
                    {
                        try
                        {
                            // If the WShift column is missing, reading it throws and the shift
                            // becomes empty instead of failing the invoice.
                            if (this.WSHIFT.ToUpper().Trim() == "GETFROMSQL")
                            {
                                try
                                {
                                    this.WSHIFT = !(RS.Fields["WShift"].Value is DBNull) ? RS.Fields["WShift"].Value.ToString() : "";
                                }
                                catch
                                {
                                    this.WSHIFT = "";
                                }
                            }
                            // The company prefix keeps codes distinct across companies. Example:
                            // COMPANY "12" and CusCode "A1" give "12.A1"; DocNo is prefixed the
                            // same way.
                            CusCode = !(RS.Fields["CusCode"].Value is DBNull) ? COMPANY + '.' + RS.Fields["CusCode"].Value.ToString() : "";
                            Buyer = !(RS.Fields["Buyer"].Value is DBNull) ? RS.Fields["Buyer"].Value.ToString() : "";
                            CusName = !(RS.Fields["CusName"].Value is DBNull) ? RS.Fields["CusName"].Value.ToString() : "";
                            CusAddr = !(RS.Fields["CusAddr"].Value is DBNull) ? RS.Fields["CusAddr"].Value.ToString() : "";
                            CusPhone = !(RS.Fields["CusPhone"].Value is DBNull) ? RS.Fields["CusPhone"].Value.ToString() : "";
                            CusTaxCode = !(RS.Fields["CusTaxCode"].Value is DBNull) ? RS.Fields["CusTaxCode"].Value.ToString() : "";
                            paymentMethod = !(RS.Fields["PAYMETHOD"].Value is DBNull) ? RS.Fields["PAYMETHOD"].Value.ToString() : "";
                            // vatVal is sent as text. "INVC" maps to -1, otherwise the percentage
                            // is rounded to a whole number, and NULL sends an empty value.
                            // Example: "10.00" gives "10". Math.Round on decimal rounds halves to
                            // even, so "7.5" gives "8" and "6.5" gives "6".
                            vatVal = RS.Fields["VatPerc"].Value is DBNull? "" : RS.Fields["VatPerc"].Value.ToString() == "INVC" ? "-1" : Math.Round(decimal.Parse(RS.Fields["VatPerc"].Value.ToString())).ToString() ;// -1: hàng không chịu thuế
                            // vatValTemp mirrors vatVal as a number so the rate bucket can be
                            // chosen below; -999 marks a NULL rate and matches no bucket.
                            vatValTemp = !(RS.Fields["VatPerc"].Value is DBNull) ? (RS.Fields["VatPerc"].Value.ToString() != "INVC" ? Math.Round(decimal.Parse(RS.Fields["VatPerc"].Value.ToString())) : -1) : -999;
                            rmKList = !(RS.Fields["Remarks"].Value is DBNull) ? RS.Fields["Remarks"].Value.ToString() : "";
                            InvDate = !(RS.Fields["InvDate"].Value is DBNull) ? WebUtils.DateTimeStrVN(RS.Fields["InvDate"].Value.ToString()) : "";
                            RefType = "1";
                            CompanyName = CompName;
                            CompanyAddr = CompAddr;
                            POSA = posName;

                            DocNo = !(RS.Fields["DocNo"].Value is DBNull) ? COMPANY + "." + RS.Fields["DocNo"].Value.ToString() : "";
                            CompanyIc = CompParent;
                            DocDate = !(RS.Fields["DocDate"].Value is DBNull) ? WebUtils.DateTimeStrVN(RS.Fields["DocDate"].Value.ToString()) : "";
                            INVType = !(RS.Fields["INVType"].Value is DBNull) ? RS.Fields["INVType"].Value.ToString() : "";
                            email = !(RS.Fields["email"].Value is DBNull) ? RS.Fields["email"].Value.ToString() : "";
                            PosCode = posC;
                            // The raw InvDate value must parse as a long because it is passed with
                            // the InvKey id to WebUtils.EINVEncode to form the key sent to the
                            // service. invId keeps the raw id for the WHERE clause of the later
                            // update.
                            dInvDate = !(RS.Fields["InvDate"].Value is DBNull) ? long.Parse(RS.Fields["InvDate"].Value.ToString()) : 0;
                            invKey = !(RS.Fields["InvKey"].Value is DBNull) ? WebUtils.EINVEncode(long.Parse(RS.Fields["InvKey"].Value.ToString()), dInvDate, COMPANY) : "";
                            // These overwrite the series fields on every call, so a value set by
                            // one document never leaks into the next.
                            einvPattern = !(RS.Fields["INVMaster"].Value is DBNull) ? RS.Fields["INVMaster"].Value.ToString() : "";
                            einvSeri = !(RS.Fields["Seri"].Value is DBNull) ? RS.Fields["Seri"].Value.ToString() : "";
                            einvExSeri = !(RS.Fields["SeriOp"].Value is DBNull) ? RS.Fields["SeriOp"].Value.ToString() : "";
                            invId = !(RS.Fields["InvKey"].Value is DBNull) ? RS.Fields["InvKey"].Value.ToString() : "";
                            cashierSysID = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lấy xong thông tin chung từ chứng từ EGAS\r\n");


                            Double amToWord = 0;
                            Double vatAmount = 0;


                            // Consumes consecutive rows while B still equals batch. Rows of
                            // another batch after them are left unread, and a first row from
                            // another batch yields no products.
                            while (!RS.EOF && batch == RS.Fields["B"].Value.ToString())
                            {

                                PRODCODE = !(RS.Fields["PCode"].Value is DBNull) ? RS.Fields["PCode"].Value.ToString() : "";
                                PRODNAME = !(RS.Fields["PName"].Value is DBNull) ? RS.Fields["PName"].Value.ToString() : "";
                                PRODUNIT = !(RS.Fields["PUnit"].Value is DBNull) ? RS.Fields["PUnit"].Value.ToString() : "";
                                PRODQTY = !(RS.Fields["Qty"].Value is DBNull) ? RS.Fields["Qty"].Value.ToString().Replace(",",".") : "";
                                PRODPRICE = !(RS.Fields["Price"].Value is DBNull) ? RS.Fields["Price"].Value.ToString().Replace(",", ".") : "";
                                // double.Parse uses the current culture, so a value that cannot be
                                // parsed lands in the catch below as code 30.
                                double amountInvInfo = !(RS.Fields["THHOA"].Value is DBNull) ? double.Parse(RS.Fields["THHOA"].Value.ToString()) : 0;
                                double vatAmountInfo = !(RS.Fields["TVAT"].Value is DBNull) ? double.Parse(RS.Fields["TVAT"].Value.ToString()) : 0;
                                double totalAmountInfo = !(RS.Fields["TTIEN"].Value is DBNull) ? double.Parse(RS.Fields["TTIEN"].Value.ToString()) : 0;
                                Product pro = new Product(PRODCODE, PRODNAME, PRODUNIT, PRODQTY, PRODPRICE, amountInvInfo.ToString().Replace(",", "."));
                                products.Add(pro);
                                // Line amounts (THHOA) are summed. TVAT and TTIEN are overwritten
                                // on each row, so only the last row's values survive. Example: two
                                // rows with THHOA 100 and 200 and TTIEN 330 on both give amountInv
                                // 300 and amToWord 330.
                                amToWord = totalAmountInfo;
                                amountInv += amountInvInfo;
                                vatAmount = vatAmountInfo;

                                RS.MoveNext();
                            }
                            // double.ToString follows the current culture; the comma replacement
                            // keeps a dot decimal separator in the request. Example: 1234,5
                            // becomes "1234.5".
                            totalAmountInvStr = amountInv.ToString().Replace(",", ".");
                            vatAmountInvStr = vatAmount.ToString().Replace(",", ".");
                            amountInvStr = amToWord.ToString().Replace(",", ".");

                            // The amount in words is built from the last row's total (TTIEN), not
                            // from the summed line amounts.
                            AmountToWords = WebUtils.numberToWord(amountInvStr);
                            // Only one bucket is filled, chosen by the document's single rate.
                            // Example: a rate of 5 sets amount5 and vatAmount5 and leaves the
                            // others empty. A rate such as 8, or NULL (-999), fills none.
                            if (vatValTemp == -1)
                            {
                                amountNoVat = totalAmountInvStr;
                            }
                            else if (vatValTemp == 0)
                            {
                                amount0 = totalAmountInvStr;
                                vatAmount0 = vatAmountInvStr;
                            }
                            else if (vatValTemp == 5)
                            {
                                amount5 = totalAmountInvStr;
                                vatAmount5 = vatAmountInvStr;
                            }
                            else if (vatValTemp == 10)
                            {
                                amount10 = totalAmountInvStr;
                                vatAmount10 = vatAmountInvStr;
                            }

                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lấy xong thông tin hàng hóa từ chứng từ EGAS\r\n");
                        }
                        catch (Exception ex)
                        {
                            // Any failure while reading fields or parsing numbers becomes code 30.
                            // The new exception goes to the catch right after, which keeps the 30.
                            errCode = 30;
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lỗi xử lý dữ liệu lấy từ chứng từ EGAS\r\n" + ex.StackTrace + "\r\n");
                            throw new Exception("Lỗi xử lý dữ liệu lấy từ chứng từ EGAS");
                        }
                    }
                    else
                    {
                        // An empty result is code 31. This code skips the document update; the log
                        // insert still runs, and the method returns "31".
                        errCode = 31;
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Không lấy được dữ liệu từ chứng từ EGAS (Select không ra dữ liệu)\r\n");
                        throw new Exception("Không lấy được dữ liệu từ chứng từ EGAS");
                    }
                }
                catch (Exception ex)
                {
                    // Codes 30 and 31 keep their own messages. A failure in RS.Open itself still
                    // has errCode -1, which gets a query-failure message and becomes 31, so it
                    // follows the no-data path.
                    errString = errCode == 30 || errCode == 31 ? ex.Message : "Lỗi truy vấn dữ liệu chứng từ EGAS";
                    // Any code other than 30 becomes 31 here, so after this catch only 30 or 31
                    // remain.
                    errCode = errCode == 30 ? 30 : 31;
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Không lấy được dữ liệu từ chứng từ EGAS\r\n" + ex + "\r\n");
                    sqlUpdate = getSqlUpdate(TrTab, batch, RS);
                    invKey = getInvKey(TrTab, batch, RS);
                    skipToUpdate = true;
                }
                finally
                {
                    // Runs before the XML step, so the Recordset is free for the later series
                    // lookup and SQLExec calls.
                    if (RS.State != ObjectStateEnum.adStateClosed)
                    {
                        RS.Close();
                    }
                }

                // Every field gathered above is handed to Invs/Invoice as text, in the order of
                // the Invoice constructor's parameters. The inline comments name the ones whose
                // meaning is not obvious from the variable.
                if (!skipToUpdate)
                {
                    try
                    {
                        invs = new Invs(invKey, new Invoice(
                            CusCode,//Ma khach
                            Buyer,//Nguoi mua
                            CusName,//Ten khach
                            CusAddr,//Dia chi
                            CusPhone,//Sdt
                            CusTaxCode,//MST
                            paymentMethod,
                            products,//Ds mat hang
                            totalAmountInvStr,
                            vatVal,
                            vatAmountInvStr,//tien vat
                            amountInvStr,
                            AmountToWords,
                            rmKList,//Ghi chu
                            InvDate,
                            RefType,
                            CompanyName,//TEN CONG TY
                            CompanyAddr,//DIA CHI CONG TY
                            POSA,//TEN SHOP
                            DocNo,//SOT
                            CompanyIc,//DON VI CAP TREN
                            DocDate,//NGAY SOT
                            INVType,//LOAI HD
                            WSHIFT,//MDV
                            email,//MAIL
                            PosCode,//MA SHOP
                            amountNoVat,
                            vatAmount0,
                            amount0,
                            amount5,
                            vatAmount5,
                            amount10,
                            vatAmount10
                            ));

                        // The literal "0" is passed unchanged as the last argument of xmlCreate.
                        createXml = new xmlCreate(acctN, acctP, invs, usrN, usrP, einvPattern, einvSeri, "0");
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Tạo xml thành công\r\n");
                    }
                    catch (Exception ex)
                    {
                        errCode = 32;
                        errString = "Lỗi tạo dữ liệu xml cho HĐĐT";
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Không tạo được xml\r\n" + ex + "\r\n");
                        sqlUpdate = getSqlUpdate(TrTab, batch, RS);
                        skipToUpdate = true;
                    }
                }

                if (!skipToUpdate)
                {
                    try
                    {
                        String xmlPostData = createXml.getCreateParams();

                        // Retries only while the reply is empty. An exception from CallWebService
                        // ends the loop at once and becomes code 33; errString may be filled by
                        // the call, but it is not checked here.
                        int tmpCnt = timeCnt;
                        while (tmpCnt-- > 0 && retVal == "")
                        {
                            retVal = WebUtils.CallWebService(ref endPointPublish, ref xmlns, ref createFunc, ref xmlPostData, timeOut, ref errString, sbLog);
                        }
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "POST HDDT thành công\r\n");
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chuỗi web service trả về: " + retVal + "\r\n");
                    }
                    catch (Exception ex)
                    {
                        errCode = 33;
                        errString = "Lỗi trong quá trình POST HĐĐT";
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Không POST được HDDT\r\n" + ex + "\r\n");
                        sqlUpdate = getSqlUpdate(TrTab, batch, RS);
                        skipToUpdate = true;
                    }
                }

                // Reached only after a post attempt. An empty reply after all retries goes to the
                // else branch as code 38 and marks the document with U4=3.
                if (!skipToUpdate)
                {
                    if (retVal != "")
                    {
                        // The reply is split on ':' to separate the status word from its payload,
                        // so only the text before the next colon ends up in retArray[1].
                        string[] retArray = retVal.Split(':');
                        int u4 = 3;
                        // A success payload is read as "pattern;serial-key_number_date". Example:
                        // "OK:P1;S1-K9_15_D" gives pattern P1, serial S1, key K9, number 15 and
                        // date D. The date is converted with VNPTDate2AyDate and DateParse, and
                        // the number is formatted to einvLength.
                        if (retArray[0].Equals("OK"))
                        {
                            string[] retParts = retArray[1].Split('-');
                            string[] retPatternSerial = retParts[0].Split(';');
                            string[] retInvInfo = retParts[1].Split('_');
                            string publishDate = retInvInfo[2];
                            string convertStr = WebUtils.VNPTDate2AyDate(ref publishDate);
                            long convert = WebUtils.DateParse(ref convertStr);
                            string serial = retPatternSerial[1];
                            string eInvNo = WebUtils.EInvNumber(retInvInfo[1], einvLength);
                            string retInvKey = retInvInfo[0];
                            string pattern = retPatternSerial[0];
                            sqlUpdate = "Update " + TrTab + " Set U4=0, i11=N'" + serial + "', i12=N'" + eInvNo + "', i5=" + convert + ", i17=N'" + pattern + "', i19=N'" + retInvKey + "' Where I In (" + invId + ")";
                            // This reports the pattern read from the document (einvPattern), while
                            // the update above stores the pattern returned in the reply.
                            tagIntRet = "OKH|" + einvPattern + "|" + retPatternSerial[1] + "|" + eInvNo;
                            errCode = 999;
                            errString = "";
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Xử lý dữ liệu khi tạo thành công. Tạo xong câu lệnh update\r\n");
                        }
                        else
                        {
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Xử lý khi lỗi trả về\r\n");
                            // Takes the number before the first space of the error payload.
                            // Example: "ERR:20 text" gives 20. If that token is not an integer,
                            // TryParse sets errCode to 0.
                            int.TryParse(retArray[1].Split(' ')[0], out errCode);
                            switch (errCode)
                            {
                                case -1:
                                    errString = "Lỗi khi gửi yêu cầu tới Web Service. Kiểm tra lại URL service, thông tin xác thực (User/password)";
                                    break;
                                case 0:
                                    errString = "Lỗi kết nối gateway.";
                                    break;
                                case 1:
                                    errString = "Tài khoản đăng nhập sai hoặc không có quyền.";
                                    break;
                                case 3:
                                    errString = "Lỗi dữ liệu, định dạng xml không đúng.";
                                    break;
                                case 5:
                                    errString = "Không phát hành được hóa đơn. (Kiểm tra dữ liệu gửi lên web service)";
                                    break;
                                case 6:
                                    errString = "Dải hóa đơn không đủ để phát hành theo lô gửi.";
                                    break;
                                case 7:
                                    errString = "User name không phù hợp, không tìm thấy company tương ứng cho user.";
                                    break;
                                case 10:
                                    errString = "Lô có số hóa đơn vượt quá số lượng cho phép (5000 hóa đơn).";
                                    break;
                                case 13:
                                    errString = "FKey tạo hóa đơn bị trùng.";
                                    break;
                                case 20:
                                    errString = "Dải hóa đơn (theo pattern và serial) đăng ký không tồn tại. Kiểm tra lại Seri và Pattern";
                                    break;
                                case 22:
                                    errString = "Lỗi ngày giao dịch lớn hơn ngày ký số hoá đơn.";
                                    // Code 22 is the only code that stores its own value in U4;
                                    // every other rejection stores 3.
                                    u4 = 22;
                                    break;
                            }

                            // Code 21 triggers a series switch for later invoices; this invoice is
                            // still marked as an error by the update below and is not resent here.
                            if (errCode == 21)
                            {
                                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Dải seri hết. Xử lý chuyển dải\r\n");
                                String tEInvSeri = "";
                                try
                                {
                                    // The backup series is the VAR2 column of an EINVSign row with
                                    // T=1 whose C equals the current series. No row, or a NULL
                                    // VAR2, leaves tEInvSeri empty, which becomes code 37.
                                    sqlRs =
                                        "Select * From EINVSign Where Coalesce(T,0)=1 And C='" +
                                        einvSeri + "'";
                                    RS.Open(sqlRs, Missing.Value, CursorTypeEnum.adOpenUnspecified,
                                        LockTypeEnum.adLockUnspecified, -1);
                                    tEInvSeri = !RS.EOF
                                        ? (!(RS.Fields["VAR2"].Value is DBNull) ? RS.Fields["VAR2"].Value.ToString() : "")
                                        : "";
                                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + (tEInvSeri == "" ? "Không có dải seri dự phòng\r\n" : "Lấy dải seri dự phòng thành công\r\n"));
                                }
                                catch (Exception e)
                                {
                                    errCode = 35;
                                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lỗi khi lấy dải seri dự phòng\r\n" + e + "\r\n");
                                    errString = "Lỗi khi lấy dải seri dự phòng";
                                }
                                finally
                                {
                                    if (RS.State != ObjectStateEnum.adStateClosed)
                                    {
                                        RS.Close();
                                    }
                                }

                                // After a successful switch errCode stays 21, so the log row
                                // records the exhausted series while EINVSeri already points at
                                // the backup.
                                if (errCode != 35)
                                {
                                    if (tEInvSeri != "")
                                    {
                                        // Repoints this shop's EINVSeri row for the current
                                        // pattern from the used-up series to the backup. A failure
                                        // here becomes code 36.
                                        String seriUpdate = "Update EINVSeri Set C='" + tEInvSeri +
                                                          "' Where C='" + einvSeri + "' And N='"
                                                          + einvPattern + "' And POS=" + POS;
                                        Boolean isUpNestedTrans = true;
                                        String ref_fkey = "";
                                        String output = "";
                                        String OP = "U";
                                        String seriTab = "EINVSeri";
                                        long TrID = -1;
                                        try
                                        {
                                            WebUtils.SQLExec(ref RS, ref seriUpdate, ref isUpNestedTrans, ref ref_fkey, ref output,
                                                ref seriTab, ref TrID, ref OP);
                                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chuyển dải dự phòng thành công\r\n");
                                        }
                                        catch (Exception e)
                                        {
                                            errCode = 36;
                                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lỗi khi chuyển dải seri dự phòng\r\n" + e + "\r\n");
                                            errString = "Lỗi khi chuyển dải dự phòng. Thông báo VPCTY.";
                                        }
                                    }
                                    else
                                    {
                                        errCode = 37;
                                        errString = "Chưa có khai báo dải dự phòng. Thông báo lại VPCTY.";
                                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chưa có khai báo dải dự phòng\r\n");
                                    }
                                }

                            }
                            // All rejection paths share this error mark: i11 'EINVERROR', i12 the
                            // cashier value from column N, plus the document pattern and the
                            // locally encoded key.
                            sqlUpdate = "Update " + TrTab + " Set U4=" + u4 + ",i11='EINVERROR',i12='" + cashierSysID + "', i17 =N'" + einvPattern + "', i19=N'" + invKey + "' Where I In (" + invId + ")";
                        }
                    }
                    else
                    {
                        // Reached when every attempt returned an empty string without throwing,
                        // including the case where timeCnt is 0 and no call was made.
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Không có dữ liệu truy vấn trả về\r\n");
                        sqlUpdate = "Update " + TrTab + " Set U4=3, i11=N'EINVERROR',i12=N'" + cashierSysID +
                                    "', i17 =N'" + einvPattern + "', i19=N'" + invKey + "' Where I In (" + invId + ")";
                        errString = "Không nhận được phản hồi từ E-Invoice server.";
                        errCode = 38;
                    }
                }

                // Code 31 means the document row could not be identified, so no update is
                // attempted.
                if (errCode == 31)
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Không xử lý do không lấy được dữ liệu\r\n");
                }
                else
                {
                    try
                    {
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Update ngược vào chứng từ gốc\r\n");
                        Boolean isUpNestedTrans = true;
                        String ref_fkey = "TRX_SEQ";
                        String output = "";
                        String OP = "U";
                        // Unlike the other SQLExec calls here, this one passes "TRX_SEQ" as
                        // ref_fkey, along with the batch as transaction id.
                        long TrID = long.Parse(batch);
                        WebUtils.SQLExec(ref RS, ref sqlUpdate, ref isUpNestedTrans, ref ref_fkey, ref output, ref TrTab, ref TrID, ref OP);
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Update vào chứng từ gốc thành công\r\n");
                    }
                    catch (Exception e)
                    {
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lỗi khi update vào chứng từ gốc\r\n" + e + "\r\n" + sqlUpdate + "\r\n");
                        reUpRs = 0;
                    }
                    finally
                    {
                        if (RS.State != ObjectStateEnum.adStateClosed)
                        {
                            RS.Close();
                        }
                    }
                }

                // Runs for every code, 31 included, so each create attempt leaves one EINVLog row;
                // a failed insert only sets reUpLog to 0.
                try
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Tạo bản ghi log vào EInvLog\r\n");
                    // The remark joins tagIntRet and errCode with no separator between them, then
                    // '|' and the escaped message. Example: "ERRH" with 33 gives "ERRH33|...".
                    sqlUpdate = "Insert Into EINVLog(B, ercode, reqdate, remark, T, cc, pos, Op, SysU, SysD) " +
                                "Values(" + batch + "," + errCode + "," + WebUtils.SQLgetDate() + ", N'" + tagIntRet + errCode + "|" + errString.Replace("'", "''") +
                                "' ,2," + COMPANY + "," + POS + ",'I'," + U + "," + WebUtils.SQLgetDate() + ")";

                    Boolean isUpNestedTrans = true;
                    String ref_fkey = "";
                    String output = "";
                    String OP = "I";
                    String logTab = "EINVLog";
                    long TrID = -1;
                    WebUtils.SQLExec(ref RS, ref sqlUpdate, ref isUpNestedTrans, ref ref_fkey, ref output, ref logTab, ref TrID, ref OP);
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Ghi log thành công vào EInv\r\n");
                }
                catch (Exception e)
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lỗi khi ghi log vào EInvLog\r\n" + e + "\r\n" + sqlUpdate + "\r\n");
                    reUpLog = 0;
                }
                finally
                {
                    if (RS.State != ObjectStateEnum.adStateClosed)
                    {
                        RS.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Code 31 returns at once here, skipping the fallback update.
                if (errCode == 31)
                {
                    return "31";
                }
                errCode = 39;
                errString = "Phát sinh lỗi khác";
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lỗi phát sinh khác trong qua trình xử lý HDDT\r\n" + ex + "\r\n");
                try
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Update ngược vào chứng từ gốc\r\n");
                    Boolean isUpNestedTrans = true;
                    String ref_fkey = "";
                    String output = "";
                    String OP = "U";
                    long TrID = long.Parse(batch);
                    // The fallback update matches rows by batch and the ET, Fin and i14 filters
                    // instead of by invId, because invId may never have been read. Both helpers
                    // open the shared Recordset, so they need it closed at this point.
                    sqlUpdate = "Update " + TrTab + " Set U4=3, i11='EINVERROR',i12='" + cashierSysID + "', i17 =N'"
                                + getEinvPattern(TrTab, batch, RS) + "', i19=N'" + getInvKey(TrTab, batch, RS) +
                                "' WHERE B=" + batch + " And ET=3 And Fin=1 And i14 is not null";

                    WebUtils.SQLExec(ref RS, ref sqlUpdate, ref isUpNestedTrans, ref ref_fkey, ref output,
                        ref TrTab, ref TrID, ref OP);
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Update vào chứng từ gốc thành công\r\n");
                }
                catch (Exception e)
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Lỗi khi update vào chứng từ gốc\r\n" + e + "\r\n" + sqlUpdate + "\r\n");
                    reUpRs = 0;
                }
                finally
                {
                    if (RS.State != ObjectStateEnum.adStateClosed)
                    {
                        RS.Close();
                    }
                }
            }
            finally
            {
                if (RS.State != ObjectStateEnum.adStateClosed)
                {
                    RS.Close();
                }
            }

            // A code-31 result is signalled by the bare "31" rather than the pipe format, matching
            // the check at the start of CreateInvoice's parsing.
            if (errCode == 31)
            {
                return "31";
            }

            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Soát lại - ErrCode:" + errCode + ", ErrMsg:" + errString + "  \r\n");
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chuỗi trả về từ tạo HDDT: " + tagIntRet + "|" + errCode + "|" + errString + "|" + invKey + "|" + reUpRs + "|" + reUpLog + "  \r\n");
            // Error shape: "ERRH|33|message|key|1|1". On success tagIntRet already holds four
            // fields, so the result has nine.
            return tagIntRet + "|" + errCode + "|" + errString + "|" + invKey + "|" + reUpRs + "|" + reUpLog;
        }
        /// <summary>
        /// Returns "status|serial|number|publishDate|cancelDate|message". Status 1 means current, 5
        /// cancelled and 0 not found. The other codes are failures: 10 no document row, 6 send
        /// error, 4 service error, 3 empty reply, 7 exception, 2 any other status. When a row
        /// exists, trID and invKey are set for the caller; cancelEinv relies on both.
        /// </summary>
        public String checkEinv(String batch, String trTab, ref long trID, ref String invKey, StringBuilder sbLog)
        {
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                         "***----------Kiểm tra HDDT có tồn tại không----------***\r\n");

            try
            {
                if (exception != null)
                {
                    throw exception;
                }
                String sqlString = "Select I, D, i11, U4 from " + trTab + " Where ET=3 And Coalesce(U4,-1)>=0 And Fin=1 And i14 Is Not Null And B=" + batch;
                RS.Open(sqlString, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                long id = 0;
                if (!RS.EOF)
                {
                    id = !(RS.Fields["I"].Value is DBNull) ? long.Parse(RS.Fields["I"].Value.ToString()) : 0;
                    long ayDate = !(RS.Fields["D"].Value is DBNull) ? long.Parse(RS.Fields["D"].Value.ToString()) : 0;
                    invKey = WebUtils.EINVEncode(id, ayDate, COMPANY);
                    trID = id;
                }
                else
                {
                    return "10|||||Không có chứng từ trong bảng " + trTab;
                }



                // Only the encoded key and user credentials go into the lookup request; account
                // credentials are not sent.
                xmlCheck checkXml = new xmlCheck(invKey, usrN, usrP);

                String postDataString = checkXml.getCheckParams();
                String retVal = "";
                String errString = "";
                int tmpCnt = timeCnt;
                // Same retry rule as publishing: up to timeCnt attempts while the reply is empty.
                while (tmpCnt-- > 0 && retVal == "")
                {
                    retVal = WebUtils.CallWebService(ref endPointCheck, ref xmlns, ref checkInvFunc, ref postDataString, timeOut, ref errString, sbLog);
                }
                // A non-empty errString after the retries wins over any reply received, and the
                // result is status 6.
                if (errString != "")
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                         "Lỗi khi gửi dữ liệu lên web service: \r\n" + errString + "\r\n");
                    return "6|||||Lỗi khi gửi dữ liệu tra cứu HĐ lên web service: " + errString;
                }
                else
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                         "Dữ liệu web service trả về: \r\n" + System.Web.HttpUtility.HtmlDecode(retVal) + "\r\n");
                }

                // The reply is HTML-decoded before parsing; the substring test below throws for
                // replies shorter than three characters, which ends as status 7.
                if (retVal != "")
                {
                    retVal = HttpUtility.HtmlDecode(retVal);
                    // Any reply not starting with "ERR" is searched for serial, invNum, status,
                    // publishDate and CancelDate values through WebUtils.ExtractToken. An empty
                    // invNum means the invoice does not exist.
                    if (retVal.Substring(0, 3) != "ERR")
                    {
                        string serialKey = "serial";
                        string invNumKey = "invNum";
                        string serial = WebUtils.ExtractToken(ref retVal, ref serialKey);
                        string invNum = WebUtils.ExtractToken(ref retVal, ref invNumKey);
                        if (invNum != "")
                        {

                            String statusKey = "status";
                            // int.Parse throws when the status value is missing or not a number,
                            // which ends as status 7.
                            int status = int.Parse(WebUtils.ExtractToken(ref retVal, ref statusKey));

                            String pubDateKey = "publishDate";
                            String pubDate = WebUtils.ExtractToken(ref retVal, ref pubDateKey);
                            string convert = WebUtils.VNPTDate2AyDate(ref pubDate);
                            long pubDateL = WebUtils.DateParse(ref convert);

                            String cancelDateKey = "CancelDate";
                            String cancelDate = WebUtils.ExtractToken(ref retVal, ref cancelDateKey);
                            string convert2 = WebUtils.VNPTDate2AyDate(ref cancelDate);
                            long cancelDateL = WebUtils.DateParse(ref convert2);
                            // Both dates are converted to longs through VNPTDate2AyDate and
                            // DateParse. cancelEinv copies these values straight into the document
                            // update.
                            switch (status)
                            {
                                case 1:
                                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                                                 "Hóa đơn đang hiện hành.\r\n");
                                    return "1|" + serial + "|" + invNum + "|" + pubDateL + "||Hóa đơn đang hiện hành.";
                                case 5:
                                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                                                 "Hóa đơn đã hủy.\r\n");
                                    return "5|" + serial + "|" + invNum + "|" + pubDateL + "|" + cancelDateL + "|Hóa đơn đã hủy.";
                            }
                        }
                        else
                        {
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                                         "Hóa đơn không tồn tại.\r\n");
                            // Status 0 tells cancelEinv to clear U4 rather than send a cancel
                            // request.
                            return "0|||||Hóa đơn không tồn tại";
                        }

                    }
                    else
                    {
                        // Expects "ERR:n"; int.Parse on the part after the colon throws on any
                        // other form, and that ends as status 7.
                        String[] errArr = retVal.Split(':');
                        String errMsg = WebUtils.GetErrMsg(int.Parse(errArr[1]));
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                                     "Xảy ra lỗi khi kiểm tra hóa đơn: " + errMsg + "\r\n");
                        return "4|||||Web service trả về lỗi khi kiểm tra hóa đơn: " + errMsg;
                    }
                }
                else
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                                 "Quá thời gian xử lý.\r\n");
                    // Status 3 covers an empty reply with no send error.
                    return "3|||||Quá thời gian xử lý.";
                }
            }
            catch (Exception ex)
            {
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " +
                             "Lỗi khi lấy thông tin hóa đơn từ web service.\r\n" + ex + "\r\n");
                return "7|||||Lỗi khi lấy thông tin hóa đơn từ web service.";
            }
            finally
            {
                if (RS.State != ObjectStateEnum.adStateClosed)
                {
                    RS.Close();
                }
            }

            // Reached only when an invoice was found whose status is neither 1 nor 5.
            return "2|||||Không kiểm tra được hóa đơn.";
        }
        /// <summary>
        /// Cancels in two phases: checkEinv decides what to do, then the document row (I = trID)
        /// gets an update and EINVLog gets an insert with Op 'D'. The result is green HTML when
        /// errString is "OK". Codes 0, 3, 4 and 9 give red HTML; any other code returns the raw
        /// "status|code|message|rs|log" text.
        /// </summary>
        public String cancelEinv(String batch, String TrTab, String noteHuy, StringBuilder sbLog)
        {
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "***----------Hủy HDDT----------***\r\n");
            long trID = 0;
            String invKey = "";
            // Fills trID and invKey through the ref parameters. When no document row exists, trID
            // stays 0 and the update below targets I In (0).
            String checkStr = checkEinv(batch, TrTab, ref trID, ref invKey, sbLog);
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chuỗi kiểm tra HĐ: " + checkStr + "\r\n");
            String[] cancelArray = checkStr.Split('|');

            String retVal = "";
            String updateString = "";
            String retStr = "";
            String errString = "ERR";
            int errCode = 11;
            // The first field of the check result becomes the code that selects the branch. If it
            // does not parse, TryParse leaves 0, the not-found branch.
            int.TryParse(cancelArray[0], out errCode);
            switch (errCode)
            {
                // Clearing U4 lets the document be published again.
                case 0:
                    updateString = "u4=NULL";
                    retStr = "Hóa đơn điện tử không tồn tại.";
                    break;

                // Only a current invoice is cancelled remotely. Serial, number and publish date
                // come from the check result and are written back on success.
                case 1:
                    String serial = cancelArray[1];
                    String invNum = cancelArray[2];
                    String pubDate = cancelArray[3];
                    xmlCancel cancelXml = new xmlCancel(acctN, acctP, invKey, usrN, usrP, noteHuy);
                    String postDataString = cancelXml.getCancelParams();
                    int tmpCnt = timeCnt;
                    String errString2 = "";
                    // Same retry rule as the other calls. A send error (errString2) takes
                    // precedence and gives code 12.
                    while (tmpCnt-- > 0 && retVal == "")
                    {
                        retVal = WebUtils.CallWebService(ref endPointCancel, ref xmlns, ref cancelFunc, ref postDataString, timeOut, ref errString2, sbLog);
                    }
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chuỗi dữ liệu hủy hóa đơn web service trả về: " + retVal + "\r\n");
                    if (errString2 != "")
                    {
                        retStr = "Lỗi khi gửi dữ liệu hủy HĐ lên web service.";
                        updateString = "u4=-3";
                        errCode = 12;
                    }
                    else if (retVal != "")
                    {
                        // A reply starting with "OK" carries the cancel date after the first
                        // colon. On success errCode stays 1 and errString becomes "OK".
                        if (retVal.Substring(0, 2) == "OK")
                        {
                            String cancelDate = retVal.Split(':')[1];
                            string convert = WebUtils.VNPTDate2AyDate(ref cancelDate);
                            long cancelDateL = WebUtils.DateParse(ref convert);
                            // U4=0 with i6 holding the cancel date marks the row as cancelled; i5
                            // receives the publish date already converted by checkEinv.
                            updateString = "u4=0, i11='" + serial + "', i12='" + invNum + "', i5=" + pubDate
                                           + ", i6=" + cancelDateL;
                            retStr = "Hủy hóa đơn điện tử thành công.";
                            errString = "OK";
                        }
                        else
                        {
                            retStr = "Kiểm tra lại xử lý sự cố. " + retVal;
                            updateString = "u4=-3";
                            errCode = 9;
                        }
                    }
                    else
                    {
                        retStr = "Quá thời gian xử lý.";
                        updateString = "u4=-3";

                        errCode = 3;
                    }
                    break;

                // Already cancelled remotely: the document is brought in line with the service's
                // values without sending a new request.
                case 5:
                    retStr = "Hóa đơn điện tử đã hủy.";
                    String upserial = cancelArray[1];
                    String upnum = cancelArray[2];
                    String upPubDate = cancelArray[3];
                    String upCancelDate = cancelArray[4];
                    updateString = "u4=0, i11='" + upserial + "', i12='" + upnum + "', i5=" + upPubDate + ", i6="
                                   + upCancelDate + "";
                    errString = "OK";
                    break;
                // These failure codes reuse checkEinv's message at index 5, which every checkEinv
                // result fills, and mark the row with U4=-3.
                case 2:
                case 3:
                case 4:
                case 6:
                case 7:
                case 10:
                    retStr = cancelArray[5];
                    updateString = "u4=-3";
                    break;
                case 11:
                    retStr = "Lỗi khi check HĐ.";
                    updateString = "u4=-3";
                    break;
            }

            int reUpRs = 1;
            int reUpLog = 1;

            try
            {
                // updateString is a SET fragment chosen above. It stays empty for a code no case
                // handles, and the statement then has nothing after SET.
                String sql = "Update " + TrTab + " Set " + updateString + " Where I In (" + trID + ")";
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chuỗi SQL update: " + sql + "\r\n");
                Boolean isUpNestedTrans = true;
                String ref_fkey = "";
                String output = "";
                String OP = "U";
                long TrID = -1;
                WebUtils.SQLExec(ref RS, ref sql, ref isUpNestedTrans, ref ref_fkey, ref output, ref TrTab, ref TrID, ref OP);
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Update thành công.\r\n");
            }
            catch (Exception e)
            {
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Update thất bại\r\n" + e + "\r\n");
                reUpRs = 0;
            }


            try
            {
                // The log remark is "status|code|message", escaped for the N'...' literal.
                String updateLog = errString + "|" + errCode + "|" + retStr;

                String sql = "Insert Into EINVLog(B, ercode, reqdate, remark, T, cc, pos, Op, SysU, SysD) "
                             + " Values(" + batch + "," + errCode + "," + WebUtils.SQLgetDate() + ",N'" + updateLog.Replace("'", "''") + "', 2,"
                             + COMPANY + "," + POS + ",'D'," + U + "," + WebUtils.SQLgetDate() + ")";
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chuỗi SQL insert: " + sql + "\r\n");
                Boolean isUpNestedTrans = true;
                String ref_fkey = "";
                String output = "";
                String OP = "I";
                String logTab = "EINVLog";
                long TrID = -1;
                WebUtils.SQLExec(ref RS, ref sql, ref isUpNestedTrans, ref ref_fkey, ref output, ref logTab, ref TrID, ref OP);
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Insert thành công.\r\n");
            }
            catch (Exception e)
            {
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Insert thất bại\r\n" + e + "\r\n");
                reUpLog = 0;
            }

            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z") + " >> " + "Chuỗi trả về khi hủy HĐ: " + errString + "|" + errCode + "|" + retStr + "|" + reUpRs + "|" + reUpLog + "" +
                         "\r\n");
            // The pipe string is split again to pick the display. short.Parse relies on errCode
            // being the second field, which a '|' inside errString would shift.
            String allinfo = errString + "|" + errCode + "|" + retStr + "|" + reUpRs + "|" + reUpLog + "";
            String[] parseTmp = allinfo.Split('|');
            string returnStatus = parseTmp[0];
            short returnCode = short.Parse(parseTmp[1]);
            string returnMsg = parseTmp[2];
            // A cancel counts as successful both when the request succeeded now (code 1) and when
            // the invoice was already cancelled (code 5).
            if (returnStatus == "OK")
            {
                allinfo = "<br><font color='green'><b>" + returnMsg + "<b></font>";
            }
            else
            {
                // Codes outside 0, 3, 4 and 9 fall through, and the unformatted pipe string is
                // returned as is.
                if (returnCode == 0 || returnCode == 3 || returnCode == 4 ||
                    returnCode == 9)
                {
                    allinfo = "<br><font color='red'><b>" + returnCode + "|" + returnMsg + "<b></font>";
                }
            }
            return allinfo;
        }
        /// <summary>
        /// Marks the batch's rows as waiting for creation with U4=-100, using its own Recordset on
        /// the given connection. It covers finished type-3 rows whose WaterClass starts with '333'
        /// and unfinished type-9 rows with T='T1'. listTT is inserted into IN (...), so it must be
        /// a comma-separated list of SQL literals. The result is an HTML div.
        /// </summary>
        public static string waitForCreationEINV(ADODB.Connection conn, string TrTab, string batch, string listTT)
        {
            ADODB.Recordset rs = new Recordset();
            rs.ActiveConnection = conn;
            // The batch is also parsed as the transaction id below, so a non-numeric batch lands
            // in the catch and returns the red message.
            string sqlUpdate = "Update " + TrTab + " Set U4=-100 Where ((ET=3 And Fin=1 And Left(WaterClass,3)='333') Or (ET=9 And Fin=0 And T='T1')) And B=" + batch + " And T in (" + listTT + ")";
            try
            {
                Boolean isUpNestedTrans = true;
                String ref_fkey = "";
                String output = "";
                String OP = "U";
                long TrID = long.Parse(batch);
                WebUtils.SQLExec(ref rs, ref sqlUpdate, ref isUpNestedTrans, ref ref_fkey, ref output, ref TrTab, ref TrID, ref OP);
                return "<div id='einv_err'><font color='green'>Đã cập nhật trạng thái chờ tạo.</font><br/></div>";

            }
            catch (Exception ex)
            {
                return "<div id='einv_err'><font color='red'>Lưu trạng thái chờ tạo không thành công! " + ex.ToString() + "</font><br/></div>";
            }
            finally
            {
                if (rs.State != ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
            }
        }

        private String getInvKey(String TrTab, String batch, Recordset RS)
        {
            string invkey = "";
            long invDate = 0;
            try
            {

                // The DstID filter limits the lookup to the current shop.
                string sql = "Select I INVKEY, i2 INVDATE From " + TrTab + " Where ET=3 And i14 is not null And Fin=1 And B=" + batch + " And DstID=" + POS;

                RS.Open(sql, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                if (!RS.EOF)
                {
                    invDate = !(RS.Fields["INVDATE"].Value is DBNull) ? long.Parse(RS.Fields["INVDATE"].Value.ToString()) : 0;
                    invkey = !(RS.Fields["INVKEY"].Value is DBNull) ? WebUtils.EINVEncode(long.Parse(RS.Fields["INVKEY"].Value.ToString()), invDate, COMPANY) : "";
                }
                else
                {
                    // Throwing here only jumps to the empty catch, so a missing row and a query
                    // error both return "".
                    throw new Exception();

                }
            }
            catch
            {
            }
            finally
            {
                if (RS.State != ObjectStateEnum.adStateClosed)
                {
                    RS.Close();
                }
            }
            return invkey;
        }
        /// <summary>
        /// Builds the standard error mark (U4=3, i11 'EINVERROR', i12 cashier value from N, pattern
        /// and key) for the batch's row. It runs getInvKey and getEinvPattern first, and each of
        /// them opens and closes the Recordset passed in. Returns "" when the row cannot be read.
        /// </summary>
        private String getSqlUpdate(String TrTab, String batch, Recordset RS)
        {
            string sqlUpdate = "";
            String I = "";
            String cashierSysID = "";
            string invkey = getInvKey(TrTab, batch, RS);
            string pattern = getEinvPattern(TrTab, batch, RS);
            try
            {

                // Same row filter as getInvKey, so the key and the updated row refer to the same
                // document when the query returns rows in a stable order.
                string sql = "Select I, N, i2 INVDATE From " + TrTab + " Where ET=3 And i14 is not null And Fin=1 And B=" + batch + " And DstID=" + POS;

                RS.Open(sql, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                if (!RS.EOF)
                {
                    cashierSysID = !(RS.Fields["N"].Value is DBNull) ? RS.Fields["N"].Value.ToString() : "";
                    if (!(RS.Fields["INVDATE"].Value is DBNull))
                    {
                        long invDate = long.Parse(RS.Fields["INVDATE"].Value.ToString());
                    }
                    I = !(RS.Fields["I"].Value is DBNull) ? RS.Fields["I"].Value.ToString() : "";
                    sqlUpdate = "Update " + TrTab + " Set U4=3, i11=N'EINVERROR', i12=N'" + cashierSysID + "', i17 =N'" + pattern + "', i19=N'" + invkey + "' Where I In (" + I + ")";
                }
                else
                {
                    throw new Exception();

                }
            }
            catch
            {
            }
            finally
            {
                if (RS.State != ObjectStateEnum.adStateClosed)
                {
                    RS.Close();
                }
            }
            return sqlUpdate;

        }
        /// <summary>
        /// Finds the pattern through the document's TT: the join goes to this shop's EINVSeri rows
        /// with einvtype 1. The first row ordered by i11 then D wins, and "" is returned when there
        /// is no row, the pattern is NULL, or an error occurs.
        /// </summary>
        private String getEinvPattern(String TrTab, String batch, Recordset RS)
        {
            String data = "";
            try
            {

                // The left join to EINVSign with T=1 adds no selected column. The left join to S1
                // keeps document rows that have no matching series, and those give a NULL pattern.
                string sql = "select pattern from " + TrTab + " TR \t\t\t\t\t\t\t               Left Join (                                                                   Select SN1.N As pattern, SN1.TT From EINVSeri SN1                                     Left Join EINVSign EX1 On Coalesce(EX1.T,0)=1 And SN1.C=EX1.C And SN1.N=EX1.N Where SN1.einvtype=1 And SN1.POS= " + POS + "                            )S1 On TR.TT=S1.TT                                                            Where DstID=" + POS + " And TR.B=" + batch + " And ET=3 Order By i11, D  ";

                RS.Open(sql, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                if (!RS.EOF)
                {
                    data = !(RS.Fields["pattern"].Value is DBNull) ? RS.Fields["pattern"].Value.ToString() : "";
                }
                else
                {
                    throw new Exception();

                }
            }
            catch
            {
            }
            finally
            {
                if (RS.State != ObjectStateEnum.adStateClosed)
                {
                    RS.Close();
                }
            }
            return data;
        }

        /// <summary>
        /// Finds the latest document (highest D) with tax code mst and returns "name|address|mail",
        /// or "" when none matches or the query fails. Quotes in mst are doubled, and a null mst is
        /// searched as an empty string.
        /// </summary>
        public static String getMST(String mst, String TrTab, ADODB.Connection conn)
        {
            ADODB.Recordset rs = new Recordset();
            rs.ActiveConnection = conn;

            String cusName = "";
            String cusAddr = "";
            String cusMail = "";
            // Column aliases rename I13 to khach, I15 to diaChi and I17 to mail for the reads
            // below.
            String sql = "SELECT TOP 1 I14 mst, I13 khach, I15 diaChi, I16 ngMua, I17 mail FROM " + TrTab + " Where I14='" + (mst ?? "").Replace("'", "''") + "' Order By D Desc";
            try
            {
                rs.Open(sql, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);

                if (!rs.EOF)
                {
                    // Text values equal to "null" in any letter case are treated like DBNull and
                    // return as empty.
                    cusName = !(rs.Fields["KHACH"].Value is DBNull) ? rs.Fields["KHACH"].Value.ToString().ToLower() != "null" ? rs.Fields["KHACH"].Value.ToString() : "" : "";
                    cusAddr = !(rs.Fields["DIACHI"].Value is DBNull) ? rs.Fields["DIACHI"].Value.ToString().ToLower() != "null" ? rs.Fields["DIACHI"].Value.ToString() : "" : "";
                    string ngMua = !(rs.Fields["NGMUA"].Value is DBNull) && rs.Fields["NGMUA"].Value.ToString().ToLower() != "null" ? rs.Fields["NGMUA"].Value.ToString() : "";
                    cusMail = !(rs.Fields["MAIL"].Value is DBNull) ? rs.Fields["MAIL"].Value.ToString().ToLower() != "null" ? rs.Fields["MAIL"].Value.ToString() : "" : "";

                    return cusName + "|" + cusAddr + "|" + cusMail;
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                return "";
            }
            finally
            {
                if (rs.State != ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
            }

        }
        public string getTrID(String TrTab, string batch, ADODB.Connection conn)
        {
            ADODB.Recordset rs = new Recordset();
            rs.ActiveConnection = conn;
            string TrID = "";
            try
            {
                rs.Open("Select I From " + TrTab + @" Where ET=3 And B=" + batch + " And DstID=" + POS, Missing.Value, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, -1);
                if (!rs.EOF)
                {
                    TrID = rs.Fields["I"].Value.ToString();
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                return "";
            }
            finally
            {
                if (rs.State != ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
            }
            return TrID;
        }
        /// <summary>
        /// Creates an instance, which loads configuration, then runs CreateInvoice and copies the
        /// collected log text into log. The return value is the HTML cell string.
        /// </summary>
        public static string createInvVNPT(String sqlCommand, String trType, String trTab, string batch, string sysU, string posID, string companyID, string wShiftID, ADODB.Connection conn, ref string log)
        {
            StringBuilder sbLog = new StringBuilder();
            EInvoiceServiceForERP webService = new EInvoiceServiceForERP(sysU, posID, companyID, wShiftID, conn, sbLog);
            string sysLog = webService.CreateInvoice(trType, batch, sqlCommand, trTab, sbLog);
            log = sbLog.ToString();
            return sysLog;
        }
        /// <summary>
        /// Same wrapper for cancelling: a fresh instance runs cancelEinv with noteHuy passed as the
        /// cancel note, and the log text is returned through log.
        /// </summary>
        public static string cancelInvVNPT(string noteHuy, string trTab, string batch, string sysU, string posID, string companyID, string wShiftID, ADODB.Connection conn, ref string log)
        {
            StringBuilder sbLog = new StringBuilder();
            EInvoiceServiceForERP webService = new EInvoiceServiceForERP(sysU, posID, companyID, wShiftID, conn, sbLog);
            string sysLog = webService.cancelEinv(batch, trTab, noteHuy, sbLog);
            log = sbLog.ToString();
            return sysLog;
        }
    }
    #endregion



}
