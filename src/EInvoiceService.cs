/*
 * Issues, looks up and cancels electronic invoices for one POS and company. It reads document rows
 * from the database, sends them to a web service through WebUtils.CallWebService, and writes each
 * outcome back into the document table and into EINVLog. The constructor loads credentials,
 * endpoints and store and company details once through readConfigEINVVNPT, and keeps any failure
 * in the exception field instead of throwing. CreateInvoice and checkEinv rethrow that stored
 * failure before doing anything else. Every query and update shares the single RS recordset, so
 * each step closes it before the next one opens it. Results come back as pipe-separated strings
 * led by a status code, and sbLog collects a timestamped trace of every step.
 */
using BosBase;
using BOSL;
using System;
using System.Collections.Generic;
using System.Text;


namespace BRITENIX.Tools.VNPT
{
    //Lop xu ly hoa don dien tu
    public class EInvoiceService
    {        
        //string
        public string  POS, COMPANY, WSHIFT, eSign="", acctN="", acctP="", usrN = "", usrP = "", endPointPublish = "", 
                endPointCheck = "", endPointCancel = "", posC = "", posName = "", posAddr = "", 
                CompName = "", CompAddr = "", CompParent="", U="", EINVService = "VNPT";
        //recordset
        ADODB.Recordset RS;
        //int
        int timeOut = 3000, einvLength, timeCnt=3;
        //Exception
        Exception exception;
        //bool
        bool isOldWS = false;

        /// <summary>
        /// xmlns is the namespace passed to every web service call; a non-null einv_xmlns row
        /// replaces it, and a null row keeps this default. einvPattern and einvSeri are set per
        /// document by createInvoiceVNPT, while the einvEx fields start from configuration.
        /// </summary>
        string xmlns = "http://tempuri.org/", einvSeri, einvTT, einvPattern, einvExSeri, einvExTT, einvExPattern;
        /// <summary>
        /// These operation names are sent with the create, check and cancel calls; no configuration
        /// row replaces them.
        /// </summary>
        string createFunc = "ImportAndPublishInv", checkInvFunc = "listInvByCusFkey", cancelFunc = "cancelInv";
        

        // Constructor
        public EInvoiceService(string U, string POS, string COMPANY, string WSHIFT, ADODB.Connection conn, StringBuilder sbLog)
        {
            // POS, COMPANY and U are later pasted into SQL text without quotes, so they must be
            // text that reads as a SQL value, such as a numeric id.
            this.U = U;
            this.POS = POS;
            this.COMPANY = COMPANY;
            this.WSHIFT = WSHIFT;
            // The one recordset every method reuses; it is bound to the caller's connection, and
            // only one query may be open on it at a time.
            RS = new ADODB.Recordset();
            RS.ActiveConnection = conn;
            
            // Runs last because it needs POS, COMPANY and the bound recordset. It never throws:
            // failures are kept in the exception field, so construction always succeeds.
            readConfigEINVVNPT(sbLog);
        }

        // destructor
        ~EInvoiceService()
        {
            // The finalizer only drops the reference; it neither closes the recordset nor touches
            // the connection.
            RS = null;
        }

