/*
 * Turns a type and content pair into an additional_info_footer element; both values must be
 * non-null, because XAttribute rejects null.
 */
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class AdditionalInfoFooter
    {
        public string Type { get; set; }

        public string Content { get; set; }

        public XElement ToXml()
        {
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            return new XElement(ns + "additional_info_footer",
                new XAttribute("type", Type),
                new XAttribute("content", Content));
        }
    }
}
