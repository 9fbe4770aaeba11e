/*
 * Wraps a type/content pair as an accounting_additional_info element in the invoice namespace;
 * both properties must be non-null, since XAttribute rejects null values.
 */
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class AccountingAdditionalInfo
    {
        public string Type { get; set; }
        public string Content { get; set; }

        public XElement ToXml()
        {
            XNamespace ns = @"http://xml.datev.de/bedi/tps/invoice/v030";
            return new XElement(ns + "accounting_additional_info",
                new XAttribute("type", Type),
                new XAttribute("content", Content));
        }
    }
  
}