        /// <summary>
        /// Fills the fields in a fixed order of sources, and later sources overwrite earlier ones:
        /// EINVInfo key/value rows first, then the EINVSign signature row, then the sysparams URLs,
        /// then the POS and company rows, then validation. Each group closes RS in its finally
        /// block. Any failure ends up in the exception field through the outer catch.
        /// </summary>
        void readConfigEINVVNPT(StringBuilder sbLog)
        {
            try
            {
                //Doc cau hinh EInv 
                try
                {
                    // Each EINVInfo row is a setting name in C with its value in N; names the
                    // switch does not list are ignored, and a repeated name keeps the value from
                    // its last row.
                    string cmdString = "Select C, N From EINVInfo";

                    RS.Open(cmdString, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);

                    while (!RS.EOF)
                    {
                        switch (RS.Fields["C"].Value.ToString())
                        {
                            case "einv_user":
                                usrN = RS.Fields["N"].Value is DBNull ? "": RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_upass":
                                // Password-like values go through BUtils.TBTDecrypt before being
                                // stored, and a DBNull value becomes "". The same applies to
                                // einv_acctp.
                                usrP = RS.Fields["N"].Value is DBNull ? "": BUtils.TBTDecrypt(RS.Fields["N"].Value.ToString());
                                break;
                            case "einv_acctn":
                                acctN = RS.Fields["N"].Value is DBNull ? "": RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_acctp":
                                acctP = RS.Fields["N"].Value is DBNull ? "": BUtils.TBTDecrypt(RS.Fields["N"].Value.ToString());
                                break;
                            case "einv_url":
                                endPointPublish = RS.Fields["N"].Value is DBNull ? "": RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_url1":
                                endPointCheck = RS.Fields["N"].Value is DBNull ? "": RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_url2":
                                endPointCancel = RS.Fields["N"].Value is DBNull ? "": RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_timeout":
                                // With no einv_timeout row, timeOut keeps its initial 3000, while
                                // a row holding NULL gives 5000. Non-numeric text makes
                                // Int32.Parse throw, which the catch below turns into its fixed
                                // message, and that skips every later step of loading.
                                timeOut = RS.Fields["N"].Value is DBNull ? 5000 : Int32.Parse(RS.Fields["N"].Value.ToString());
                                break;
                            case "einv_len":
                                einvLength = RS.Fields["N"].Value is DBNull ? 0 : Int32.Parse(RS.Fields["N"].Value.ToString());
                                break;
                            case "einv_xmlns":
                                xmlns = RS.Fields["N"].Value is DBNull ? xmlns : RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_timecnt":
                                timeCnt = RS.Fields["N"].Value is DBNull ? 3 : Int32.Parse(RS.Fields["N"].Value.ToString());
                                break;
                            case "einv_pattern":
                                // einv_pattern, einv_seri and einv_tt fill the einvEx fields.
                                // createInvoiceVNPT reassigns einvExSeri from each document's
                                // SeriOp column, so the configured serial does not survive once a
                                // document row is read.
                                einvExPattern = RS.Fields["N"].Value is DBNull ? "": RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_seri":
                                einvExSeri = RS.Fields["N"].Value is DBNull ? "" : RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_tt":
                                einvExTT = RS.Fields["N"].Value is DBNull ? "" : RS.Fields["N"].Value.ToString();
                                break;
                            case "einv_taxcode": //ky so  
                                // einv_taxcode sets eSign, which the EINVSign query below may
                                // replace. The final eSign is then substituted into the URLs.
                                eSign = RS.Fields["N"].Value is DBNull ? "" : RS.Fields["N"].Value.ToString();
                                break;
                        }
                        RS.MoveNext();
                    }
                    RS.Close();

                    // S1 is this POS's EINVSign row and S2 the default row with a null pos, both
                    // restricted to rows with a null T. Each carries the constant TT=1, so the
                    // full join pairs them, and every Coalesce prefers the POS value per column.
                    // For example, a POS row with VAR1 null and a default row with VAR1 'x' yields
                    // AcctP 'x'. If either side has several rows, the join gives several result
                    // rows, and the loop keeps the last.
                    cmdString = "Select Coalesce(S1.C, S2.C, '') As C, Coalesce(S1.N, S2.N) As AcctN, " +
                        "Coalesce(S1.VAR1, S2.VAR1, '') As AcctP, Coalesce(S1.VAR2, S2.VAR2, '') As UserN, " +
                        "Coalesce(S1.VAR3, S2.VAR3, '') As UserP From(Select C, N, VAR1, VAR2, VAR3, 1 As TT " +
                        "from EINVSign where T is null and pos =" + POS + ") S1 " +
                        "Full Join(Select C, N, VAR1, VAR2, VAR3, 1 As TT From EINVSign " +
                        "Where T is null and pos is null)S2 On S1.TT = S2.TT";

                    RS.Open(cmdString, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);

                    while (!RS.EOF)
                    {
                        // These assignments replace the EINVInfo values whenever a row comes back,
                        // even with "" from the Coalesce fallbacks. AcctN has no '' fallback, so a
                        // null there reads as DBNull, whose ToString is "", and the check at the
                        // end then rejects it.
                        eSign = RS.Fields["C"].Value.ToString();
                        acctN = RS.Fields["AcctN"].Value.ToString();
                        acctP = BUtils.TBTDecrypt(RS.Fields["AcctP"].Value.ToString());
                        usrN = RS.Fields["UserN"].Value.ToString();
                        usrP = BUtils.TBTDecrypt(RS.Fields["UserP"].Value.ToString());
                        
                        RS.MoveNext();
                    }
                    RS.Close();


                    // sysparams rows with paramClass 79 override the endpoints. This runs after
                    // the EINVSign read so that "[=SIGN]" is replaced with the final eSign; for
                    // example, "base/[=SIGN]/svc" with eSign "S1" becomes "base/S1/svc".
                    cmdString = "Select C,sysvalue From MD.sysparams where paramClass=79";
                    RS.Open(cmdString, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);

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
                    // Any failure in the three settings queries is replaced by this one fixed
                    // message, so the original error text is lost. The finally block still closes
                    // RS.
                    throw new Exception("Lỗi khi lấy thông số chung để tạo HĐĐT");
                }
                finally
                {
                    if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                        RS.Close();
                }
                //Doc so dien thoai, diachi, ten cty... de bo sung vao xmlcreate
                try
                {
                    // The POS row supplies posC as the document's posCode, and posName, which also
                    // appears in the signature error message. If no row exists, all three stay "".
                    string sqlString = "Select * From POS Where I=" + POS;
                    RS.Open(sqlString, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                    if (!RS.EOF)
                    {
                        posC = RS.Fields["C"].Value is DBNull ? "" : RS.Fields["C"].Value.ToString();
                        posName = RS.Fields["N"].Value is DBNull ? "" : RS.Fields["N"].Value.ToString();
                        posAddr = RS.Fields["Address"].Value is DBNull ? "" : RS.Fields["Address"].Value.ToString();
                    }
                    RS.Close();

                    
                    // The company is joined to its parent row, so N9 holds the parent's name, or
                    // '' when there is no parent.
                    sqlString = "Select C1.*, Coalesce(C2.N,'') As N9 From MD.Company C1 Left Join MD.Company C2 On C1.PARENT=C2.I Where C1.C=" + COMPANY;
                    RS.Open(sqlString, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                    
                    if (!RS.EOF)
                    {
                        CompName = RS.Fields["N"].Value is DBNull ? "" : RS.Fields["N"].Value +"";
                        CompAddr = RS.Fields["Address"].Value is DBNull ? "" : RS.Fields["Address"].Value.ToString();
                        // CompParent is "" when N9 is null or is the literal text "3"; otherwise
                        // it is the parent name, which createInvoiceVNPT passes in the
                        // sellerTaxCode slot.
                        CompParent = RS.Fields["N9"].Value is DBNull || RS.Fields["N9"].Value.ToString() == "3" ? "" : RS.Fields["N9"].Value.ToString();
                    }
                    RS.Close();
                }
                catch
                {
                    throw new Exception("Lỗi khi lấy thông tin cửa hàng, công ty");
                }
                finally
                {
                    if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                        RS.Close();
                }

                
                // Credentials are checked before the three endpoints, so the thrown message names
                // the first missing group. The throw lands in the outer catch and is stored, not
                // raised.
                if (acctN == "" || acctP == "" || usrN == "" || usrP == "" || eSign == "")
                    throw new Exception("Dữ liệu chữ ký số sai hoặc chưa khai báo chữ ký số cho " + posName);
                if (endPointPublish == "")
                    throw new Exception("Chưa khai báo url tạo EInvoice!");
                if (endPointCheck == "")
                    throw new Exception("Chưa khai báo url kiểm tra EInvoice!");
                if (endPointCancel == "")
                    throw new Exception("Chưa khai báo url hủy EInvoice!");
                // The success line is written only when every query and check above passed.
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lấy xong thông số cấu hình E-Invoice" + "\r\n");
            }
            catch (Exception ex)
            {
                // Storing the exception lets the constructor finish. CreateInvoice turns it into
                // an ERR|29 result, and checkEinv into code 7, which cancelEinv then records as a
                // retry.
                exception = ex;
            }
        }

        /// <summary>
        /// Sends the batch through createInvoiceVNPT, which handles its own stage failures. This
        /// catch therefore mostly handles the stored configuration exception and anything that
        /// escapes that method. When EINVService is not "VNPT", nothing is called and the result is
        /// "".
        /// </summary>
        public string CreateInvoice(string TrType, string batch, string sqlCommand, string TrTab, StringBuilder sbLog)
        {
           
            string res = "";

            try
            {

                if (exception != null)
                    throw exception;

                if (EINVService == "VNPT")
                    res = createInvoiceVNPT(sqlCommand, TrTab, batch, sbLog);
            }
            catch (Exception ex)
            {
                int erSave = 1, exSaveLog = 1;
                // Both helpers open and close RS themselves and return "" when the batch has no
                // matching document row for this POS.
                string invKey = getInvKey(TrTab, batch, RS);
                string sqlUpdate = getSqlUpdate(TrTab, batch, RS);

                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi trong khi lấy thông số cấu hình E-Invoice ");

                try
                {
                    bool execFlag = true;
                    string execArg1 = "", execArg2 = "", execOp = "U";
                    // A batch that is not a whole number makes Int64.Parse throw here; that is
                    // caught as a failed update, setting erSave to 0.
                    Int64 execId = Int64.Parse(batch);
                    BOSL.databasesys.SQLExec(ref this.RS, ref sqlUpdate, ref execFlag, ref execArg1, ref execArg2, ref TrTab, ref execId, ref execOp);
                    sbLog.Append("(Đã update lỗi tạo vào chứng từ gốc, ");
                }
                catch
                {
                    sbLog.Append("(Chưa update lỗi tạo vào chứng từ gốc, ");
                    erSave = 0;
                }

                try
                {
                    // Writes a log row with error code 29, T=2 and Op 'I'. Quotes in the message
                    // are doubled so it stays inside the N'...' literal; for example, "can't"
                    // becomes "can''t".
                    sqlUpdate = "Insert Into EINVLog(B, ercode, reqdate, remark, T, cc, pos, Op, SysU, SysD) Values(" + batch + ",29," + BOSL.localsetting.SQLgetDate() + ", N'ERR|29| " + ex.Message.Replace("'", "''") + "' ,2," + COMPANY + "," +  POS + ",'I'," + U + "," + BOSL.localsetting.SQLgetDate() + ")";

                    bool execFlag = true;
                    string execArg1 = "", execArg2 = "", execOp = "I", execTab = "EINVLog";
                    Int64 execId = -1;
                    BOSL.databasesys.SQLExec(ref this.RS, ref sqlUpdate, ref execFlag, ref execArg1, ref execArg2, ref execTab, ref execId, ref execOp);
                    sbLog.Append("(Đã ghi log vào EIvnLog)\r\n" + ex + "\r\n");
                }
                catch
                {
                    exSaveLog = 0;
                    sbLog.Append("(Chưa ghi log vào EIvnLog)\r\n" + ex + "\r\n");
                }
                // The result is "ERR|29|message|invKey|erSave|exSaveLog", where each flag is 1
                // when its write succeeded and 0 when it failed, as in "ERR|29|msg||1|0".
                res = "ERR|29|" +ex.Message + "|" + invKey + "|" + erSave + "|" + exSaveLog;
            }
            return res;
        }

        // Common function
        string createInvoiceVNPT(string sqlCommand, string TrTab, string batch, StringBuilder sbLog)
        {
            // Runs the stages in order: read the document and products (errors 30/31), check the
            // shift (34), build the XML (32), post with retries (33), then interpret the reply.
            // Reply outcomes are 999 on success, the service's own code, 35–37 for serial-range
            // switching, or 38 for an empty reply. Every failed stage jumps to ketthuc, which
            // writes back to the document and to EINVLog. Anything else thrown goes to the outer
            // catch (39).
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "***----------Tạo HDDT----------***" + "\r\n");

            string ret = "", errMsg = "", invoiceCreated = "", sqlUpdate = "", invKey = "", invG = "", ID="";
            Models.EInvoice.VNPT.xmlCreate xmlCreateInv = null;
            int errCode = -1;

            int erSave = 1, exSaveLog = 1;

            // ret stays "ERRH" unless the reply is OK, when it becomes
            // "OKH|pattern|serial|number". The final return appends errCode, errMsg, invKey and
            // the two save flags, e.g. "OKH|P|S|N|999||K|1|1" or "ERRH|33|msg|K|1|1".
            ret = "ERRH";
            string cusCode = "", buyer = "", cusName = "", cusAddr = "", cusPhone = "", cusTaxCode = "",
                paymentMethod = "", vatPerc = "", remarks = "", invDate = "",
                templateCode = "1", sellerLegalName = "", sellerAddressLine = "", sellerPhoneNumber = "",
                invoiceNo = "", sellerTaxCode = "", ifiDate = "", invoiceType = "", shiftW = "", email = "", posCode = "";

            Int64 dInvDate = 0;

            string totalPreTaxAmt10 = "", totalPreTaxAmt5 = "", totalPreTaxAmt0 = "",
                totalPreTaxAmt_1 = "",totalPreTaxAmt="", totalAmtWithTax = "",
                totalVatAmt10 = "", totalVatAmt5 = "", totalVatAmt0 = "", totalVatAmt="",
                totalAmtWithTaxInWords = "";

            List<Models.EInvoice.VNPT.Product> products = new List<Models.EInvoice.VNPT.Product>();

            


            try
            {
                try
                {
                    // The caller's query must return the header and product columns read below.
                    // Its rows for this batch must come first and together, because the first row
                    // supplies the header and the loop stops at the first row whose B differs.
                    RS.Open(sqlCommand, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                    if (!RS.EOF)
                    {
                        try
                        {
                            // When WSHIFT holds "GETFROMSQL" in any case or spacing, it is
                            // replaced by the row's WShift column. If that column cannot be read,
                            // the error is swallowed and WSHIFT keeps its text.
                            if (WSHIFT.ToUpper().Trim() == "GETFROMSQL")
                                try
                                {
                                    WSHIFT = RS.Fields["WShift"].Value is DBNull ? "" : RS.Fields["WShift"].Value.ToString(); 
                                }
                                catch
                                {

                                }

                            
                            // Customer code and invoice number are prefixed with COMPANY and a
                            // dot; for example, COMPANY "12" and CusCode "A7" give "12.A7".
                            cusCode = RS.Fields["CusCode"].Value is DBNull ? "" : COMPANY + "." + RS.Fields["CusCode"].Value.ToString();
                            buyer = RS.Fields["Buyer"].Value is DBNull ? "" : RS.Fields["Buyer"].Value.ToString();
                            cusName = RS.Fields["CusName"].Value is DBNull ? "" : RS.Fields["CusName"].Value.ToString();
                            cusAddr = RS.Fields["CusAddr"].Value is DBNull ? "" : RS.Fields["CusAddr"].Value.ToString();
                            cusPhone = RS.Fields["CusPhone"].Value is DBNull ? "" : RS.Fields["CusPhone"].Value.ToString();
                            cusTaxCode = RS.Fields["CusTaxCode"].Value is DBNull ? "" : RS.Fields["CusTaxCode"].Value.ToString();
                            paymentMethod = RS.Fields["PAYMETHOD"].Value is DBNull ? "" : RS.Fields["PAYMETHOD"].Value.ToString();
                            // "INVC" maps to -1 and a null rate to "" (and to -999 in dVatPerc).
                            // Any other value is parsed and rounded with Math.Round on decimal,
                            // which rounds halves to even: 9.5 gives 10, and 10.5 also gives 10.
                            // Non-numeric text throws and becomes error 30.
                            vatPerc = RS.Fields["VatPerc"].Value is DBNull ? "" : (RS.Fields["VatPerc"].Value.ToString()!="INVC" ? Math.Round(Decimal.Parse(RS.Fields["VatPerc"].Value.ToString())).ToString():"-1");
                            decimal dVatPerc = RS.Fields["VatPerc"].Value is DBNull ? -999 : (RS.Fields["VatPerc"].Value.ToString() != "INVC" ? Math.Round(Decimal.Parse(RS.Fields["VatPerc"].Value.ToString())): -1);
                            remarks = RS.Fields["Remarks"].Value is DBNull ? "" : RS.Fields["REMARKS"].Value.ToString();
                            invDate = RS.Fields["InvDate"].Value is DBNull ? "" : BRITENIX.Utilities.VNPT.WebUtils.DateTimeStrVN(RS.Fields["InvDate"].Value.ToString());
                            sellerLegalName = CompName;
                            sellerAddressLine = CompAddr;
                            // posName is passed in the sellerPhoneNumber slot and CompParent in
                            // the sellerTaxCode slot, as the Invoice constructor receives them.
                            sellerPhoneNumber = posName;
                            invoiceNo = RS.Fields["DocNo"].Value is DBNull ? "" : COMPANY + "." + RS.Fields["DocNo"].Value.ToString();
                            sellerTaxCode = CompParent;
                            ifiDate = RS.Fields["DocDate"].Value is DBNull ? "" : BRITENIX.Utilities.VNPT.WebUtils.DateTimeStrVN(RS.Fields["DocDate"].Value.ToString());
                            invoiceType = RS.Fields["INVType"].Value is DBNull ? "" : RS.Fields["INVType"].Value.ToString();
                            shiftW = WSHIFT;
                            email = RS.Fields["email"].Value is DBNull ? "" : RS.Fields["email"].Value.ToString();
                            posCode = posC;

                            dInvDate = RS.Fields["InvDate"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["InvDate"].Value.ToString());
                            invKey = RS.Fields["InvKey"].Value is DBNull ? "" : BRITENIX.Utilities.VNPT.WebUtils.EINVEncode(Int64.Parse(RS.Fields["InvKey"].Value.ToString()), dInvDate, COMPANY);
                            einvPattern = RS.Fields["INVMaster"].Value is DBNull ? "" : RS.Fields["INVMaster"].Value.ToString();
                            einvSeri = RS.Fields["Seri"].Value is DBNull ? "" : RS.Fields["Seri"].Value.ToString();
                            einvExSeri = RS.Fields["SeriOp"].Value is DBNull ? "" : RS.Fields["SeriOp"].Value.ToString();
                            // invG is the raw InvKey text, later placed inside "Where I In (...)"
                            // to target the document row.
                            invG = RS.Fields["InvKey"].Value is DBNull ? "" : RS.Fields["InvKey"].Value.ToString();
                            ID = RS.Fields["N"].Value is DBNull ? "" : RS.Fields["N"].Value.ToString();
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lấy xong thông tin chung từ chứng từ EGAS" + "\r\n");

                            // The loop below starts on the row already read for the header, so
                            // that row is also the first product. Quantities and prices have
                            // commas turned into dots. Totals add THHOA to the pre-tax sum, TVAT
                            // to the VAT sum and TTIEN to the grand total. For example, two rows
                            // of 100/10/110 and 200/20/220 give 300, 30 and 330.
                            double totAmt=0, totPreTaxAmt=0, totVatAmt = 0;

                            //Lay thong tin hang hoa
                            while (!RS.EOF && (batch == RS.Fields["B"].Value.ToString() ))
                            {
                                string pcode = RS.Fields["PCode"].Value is DBNull ? "" : RS.Fields["PCode"].Value.ToString();
                                string pname = RS.Fields["PName"].Value is DBNull ? "" : RS.Fields["PName"].Value.ToString();
                                string pUnit = RS.Fields["PUnit"].Value is DBNull ? "" : RS.Fields["PUnit"].Value.ToString();
                                string qty = RS.Fields["Qty"].Value is DBNull ? "" : RS.Fields["Qty"].Value.ToString().Replace(",",".");
                                string price = RS.Fields["Price"].Value is DBNull ? "" : RS.Fields["Price"].Value.ToString().Replace(",",".");

                                double amt = RS.Fields["THHOA"].Value is DBNull ? 0 : double.Parse(RS.Fields["THHOA"].Value.ToString());
                                double vatAmt = RS.Fields["TVAT"].Value is DBNull ? 0 : double.Parse(RS.Fields["TVAT"].Value.ToString());
                                double netAmt = RS.Fields["TTIEN"].Value is DBNull ? 0 : double.Parse(RS.Fields["TTIEN"].Value.ToString());

                                Models.EInvoice.VNPT.Product product = new Models.EInvoice.VNPT.Product(pcode, pname, pUnit, qty, price, amt.ToString().Replace(",", "."));
                                products.Add(product);

                                totAmt = totAmt + netAmt;
                                totPreTaxAmt = totPreTaxAmt + amt;
                                totVatAmt = totVatAmt + vatAmt;
                                
                                RS.MoveNext();
                            }
                            // Totals become strings with commas turned into dots before
                            // numberToWord spells out the grand total.
                            totalPreTaxAmt = totPreTaxAmt.ToString().Replace(",", ".");
                            totalVatAmt = totVatAmt.ToString().Replace(",", ".");
                            totalAmtWithTax = totAmt.ToString().Replace(",", ".");
                            totalAmtWithTaxInWords = BRITENIX.Utilities.VNPT.WebUtils.numberToWord(totalAmtWithTax);

                            // Only one rate bucket is filled, chosen by the rounded rate. A rate
                            // of 5 fills the 5% pre-tax and VAT fields, and -1 fills only the
                            // pre-tax "-1" field. A rate of -999 or an unlisted one such as 8
                            // leaves every bucket "", while the overall totals are still sent.
                            if (dVatPerc == -1)
                            {
                                totalPreTaxAmt_1 = totalPreTaxAmt;
                            }
                            else if (dVatPerc == 0)
                            {
                                totalPreTaxAmt0 = totalPreTaxAmt;
                                totalVatAmt0 = totalVatAmt;
                            }
                            else if (dVatPerc == 5)
                            {
                                totalPreTaxAmt5 = totalPreTaxAmt;
                                totalVatAmt5 = totalVatAmt;
                            }
                            else if (dVatPerc == 10)
                            {
                                totalPreTaxAmt10 = totalPreTaxAmt;
                                totalVatAmt10 = totalVatAmt;
                            }
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lấy xong thông tin hàng hóa từ chứng từ EGAS" + "\r\n");
                        }
                        catch (Exception ex)
                        {

                            // The code is set before throwing, so the catch below keeps this
                            // stage's message instead of the generic one.
                            errCode = 30;

                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi xử lý dữ liệu lấy từ chứng từ EGAS" + "\r\n" + ex.StackTrace + "\r\n");
                            throw new Exception("Lỗi xử lý dữ liệu lấy từ chứng từ EGAS");
                        }
                    }
                    else
                    {
                        errCode = 31;
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Không lấy được dữ liệu từ chứng từ EGAS (Select không ra dữ liệu)" + "\r\n");
                        throw new Exception("Không lấy được dữ liệu từ chứng từ EGAS");
                    }
                }
                catch(Exception ex )
                {
                    
                    // Codes 30 and 31 keep the thrown message, and anything else gets the generic
                    // query message and becomes 31. For example, if RS.Open itself throws, errCode
                    // is still -1, so it turns into 31 with the generic text.
                    errMsg = errCode == 30 || errCode == 31 ? ex.Message : "Lỗi truy vấn dữ liệu chứng từ EGAS";
                    errCode = errCode != 30 ? 31 : errCode;
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") +  "Không lấy được dữ liệu từ chứng từ EGAS" + "\r\n" + ex + "\r\n");
                    sqlUpdate = getSqlUpdate(TrTab, batch, RS);
                    invKey = getInvKey(TrTab, batch, RS);

                    // Leaving the try by goto runs the finally block that closes RS first. ketthuc
                    // then runs whatever sqlUpdate holds, which is "" when getSqlUpdate found no
                    // row.
                    goto ketthuc;
                }
                finally
                {
                    if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                        RS.Close();
                }

                try
                {
                    // Reads the date of the current shift, then looks for any later shift at the
                    // same POS; finding one marks the shift as old. When the first query returns
                    // no row, ngayTren is "" and this check does not change isOldWS.
                    sqlCommand = "Select WDATE From WShift Where I=" + WSHIFT;
                    RS.Open(sqlCommand, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                    string ngayTren = !RS.EOF ? RS.Fields["WDATE"].Value.ToString():"";
                    RS.Close();

                    sqlCommand = "Select WDATE From WShift Where WDATE>" + ngayTren + " And POS=" + POS;
                    RS.Open(sqlCommand, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);

                    if (ngayTren != "")
                        isOldWS = !RS.EOF;
                    RS.Close();
                }
                catch(Exception ex) {
                    errCode = 34;
                    errMsg = "Lỗi khi kiểm tra ca";
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Không kiểm tra được ca" + "\r\n" + ex + "\r\n");
                    sqlUpdate = getSqlUpdate(TrTab, batch, RS);
                    goto ketthuc;
                }

                string ayDate = BOSL.localsetting.AyDate();
                // The parsed AyDate is compared with dInvDate rounded down to a multiple of 86400;
                // for example, 1000000 becomes 1000000 − 49600 = 950400. A later AyDate also marks
                // the shift as old.
                if (BOSL.localsetting.DateParse(ref ayDate) > dInvDate - (dInvDate % 86400))
                    isOldWS = true;
                // For an old shift with a non-empty SeriOp, the document is issued under that
                // serial instead of its Seri column.
                if (isOldWS && einvExSeri != "")
                    einvSeri = einvExSeri;
                try
                {
                    // The header, product list and totals build the Invoice, which Invs pairs with
                    // invKey. xmlCreate adds the account and user credentials, pattern and serial.
                    // Any constructor failure becomes error 32.
                    Models.EInvoice.VNPT.Invoice invoice = new Models.EInvoice.VNPT.Invoice(cusCode, buyer, cusName, cusAddr, cusPhone, cusTaxCode, paymentMethod, products, totalPreTaxAmt, vatPerc, totalVatAmt, totalAmtWithTax, totalAmtWithTaxInWords, remarks, invDate, templateCode, sellerLegalName, sellerAddressLine, sellerPhoneNumber, invoiceNo, sellerTaxCode, ifiDate, invoiceType, shiftW, email, posCode, totalPreTaxAmt_1, totalVatAmt0, totalPreTaxAmt0, totalPreTaxAmt5, totalVatAmt5, totalPreTaxAmt10, totalVatAmt10);
                    Models.EInvoice.VNPT.Invs invs = new Models.EInvoice.VNPT.Invs(invKey, invoice);
                    xmlCreateInv = new Models.EInvoice.VNPT.xmlCreate(acctN, acctP, invs, usrN, usrP, einvPattern, einvSeri, "0");
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Tạo xml thành công\r\n");
                }
                catch(Exception ex) {
                    errCode = 32;
                    errMsg = "Lỗi tạo dữ liệu xml cho HĐĐT";
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Không tạo được xml\r\n" + ex + "\r\n");
                    sqlUpdate = getSqlUpdate(TrTab, batch, RS);
                    goto ketthuc; 
                }
                try
                {
                   
                    // The publish call repeats while the reply is empty, up to timeCnt attempts.
                    // With timeCnt 3, it stops after the first non-empty reply or after three
                    // empty ones. A timeCnt of 0 or less makes no call at all, leaving
                    // invoiceCreated "" and leading to code 38.
                    string wsParams = xmlCreateInv.getCreateParams();

                    int reCount = this.timeCnt;
                    while(reCount-- > 0 &&  invoiceCreated == "")
                        invoiceCreated = BRITENIX.Utilities.VNPT.WebUtils.CallWebService(ref endPointPublish, ref xmlns, ref createFunc, ref wsParams, timeOut, ref errMsg, sbLog);
                    // This line is logged even when every attempt returned empty; the branch below
                    // decides the real outcome.
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "POST HDDT thành công\r\n");
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Chuỗi web service trả về: " + invoiceCreated + "\r\n");
                }
                catch(Exception ex) {
                    errCode = 33;
                    errMsg = "Lỗi trong quá trình POST HĐĐT";
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Không POST được HDDT\r\n" + ex + "\r\n");
                    sqlUpdate = getSqlUpdate(TrTab, batch, RS);
                    goto ketthuc;                   
                }

                // The reply is split on ':', and its first part decides between the success branch
                // and the error-code branch.
                if (invoiceCreated != "")
                {
                    string[] s = invoiceCreated.Split(':');
                    // u4 is the U4 value written to the document on any error reply; it stays 3
                    // except for code 22, which writes 22.
                    int u4 = 3;

                    // On "OK", the text after the first ':' is split on '-', then its halves on
                    // ';' and '_'. For a reply "OK:a;b-c_d_e", the serial is "b", the number comes
                    // from EInvNumber("d", einvLength), and "e" is the publish date. A reply with
                    // fewer parts throws an index error, which the outer catch reports as 39.
                    if (s[0].Equals("OK"))
                    {
                        //split
                        string[] s1 = s[1].Split('-');
                        //split 2 tach chuoi 1
                        string[] s2 = s1[0].Split(';');
                        //split 3 tach chuoi 2
                        string[] s3 = s1[1].Split('_');

                        // ngay publish
                        string ifiDatetime = s3[2];
                        string ifiAyDate = BRITENIX.Utilities.VNPT.WebUtils.VNPTDate2AyDate(ref ifiDatetime);
                        Int64 ifiDate2 = BOSL.localsetting.DateParse(ref ifiAyDate);
                        string serial = s2[1];
                        string seinvoiceNo = BRITENIX.Utilities.VNPT.WebUtils.EInvNumber(s3[1], einvLength);
                        // On success, the document gets U4=0, the serial in i11, the number in i12
                        // and the parsed publish date in i5, with quotes doubled in the text
                        // values.
                        sqlUpdate =
                            "Update " + TrTab + " Set U4=0, i11=N'" + serial.Replace("'", "''") + "', i12=N'" + seinvoiceNo.Replace("'", "''") + "', i5=" + ifiDate2 +
                            " Where I In (" + invG + ")";
                        // errCode 999 marks success, and errMsg is cleared so the log and the
                        // return carry no error text.
                        ret = "OKH|" + einvPattern + "|" + s2[1] + "|" + seinvoiceNo;
                        errCode =999;
                        errMsg = "";
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Xử lý dữ liệu khi tạo thành công. Tạo xong câu lệnh update" + "\r\n");
                    }
                    else
                    {
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Xử lý khi lỗi trả về" + "\r\n");
                        // The service code is the number before the first space after ':'; "ERR:20
                        // text" gives 20. If the text is not a number, TryParse sets errCode to 0,
                        // which selects the gateway message. Codes with no case keep whatever
                        // errMsg the web calls left behind.
                        Int32.TryParse(s[1].Split(' ')[0], out errCode);

                        switch (errCode)
                        {
                            case -1:
                                errMsg = "Lỗi khi gửi yêu cầu tới Web Service. Kiểm tra lại URL service, thông tin xác thực (User/password)";
                                break;
                            case 0:
                                errMsg = "Lỗi kết nối gateway.";
                                break;
                            case 1:
                                errMsg = "Tài khoản đăng nhập sai hoặc không có quyền.";
                                break;
                            case 3:
                                errMsg = "Lỗi dữ liệu, định dạng xml không đúng.";
                                break;
                            case 5:
                                errMsg = "Không phát hành được hóa đơn. (Kiểm tra dữ liệu gửi lên web service)";
                                break;
                            case 6:
                                errMsg = "Dải hóa đơn không đủ để phát hành theo lô gửi.";
                                break;
                            case 7:
                                errMsg = "User name không phù hợp, không tìm thấy company tương ứng cho user.";
                                break;
                            case 10:
                                errMsg = "Lô có số hóa đơn vượt quá số lượng cho phép (5000 hóa đơn).";
                                break;
                            case 13:
                                errMsg = "FKey tạo hóa đơn bị trùng.";
                                break;
                            case 20:
                                errMsg = "Dải hóa đơn (theo pattern và serial) đăng ký không tồn tại. Kiểm tra lại Seri và Pattern";
                                break;
                            case 22:
                                errMsg = "Lỗi ngày giao dịch lớn hơn ngày ký số hoá đơn.";
                                u4 = 22;
                                break;
                        }
                        // Code 21 tries to switch the POS to a backup serial range. The current
                        // document is still marked as an error, so it has to be sent again.
                        if (errCode == 21)
                        {
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Dải seri hết. Xử lý chuyển dải" + "\r\n");
                            //Xu ly chuyen dai
                            //Lay dai du phong
                            string tEInvSeri = "";

                            try
                            {
                                // The backup range is the VAR2 of the EINVSign row with T=1 whose
                                // C equals the serial just used, which may be the SeriOp serial
                                // for an old shift.
                                sqlUpdate = "Select * From EINVSign Where Coalesce(T,0)=1 And C='" + einvSeri + "'";
                                RS.Open(sqlUpdate, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                                tEInvSeri = !RS.EOF ? RS.Fields["VAR2"].Value is DBNull ? "" : RS.Fields["VAR2"].Value.ToString() : "";
                                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + (tEInvSeri == "" ? "Không có dải seri dự phòng" + "\r\n" : "Lấy dải seri dự phòng thành công" + "\r\n"));
                            }
                            catch(Exception ex)
                            {
                                errCode = 35;

                                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi khi lấy dải seri dự phòng" + "\r\n" + ex  + "\r\n");
                                errMsg = "Lỗi khi lấy dải seri dự phòng";  
                                goto xuLyErrCode;
                            }
                            finally
                            {
                                if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                                    RS.Close();
                            }

                            // Replaces this POS's EINVSeri row for the serial and pattern with the
                            // backup value. errCode stays 21 when this succeeds; a failure sets
                            // 36.
                            if (tEInvSeri != "")
                            {
                                //Xu ly chuyen dai ve dai ban dau
                                sqlUpdate = "Update EINVSeri Set C='" + tEInvSeri + "' Where C='" + einvSeri + "' And N='" + einvPattern + "' And POS=" + POS;
                                bool execFlag = true;
                                string execArg1 = "", execArg2 = "", execOp = "U", execTab = "EINVSeri";
                                Int64 execId = -1;
                                try
                                {
                                    BOSL.databasesys.SQLExec(ref RS, ref sqlUpdate, ref execFlag, ref execArg1, ref execArg2, ref execTab, ref execId, ref execOp);
                                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Chuyển dải dự phòng thành công" + "\r\n");
                                }
                                catch(Exception ex)
                                {
                                    errCode = 36;
                                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi khi chuyển dải seri dự phòng" + "\r\n" + ex +  "\r\n");
                                    errMsg = "Lỗi khi chuyển dải dự phòng. Thông báo VPCTY.";                                    
                                    goto xuLyErrCode;
                                }
                            }
                            else
                            {
                                // No backup value was found, so errCode 37 replaces 21 in the
                                // return and in the log.
                                errCode = 37;
                                errMsg = "Chưa có khai báo dải dự phòng. Thông báo lại VPCTY.";
                                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Chưa có khai báo dải dự phòng"  + "\r\n");
                            }                            
                        }
                        // Reached by falling through and by the goto from codes 35 and 36. It
                        // marks the document with U4 set to u4, i11 set to 'EINVERROR' and i12 set
                        // to the document's N column.
                        xuLyErrCode:
                        sqlUpdate = "Update " + TrTab + " Set U4=" + u4 + ",i11='EINVERROR',i12='" + ID + "' Where I In (" + invG + ")";
                    }
                }
                else
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Không có dữ liệu truy vấn trả về" + "\r\n");
                    // An empty reply after all attempts marks the document with U4=3 and reports
                    // code 38.
                    sqlUpdate = "Update " + TrTab + " Set U4=3, i11='EINVERROR',i12='" + ID + "' Where I In (" + invG + ")";
                    errMsg = "Không nhận được phản hồi từ E-Invoice server.";
                    errCode = 38;
                }


                // Reached after the reply is handled and by goto from each failed stage. The
                // update and the EINVLog insert are independent, so one failing does not stop the
                // other; each failure only clears its own flag. The goto soat skips the outer
                // catch, while the finally still closes RS.
                ketthuc:
                {
                    try
                    {
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Update ngược vào chứng từ gốc" + "\r\n");

                        bool execFlag = true;
                        string execArg1 = "", execArg2 = "", execOp = "U";
                        // The batch number is passed as the id, so a non-numeric batch fails here
                        // and sets erSave to 0.
                        Int64 execId = Int64.Parse(batch);
                        BOSL.databasesys.SQLExec(ref RS, ref sqlUpdate, ref execFlag, ref execArg1, ref execArg2, ref TrTab, ref execId, ref execOp);

                        
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Update vào chứng từ gốc thành công" + "\r\n");
                    }
                    catch(Exception ex)
                    {
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi khi update vào chứng từ gốc" + "\r\n" + ex + "\r\n");
                        erSave = 0;
                    }
                    try
                    {
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Tạo bản ghi log vào EInvLog" + "\r\n");
                        // The remark is ret, errCode, a '|' and errMsg, joined with no separator
                        // between ret and errCode. For example, "ERRH" with code 33 gives
                        // "ERRH33|message", and success gives "OKH|P|S|N999|".
                        sqlUpdate = "Insert Into EINVLog(B, ercode, reqdate, remark, T, cc, pos, Op, SysU, SysD) Values(" + batch + "," + errCode + "," + BOSL.localsetting.SQLgetDate() + ", N'" + (ret + errCode + "|" + (errMsg ?? "")).Replace("'", "''") +"' ,2," + COMPANY + "," + POS + ",'I'," + U + "," + BOSL.localsetting.SQLgetDate() + ")";
                        bool execFlag = true;
                        string execArg1 = "", execArg2 = "", execOp = "I", execTab = "EINVLog";
                        Int64 execId = -1;
                        BOSL.databasesys.SQLExec(ref RS, ref sqlUpdate, ref execFlag, ref execArg1, ref execArg2, ref execTab, ref execId, ref execOp);
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Ghi log thành công vào EInv" + "\r\n");
                    }
                    catch(Exception ex)
                    {
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi khi ghi log vào EInvLog" + "\r\n" + ex + "\r\n");
                        exSaveLog = 0;
                    }
                    goto soat;
                }

            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the stage handlers, such as a malformed OK or
                // ERR reply. Its update selects rows by batch with the same filters getSqlUpdate
                // uses, so it does not depend on invG being set. This path writes no EINVLog row.
                errCode = 39;
                errMsg = "Phát sinh lỗi khác";
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi phát sinh khác trong qua trình xử lý HDDT" + "\r\n" + ex + "\r\n");

                try
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Update ngược vào chứng từ gốc" + "\r\n");

                    bool execFlag = true;
                    string execArg1 = "", execArg2 = "", execOp = "U";
                    Int64 execId = Int64.Parse(batch);
                    sqlUpdate = "Update " + TrTab + " Set U4=3, i11='EINVERROR',i12='" + ID + "' Where B In (" + batch + ") And ET=3 And Fin=1 And i14 is not null";
                    BOSL.databasesys.SQLExec(ref RS, ref sqlUpdate, ref execFlag, ref execArg1, ref execArg2, ref TrTab, ref execId, ref execOp);

                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Update vào chứng từ gốc thành công" + "\r\n");
                }
                catch (Exception ex1)
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi khi update vào chứng từ gốc" + "\r\n" + ex1 + "\r\n");
                    erSave = 0;
                }
            }
            finally
            {
                if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }

