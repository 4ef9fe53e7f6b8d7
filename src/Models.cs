/*
 * Builds the XML that the e-invoice web service calls take. Product, Invoice and Invs nest LINQ to
 * XML elements: each Product becomes a child of an Invoice's Products element, and the Invoice
 * goes under Invoices/Inv next to its key. xmlCreate serializes that whole tree into one string
 * and sends it as the text of xmlInvData, while xmlCheck and xmlCancel take only plain values. All
 * three turn their argument elements into one flat string through xmlParams.Join when they are
 * constructed, and their get...Params methods return it unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRITENIX.Models.EInvoice.VNPT
{
    //Mot dong hang hoa
    public class Product
    {
        /// <summary>
        /// Built once in the constructor and never changed afterwards. It is internal so that
        /// Invoice, in this assembly, can embed it. A null argument gives an empty element rather
        /// than an error.
        /// </summary>
        internal readonly XElement xml;

        public Product(string code, string name, string unit, string quantity, string price, string amount)
        {
            // Child order follows the argument order. Every value is already a formatted string,
            // so no number or culture formatting happens here.
            xml = new XElement("Product", new XElement("Code", code), new XElement("ProdName", name), new XElement("ProdUnit", unit),
                new XElement("ProdQuantity", quantity), new XElement("ProdPrice", price), new XElement("Amount", amount));
        }
    }

    //Du lieu mot hoa don
    public class Invoice
    {
        internal readonly XElement xml;

        public Invoice(string cusCode, string buyer, string cusName, string cusAddress, string cusPhone, string cusTaxCode, string paymentMethod,
            List<Product> products, string total, string vatRate, string vatAmount, string amount, string amountInWords, string remarks,
            string invDate, string templateCode, string sellerName, string sellerAddress, string shopName, string docNo, string parentCompany,
            string docDate, string invType, string workShift, string email, string shopCode, string amountNoVat, string vatAmount0,
            string amount0, string amount5, string vatAmount5, string amount10, string vatAmount10)
        {
            // products must not be null, since Select runs on it; an empty list gives an empty
            // Products element. XElement copies an element that already has a parent, so a Product
            // used in two invoices appears in both.
            xml = new XElement("Invoice", new XElement("CusCode", cusCode), new XElement("Buyer", buyer), new XElement("CusName", cusName),
                new XElement("CusAddress", cusAddress), new XElement("CusPhone", cusPhone), new XElement("CusTaxCode", cusTaxCode),
                new XElement("PaymentMethod", paymentMethod), new XElement("Products", products.Select(p => p.xml)),
                new XElement("Total", total), new XElement("VATRate", vatRate), new XElement("VATAmount", vatAmount),
                new XElement("Amount", amount), new XElement("AmountInWords", amountInWords), new XElement("Remarks", remarks),
                new XElement("InvDate", invDate), new XElement("TemplateCode", templateCode), new XElement("SellerName", sellerName),
                new XElement("SellerAddress", sellerAddress), new XElement("ShopName", shopName), new XElement("DocNo", docNo),
                new XElement("ParentCompany", parentCompany), new XElement("DocDate", docDate), new XElement("InvType", invType),
                new XElement("WorkShift", workShift), new XElement("Email", email), new XElement("ShopCode", shopCode),
                new XElement("AmountNoVAT", amountNoVat), new XElement("VATAmount0", vatAmount0), new XElement("Amount0", amount0),
                new XElement("Amount5", amount5), new XElement("VATAmount5", vatAmount5), new XElement("Amount10", amount10),
                new XElement("VATAmount10", vatAmount10));
        }
    }

    //Lo hoa don gui len web service
    public class Invs
    {
        internal readonly XElement xml;

        public Invs(string key, Invoice invoice)
        {
            // Only one Inv is ever written, so each batch carries exactly one invoice and its key,
            // with key placed before Invoice.
            xml = new XElement("Invoices", new XElement("Inv", new XElement("key", key), invoice.xml));
        }
    }

    //Tham so ham ImportAndPublishInv
    public class xmlCreate
    {
        readonly string parameters;

        public xmlCreate(string account, string accountPassword, Invs invs, string username, string password, string pattern, string serial, string convert)
        {
            // The invoice tree is serialized without whitespace and given as string content, so
            // XElement escapes its angle brackets and ampersands. The receiver gets it as text
            // inside xmlInvData and has to parse it again. Keep each name's case as written: this
            // call uses username and password, the other two use userName and userPass.
            parameters = xmlParams.Join(new XElement("Account", account), new XElement("ACpass", accountPassword),
                new XElement("xmlInvData", invs.xml.ToString(SaveOptions.DisableFormatting)), new XElement("username", username),
                new XElement("password", password), new XElement("pattern", pattern), new XElement("serial", serial), new XElement("convert", convert));
        }

        public string getCreateParams()
        {
            return parameters;
        }
    }

    //Tham so ham listInvByCusFkey
    public class xmlCheck
    {
        readonly string parameters;

        public xmlCheck(string key, string username, string password)
        {
            // fromDate and toDate are always sent empty, so only key, userName and userPass carry
            // values.
            parameters = xmlParams.Join(new XElement("key", key), new XElement("fromDate", ""), new XElement("toDate", ""),
                new XElement("userName", username), new XElement("userPass", password));
        }

        public string getCheckParams()
        {
            return parameters;
        }
    }

    //Tham so ham cancelInv
    public class xmlCancel
    {
        readonly string parameters;

        public xmlCancel(string account, string accountPassword, string key, string username, string password, string note)
        {
            // The key goes in an element named fkey here, not key as in xmlCheck.
            parameters = xmlParams.Join(new XElement("Account", account), new XElement("ACpass", accountPassword), new XElement("fkey", key),
                new XElement("userName", username), new XElement("userPass", password), new XElement("note", note));
        }

        public string getCancelParams()
        {
            return parameters;
        }
    }

    static class xmlParams
    {
        /// <summary>
        /// Concatenates the elements as siblings with no root and no formatting: elements a=1 and
        /// b=2 give &lt;a&gt;1&lt;/a&gt;&lt;b&gt;2&lt;/b&gt;. The result is a fragment meant to sit
        /// between the opening and closing tags of the function, the way CallWebService places
        /// wsParams.
        /// </summary>
        internal static string Join(params XElement[] elements)
        {
            return string.Concat(elements.Select(e => e.ToString(SaveOptions.DisableFormatting)));
        }
    }
}
