/*
 * Holds one bank account and turns it into an account XML element in the invoice namespace, or
 * into a multi-line text dump for tracing. ToXml writes the bank name unconditionally and each of
 * the other five fields only when it has non-blank text, while ToString lists all six fields
 * whatever their content.
 */
using System;
using System.Text;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class Account
    {
        public String BankAccount { get; set; }
        public String BankCode { get; set; }
        public String BankName { get; set; }
        public String BankCountry { get; set; }
        public String Iban { get; set; }
        public String SwiftCode { get; set; }

        public XElement ToXml()
        {
            XNamespace ns = @"http://xml.datev.de/bedi/tps/invoice/v030";
            // BankName is written in every case, so it must not be null, because XAttribute
            // rejects a null value with ArgumentNullException.
            XElement xAccount = new XElement(ns + "account", new XAttribute("bank_name", BankName));

            // Null, empty or whitespace-only values are left out instead of becoming empty
            // attributes; e.g. an account with only an IBAN yields just bank_name and iban.
            if (string.IsNullOrWhiteSpace(BankAccount) == false) xAccount.Add(new XAttribute("bank_account", BankAccount));
            if (string.IsNullOrWhiteSpace(BankCode) == false) xAccount.Add(new XAttribute("bank_code", BankCode));
            if (string.IsNullOrWhiteSpace(BankCountry) == false) xAccount.Add(new XAttribute("bank_country", BankCountry));
            if (string.IsNullOrWhiteSpace(Iban) == false) xAccount.Add(new XAttribute("iban", Iban));
            if (string.IsNullOrWhiteSpace(SwiftCode) == false) xAccount.Add(new XAttribute("swiftcode", SwiftCode));

            return xAccount;
        }

        public override String ToString()
        {
            StringBuilder sbOut = new StringBuilder();
            sbOut.AppendLine("BankAccount:" + BankAccount);
            sbOut.AppendLine("BankCode:" + BankCode);
            sbOut.AppendLine("BankName:" + BankName);
            sbOut.AppendLine("BankCountry:" + BankCountry);
            sbOut.AppendLine("Iban:" + Iban);
            sbOut.AppendLine("SwiftCode:" + SwiftCode);
            return sbOut.ToString();
        }
    }
  
}