            // Both the normal path and the catch path end here, with the same pipe layout used in
            // the return.
            soat:
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Soát lại - ErrCode:" + errCode + ", ErrMsg:" + errMsg + "  \r\n");
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Chuỗi trả về từ tạo HDDT: " + ret + "|" + errCode + "|" + errMsg + "|" + invKey + "|" + erSave + "|" + exSaveLog + "  \r\n");
            return ret + "|" + errCode + "|" + errMsg + "|" + invKey + "|" + erSave + "|" + exSaveLog;
        }

        /// <summary>
        /// Finds the document row for the batch, encodes its key, and passes trID and invKey back
        /// by ref for cancelEinv. It then queries the service. The result is
        /// "code|serial|number|publishDate|cancelDate|message". The codes are: 10 no document, 6
        /// send error, 1 current, 5 cancelled, 0 not found, 4 service error, 3 empty reply, 7
        /// exception (including a stored configuration failure), and 2 for any other status.
        /// </summary>
        public string checkEinv(string batch, string trTab, ref Int64 trID, ref string invKey, StringBuilder sbLog)
        {
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "***----------Kiểm tra HDDT có tồn tại không----------***" + "\r\n");
            //check xem ho don da tao chua. dua vao cac thong so duoi day su dung du lieu tu cac chung tu
            try
            {
                if (exception != null)
                    throw exception;
                // Coalesce(U4,-1)>=0 skips rows whose U4 is null or negative, so a row that
                // cancelEinv marked -3 is not found here again and the result is code 10.
                RS.Open("Select I, D, i11, U4 from " + trTab + " Where ET=3 And Coalesce(U4,-1)>=0 And Fin=1 And i14 Is Not Null And B=" + batch, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                Int64 id = 0;
                if (!RS.EOF)
                {
                    id = RS.Fields["I"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["I"].Value.ToString());
                    Int64 ayDate = RS.Fields["D"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["D"].Value.ToString());
                    invKey = BRITENIX.Utilities.VNPT.WebUtils.EINVEncode(id, ayDate, COMPANY);
                    trID = id;
                }
                else
                {
                    return "10|||||Không có chứng từ trong bảng " + trTab;
                }
                Models.EInvoice.VNPT.xmlCheck xmlCheckInv = new Models.EInvoice.VNPT.xmlCheck(invKey, usrN, usrP);

                string wsParams = xmlCheckInv.getCheckParams();

                string s = "";
                string errMsg = "";
                int reCount = this.timeCnt;
                // The check call is retried like the publish call. A non-empty errMsg is tested
                // before the reply, so it returns code 6 even when some attempt produced text.
                while (reCount-- > 0 && s == "")
                    s = BRITENIX.Utilities.VNPT.WebUtils.CallWebService(ref endPointCheck, ref xmlns, ref checkInvFunc, ref wsParams, timeOut,ref errMsg, sbLog);
                
                if (errMsg != "")
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi khi gửi dữ liệu lên web service: \r\n" + errMsg + "\r\n");
                    return "6|||||Lỗi khi gửi dữ liệu tra cứu HĐ lên web service: " + errMsg;
                }

                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Dữ liệu web service trả về: \r\n" + System.Web.HttpUtility.HtmlDecode(s) + "\r\n");

                if (s != "")
                {
                    // The reply is HTML-decoded before parsing. A reply starting with "ERR" goes
                    // to the error branch, and one shorter than three characters makes Substring
                    // throw, which gives code 7.
                    s = System.Web.HttpUtility.HtmlDecode(s);
                    

                    if (s.Substring(0,3) != "ERR")
                    {
                        //string de lay gia tri
                        string tokenS = "serial", tokenN = "invNum";
                        //get gia tri
                        string eserial = BRITENIX.Utilities.VNPT.WebUtils.ExtractToken(ref s, ref tokenS);
                        // An empty invNum token means the service returned no invoice for the key,
                        // which gives code 0.
                        string einoNum = BRITENIX.Utilities.VNPT.WebUtils.ExtractToken(ref s, ref tokenN);

                        if (einoNum != "")
                        {

                            tokenS = "status";
                            // A non-numeric status throws and gives code 7. Both dates pass
                            // through VNPTDate2AyDate and then DateParse, and the cancel date is
                            // only included in the status-5 result.
                            int status = Int32.Parse( BRITENIX.Utilities.VNPT.WebUtils.ExtractToken(ref s, ref tokenS));
                            string tokenPublishDate = "publishDate";
                            string epublishDate = BRITENIX.Utilities.VNPT.WebUtils.ExtractToken(ref s, ref tokenPublishDate);
                            string epublishDate2 = BRITENIX.Utilities.VNPT.WebUtils.VNPTDate2AyDate(ref epublishDate);
                            Int64 einoDate = BRITENIX.Utilities.VNPT.WebUtils.DateParse(ref epublishDate2);

                            string tokenCancelDate = "CancelDate";
                            string ecancelDate = BRITENIX.Utilities.VNPT.WebUtils.ExtractToken(ref s, ref tokenCancelDate);
                            string ecancelDate2 = BRITENIX.Utilities.VNPT.WebUtils.VNPTDate2AyDate(ref ecancelDate);
                            Int64 ecancelDate3 = BRITENIX.Utilities.VNPT.WebUtils.DateParse(ref ecancelDate2);

                            switch (status)
                            {
                                case 1:
                                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Hóa đơn đang hiện hành." + "\r\n");
                                    return "1|" + eserial + "|" + einoNum + "|" + einoDate + "||Hóa đơn đang hiện hành.";
                                case 5:
                                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Hóa đơn đã hủy." + "\r\n");
                                    return "5|" + eserial + "|" + einoNum + "|" + einoDate + "|" + ecancelDate3 + "|Hóa đơn đã hủy.";
                            }
                        }
                        else
                        {
                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Hóa đơn không tồn tại." + "\r\n");
                            return "0|||||Hóa đơn không tồn tại";
                        }
                    }
                    else
                    {
                        // The number after ':' in an error reply is passed to GetErrMsg, and its
                        // text is returned with code 4.
                        string msgError = BRITENIX.Utilities.VNPT.WebUtils.GetErrMsg(Int32.Parse(s.Split(':')[1]));
                        sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Xảy ra lỗi khi kiểm tra hóa đơn: " + msgError + "\r\n");
                        return "4|||||Web service trả về lỗi khi kiểm tra hóa đơn: " + msgError;
                    }
                }
                else
                {
                    sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Quá thời gian xử lý." + "\r\n");
                    return "3|||||Quá thời gian xử lý.";
                }

            }
            catch(Exception ex)
            {
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Lỗi khi lấy thông tin hóa đơn từ web service." + "\r\n" + ex + "\r\n");
                return "7|||||Lỗi khi lấy thông tin hóa đơn từ web service.";
            }
            finally
            {
                if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
            // Reached only when the invoice exists but its status is neither 1 nor 5.
            return "2|||||Không kiểm tra được hóa đơn.";
        }

