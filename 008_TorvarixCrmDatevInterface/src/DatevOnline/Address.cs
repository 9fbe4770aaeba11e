/*
 * Holds a party's postal and contact data and turns it into an address element in the invoice XML
 * namespace. Name, zip and city are written on every call and must be non-null, because XAttribute
 * rejects a null value. Each other field becomes an attribute only when it has non-blank text, in
 * a fixed order after those three.
 */
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class Address
    {
        public string Name { get; set; }

        public string Street { get; set; }

        public string BoxNo { get; set; }

        public string Zip { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        public string EMail { get; set; }

        public string Gln { get; set; }

        public string PartyId { get; set; }

        public XElement ToXml()
        {
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            XElement xel = new XElement(ns + "address",
                new XAttribute("name", Name),
                new XAttribute("zip", Zip),
                new XAttribute("city", City));
            // Null, empty and whitespace-only values are all left out rather than written as empty
            // attributes, so a street of "  " gives no street attribute. The same rule holds for
            // every field below.
            if (!string.IsNullOrWhiteSpace(Street))
            {
                xel.Add(new XAttribute("street", Street));
            }
            if (!string.IsNullOrWhiteSpace(BoxNo))
            {
                xel.Add(new XAttribute("boxno", BoxNo));
            }
            if (!string.IsNullOrWhiteSpace(Country))
            {
                xel.Add(new XAttribute("country", Country));
            }
            if (!string.IsNullOrWhiteSpace(Phone))
            {
                xel.Add(new XAttribute("phone", Phone));
            }
            if (!string.IsNullOrWhiteSpace(Fax))
            {
                xel.Add(new XAttribute("fax", Fax));
            }
            if (!string.IsNullOrWhiteSpace(EMail))
            {
                xel.Add(new XAttribute("email", EMail));
            }
            if (!string.IsNullOrWhiteSpace(Gln))
            {
                xel.Add(new XAttribute("gln", Gln));
            }
            if (!string.IsNullOrWhiteSpace(PartyId))
            {
                xel.Add(new XAttribute("party_id", PartyId));
            }
            return xel;
        }
    }
}