        /// <summary>
        /// Checks the invoice first and acts on the check's code: 1 sends a cancel request, 5
        /// records an earlier cancellation, 0 clears U4, and the transient codes set U4 to -3 for a
        /// later retry. It then updates the document row found by the check and writes an EINVLog
        /// row with Op 'D'. It returns "ercode|code|message|erSave|exSaveLog", where ercode is "OK"
        /// or "ERR".
        /// </summary>
        public string cancelEinv(string batch, string TrTab, string noteHuy, StringBuilder sbLog)
        {
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "***----------Hủy HDDT----------***" + "\r\n");
            Int64 trID = 0;
            string invKey = "";
            string ret = checkEinv(batch, TrTab, ref trID, ref invKey, sbLog);
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Chuỗi kiểm tra HĐ: " + ret + "\r\n");
            string[] retArr = ret.Split('|');
            string s = "", updString="", logMsg="", ercode="ERR";
            int erCode = 11;


            // TryParse overwrites the initial 11; a non-numeric first field gives 0, which takes
            // the not-found branch. The 11 branch runs only when the check's first field is "11".
            Int32.TryParse(retArr[0], out erCode);
            //Neu kiem tra xong trang thai dang hien hanh tiep tuc huy hoa don
            if (erCode == 11)
            {
                updString = "u4=-3";
                logMsg = "Lỗi khi check HĐ.";
            }
            else
            {
                switch (erCode)
                {
                    case 1:
                        {
                            // These are the serial, number and publish date fields of a code-1
                            // check result.
                            string serial = retArr[1], soHD = retArr[2], ngaytao = retArr[3];
                            Models.EInvoice.VNPT.xmlCancel xCancel = new Models.EInvoice.VNPT.xmlCancel(acctN, acctP, invKey, usrN, usrP, noteHuy);
                            string wsParams = xCancel.getCancelParams();

                            string errMsg="";

                            int reCount = this.timeCnt;
                            // s starts as "", so the cancel call is retried while replies are
                            // empty, up to timeCnt attempts.
                            while (reCount-- > 0 && s == "")
                                s = BRITENIX.Utilities.VNPT.WebUtils.CallWebService(ref endPointCancel, ref xmlns, ref cancelFunc, ref wsParams, timeOut, ref errMsg, sbLog);

                            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Chuỗi dữ liệu hủy hóa đơn web service trả về: " + s + "\r\n");

                            // A send error reported through errMsg takes priority over any reply
                            // text and becomes code 12 with U4 set to -3.
                            if (errMsg != "")
                            {
                                logMsg = "Lỗi khi gửi dữ liệu hủy HĐ lên web service.";
                                updString = "u4=-3";
                                erCode = 12;
                                break;
                            }

                            if (s != "")
                            {
                                if (s.Substring(0, 2) == "OK")
                                {
                                    //Xu ly update hoa don

                                    string husd = s.Split(':')[1];
                                    // The text after the first ':' of an OK reply is the cancel
                                    // date; for "OK:x", "x" goes through VNPTDate2AyDate and then
                                    // DateParse.
                                    string husd2 = BRITENIX.Utilities.VNPT.WebUtils.VNPTDate2AyDate(ref husd);
                                    long husd3 = BRITENIX.Utilities.VNPT.WebUtils.DateParse(ref husd2);

                                    // A successful cancel stores U4=0, the serial and number, the
                                    // publish date from the check in i5, and the cancel date in
                                    // i6.
                                    updString = "u4=0, i11='" + serial.Replace("'", "''") + "', i12='" + soHD.Replace("'", "''") + "', i5=" + Int64.Parse(ngaytao) + ", i6=" + husd3;
                                    logMsg = "Hủy hóa đơn điện tử thành công.";
                                    ercode = "OK";
                                }
                                else
                                {
                                    logMsg = "Kiểm tra lại xử lý sự cố. " + s;
                                    updString = "u4=-3";
                                    // A non-OK reply is kept in the message and recorded as code 9
                                    // with U4 set to -3.
                                    erCode = 9;
                                }
                            }
                            else
                            {
                                logMsg = "Quá thời gian xử lý.";
                                updString = "u4=-3";
                                erCode = 3;
                            }
                            break;
                        }
                    case 0:
                        {
                            // The invoice is not found on the service, so U4 is set back to NULL.
                            updString = "u4=NULL";
                            logMsg = "Hóa đơn điện tử không tồn tại.";
                            break;
                        }
                    case 5:
                        {
                            logMsg = "Hóa đơn điện tử đã hủy.";
                            string serial = retArr[1], soHD = retArr[2], ngaytao = retArr[3], husd = retArr[4];
                            // Already cancelled on the service, so this branch stores the same
                            // fields as a new cancel, taking both dates from the check result, and
                            // reports OK.
                            updString = "u4=0, i11='" + serial.Replace("'", "''") + "', i12='" + soHD.Replace("'", "''") + "', i5=" + Int64.Parse(ngaytao) + ", i6=" + Int64.Parse(husd);
                            ercode = "OK";
                            break;
                        }
                    case 2:
                    case 3:
                    case 4:
                    case 6:
                    case 7:
                    case 10:
                        {
                            //Thu lai luc sau
                            logMsg = retArr[5];
                            // These codes mean the check itself could not finish. U4=-3 marks the
                            // row, and the message is the check's sixth field.
                            updString = "u4=-3";
                            break;
                        }
                }
            }

            int erSave = 1, exSaveLog = 1;
            // Update ngược vào chứng từ gốc 
            try
            {
                // trID comes from checkEinv by ref and stays 0 when the check found no document
                // row.
                string sqlUpdate = "Update " + TrTab + " Set "+ updString + " Where I In (" + trID + ")";
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") +  "Chuỗi SQL update: " + sqlUpdate + "\r\n");
                bool execFlag = true;
                string execArg1 = "", execArg2 = "", execOp = "U";
                Int64 execId = -1;
                BOSL.databasesys.SQLExec(ref RS, ref sqlUpdate, ref execFlag, ref execArg1, ref execArg2, ref TrTab, ref execId, ref execOp);
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Update thành công.\r\n");
            }
            catch(Exception ex)
            {
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Update thất bại\r\n" + ex + "\r\n");
                erSave = 0;
            } 
            // Ghi log vao bảng Eingvlog
            try
            {
                string logTemp = ercode + "|" + erCode + "|" + logMsg;
                // The log row uses ercode, erCode and the message joined by '|', with quotes
                // doubled. Unlike createInvoiceVNPT, it takes its date from WebUtils.SQLgetDate.
                string sqlUpdate = "Insert Into EINVLog(B, ercode, reqdate, remark, T, cc, pos, Op, SysU, SysD)  Values(" + batch + "," + erCode + "," + BRITENIX.Utilities.VNPT.WebUtils.SQLgetDate() + ",N'" + logTemp.Replace("'", "''") + "', 2," + COMPANY + "," + POS + ",'D'," + U + "," + BRITENIX.Utilities.VNPT.WebUtils.SQLgetDate() + ")";
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") +  "Chuỗi SQL insert: " + sqlUpdate + "\r\n");
                bool execFlag = true;
                string execArg1 = "", execArg2 = "", execOp = "I", execTab = "EINVLog";
                Int64 execId = -1;
                BOSL.databasesys.SQLExec(ref RS, ref sqlUpdate, ref execFlag, ref execArg1, ref execArg2, ref execTab, ref execId, ref execOp);
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Insert thành công.\r\n");
            }
            catch (Exception ex)
            {
                sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Insert thất bại\r\n" + ex + "\r\n");
                exSaveLog = 0;
            }
            sbLog.Append(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff tt 'GMT'z >> ") + "Chuỗi trả về khi hủy HĐ: "  + ercode + "|" + erCode + "|" + logMsg + "|" + erSave + "|" + exSaveLog + "\r\n");
            // An example return is "OK|1|message|1|1", with the last two fields being the update
            // and log flags.
            return ercode + "|" + erCode + "|" + logMsg + "|" + erSave + "|" + exSaveLog;
        }

        /// <summary>
        /// Encodes the key of the first final document row in the batch for this POS, using the
        /// same encoder as createInvoiceVNPT. Any failure, including no row, is swallowed and gives
        /// "". The RS parameter is opened and closed here, so the caller must not have it open.
        /// </summary>
        string getInvKey(string TrTab, string batch, ADODB.Recordset RS)
        {
            string invKey = "";
            Int64 dInvDate = 0;
            try
            {
                string sqlString = "Select I INVKEY, i2 INVDATE From " + TrTab + " Where ET=3 And i14 is not null And Fin=1 And B=" + batch + " And DstID=" + POS;
                RS.Open(sqlString, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                if (!RS.EOF)
                {
                    dInvDate = RS.Fields["INVDATE"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["INVDATE"].Value.ToString());
                    invKey =RS.Fields["INVKEY"].Value is DBNull ? "" : BRITENIX.Utilities.VNPT.WebUtils.EINVEncode(Int64.Parse(RS.Fields["INVKEY"].Value.ToString()), dInvDate, COMPANY);
                }
                else
                    throw new Exception();
            }
            catch { }
            finally
            {
                if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
            return invKey;
        }

        string getSqlUpdate(string TrTab, string batch, ADODB.Recordset RS)
        {
            string sqlUpdate = "";
            string invG = "", invN = "";
            try
            {
                string sqlString = "Select I, N, i2 INVDATE From " + TrTab + " Where ET=3 And i14 is not null And Fin=1 And B=" + batch + " And DstID=" + POS;
                RS.Open(sqlString, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
                if (!RS.EOF)
                {
                    invN = RS.Fields["N"].Value is DBNull ? "" : RS.Fields["N"].Value.ToString();

                    
                    Int64 invDate = RS.Fields["INVDATE"].Value is DBNull ? 0 : Int64.Parse(RS.Fields["INVDATE"].Value.ToString());
                    invG = RS.Fields["I"].Value is DBNull ? "" : RS.Fields["I"].Value.ToString();
                    sqlUpdate = "Update " + TrTab + " Set U4=3, i11='EINVERROR',i12='" + invN + "' Where I In (" + invG + ")";
                }
                else
                    throw new Exception();
            }
            catch { }
            finally
            {
                if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
            return sqlUpdate;
        }

        //shared method
        public static string getMST(string mst, string TrTab, ADODB.Connection conn)
        {
            // This static lookup uses its own recordset on the given connection, so it does not
            // touch any instance's RS.
            ADODB.Recordset RS = new ADODB.Recordset();
            RS.ActiveConnection = conn;

            string cusName = "", cusAddr = "", email = "";
            // Takes the most recent row, ordered by D, whose I14 equals the given tax number.
            // Quotes are doubled, and a null mst searches for "".
            string cmdString = "SELECT TOP 1 I14 mst, I13 khach, I15 diaChi, I16 ngMua, I17 mail FROM " + TrTab + " Where I14='" + (mst ?? "").Replace("'", "''") + "' Order By D Desc";


            try
            {
                RS.Open(cmdString, Type.Missing, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);

                if (!RS.EOF)
                {                    
                    // A value stored as the text "null" in any case is treated like DBNull and
                    // becomes "".
                    cusName = RS.Fields["KHACH"].Value is DBNull ? "" : (RS.Fields["KHACH"].Value.ToString().ToLower() != "null" ? RS.Fields["KHACH"].Value.ToString() : "");
                    cusAddr = RS.Fields["DIACHI"].Value is DBNull ? "" : (RS.Fields["DIACHI"].Value.ToString().ToLower() != "null" ? RS.Fields["DIACHI"].Value.ToString() : "");
                    email = RS.Fields["MAIL"].Value is DBNull ? "" : (RS.Fields["MAIL"].Value.ToString().ToLower() != "null" ? RS.Fields["MAIL"].Value.ToString() : "");
                    
                    // Returns "name|address|email", e.g. "A|B|" when email is empty. Both no row
                    // and any error give "".
                    return cusName + "|" + cusAddr + "|" + email;
                }
                else
                    throw new Exception();
            }
            catch
            {
                return "";
            }
            finally
            {
                if (RS.State != ADODB.ObjectStateEnum.adStateClosed)
                    RS.Close();
            }
        }

        /// <summary>
        /// A one-call entry point: because the constructor never throws, a configuration failure
        /// comes back as an ERR|29 result. The trace built during the call is copied into log
        /// afterwards.
        /// </summary>
        public static string createInvVNPT(string sqlCommand, string trType, string trTab, string batch, string sysU, string posID, string companyID, string wShiftID, ADODB.Connection conn, ref string log)
        {
            StringBuilder sb = new StringBuilder();
            EInvoiceService eInvoiceService = new EInvoiceService(sysU, posID, companyID, wShiftID, conn, sb);
            string res = eInvoiceService.CreateInvoice(trType, batch, sqlCommand, trTab, sb);
            log = sb.ToString();
            return res;
        }
    }
}
