/*
 * Maps one invoice line item between a CRM Entity record and an invoice_item_list XML element. The
 * record constructor reads each scalar value through DatevQuery, keyed by a DatevAttributeType.
 * The PriceLineAmount and AccountingInfo lists start empty and are filled by the caller. ToXml
 * writes the scalars as attributes, then appends each nested object's own XML as a child element.
 * ToString gives a multi-line text dump of the same data, with the nested objects included.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class RechnungsPosition
    {
        public string DeliveryNoteId { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public string ProductId { get; set; }
        public string DescriptionShort { get; set; }
        /// <summary>
        /// Required: ToXml throws when this has no value, while every other scalar property is
        /// simply left out of the XML when missing.
        /// </summary>
        public decimal? Quantity { get; set; }
        public string OrderUnit { get; set; }
        public decimal? NetProductPrice { get; set; }
        public decimal? GrossProductPrice { get; set; }

        public List<PriceLineAmount> PriceLineAmounts { get; set; }
        public List<AccountingInfo> AccountingInfos { get; set; }

        /// <summary>
        /// Leaves every scalar null but makes sure both lists exist, so ToXml and ToString can loop
        /// over them without null checks.
        /// </summary>
        public RechnungsPosition()
        {
            this.PriceLineAmounts = new List<PriceLineAmount>();
            this.AccountingInfos = new List<AccountingInfo>();
        }

        /// <summary>
        /// Chains to this() so the lists exist, then reads each scalar with the getter matching its
        /// type. Values the query yields as null stay null, and a missing quantity is not caught
        /// here; it only surfaces when ToXml is called.
        /// </summary>
        public RechnungsPosition(DatevQuery datevQuery, Entity record) : this()
        {
            this.DeliveryDate = datevQuery.GetDateTimeValue(DatevAttributeType.Rechnungsposition_Lieferdatum, record);
            this.DeliveryNoteId = datevQuery.GetTextValue(DatevAttributeType.Rechnungsposition_Lieferscheinnummer, record);
            this.DescriptionShort = datevQuery.GetTextValue(DatevAttributeType.Rechnungsposition_Artikelbezeichnung, record);
            this.GrossProductPrice = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsposition_Brutto_Einzelpreis, record);
            this.NetProductPrice = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsposition_Netto_Einzelpreis, record);
            this.OrderUnit = datevQuery.GetTextValue(DatevAttributeType.Rechnungsposition_Mengenbezeichnung, record);
            this.ProductId = datevQuery.GetTextValue(DatevAttributeType.Rechnungsposition_Artikelnummer, record);
            this.Quantity = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsposition_Menge, record);
        }

        public XElement ToXml()
        {
            // Checked before anything is built, so a line without a quantity produces an
            // InvalidOperationException instead of a partial element.
            if((! this.Quantity.HasValue))
            {
                throw new InvalidOperationException("Quantity missing.");
            }

            //<invoice_item_list >
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            // Passing null makes the XElement constructor skip the description attribute, so
            // description_short is written whenever it is non-null, even if blank, unlike the
            // later string attributes, which need non-whitespace text. Quantity gets two decimals
            // with a dot separator, e.g. 3m becomes "3.00" and 12.5m becomes "12.50".
            XElement ele = new XElement(ns + "invoice_item_list",
                    this.DescriptionShort != null ? new XAttribute("description_short", this.DescriptionShort) : null,
                    new XAttribute("quantity", this.Quantity.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            // Blank or whitespace-only text counts as missing here, and the same holds for the
            // product id and order unit checks below.
            if(! string.IsNullOrWhiteSpace(this.DeliveryNoteId))
            {
                ele.Add(new XAttribute("deliverynote_id", this.DeliveryNoteId));
            }
            if(this.DeliveryDate.HasValue)
            {
                // Only the date part is written, as a four-digit year, two-digit month and
                // two-digit day joined by hyphens, so the time of day is dropped.
                ele.Add(new XAttribute("delivery_date", this.DeliveryDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }
            if(! string.IsNullOrWhiteSpace(this.ProductId))
            {
                ele.Add(new XAttribute("product_id", this.ProductId));
            }
            if(! string.IsNullOrWhiteSpace(this.OrderUnit))
            {
                ele.Add(new XAttribute("order_unit", this.OrderUnit));
            }
            // Prices use the same two-decimal invariant format as the quantity, and a zero price
            // is still written because only a missing value is skipped.
            if(this.NetProductPrice.HasValue)
            {
                ele.Add(new XAttribute("net_product_price", this.NetProductPrice.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if(this.GrossProductPrice.HasValue)
            {
                ele.Add(new XAttribute("gross_product_price", this.GrossProductPrice.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            // Child elements are added after all attributes, and every price line comes before
            // every accounting info, following the order of these two loops.
            foreach (var line in this.PriceLineAmounts)
            {
                ele.Add(line.ToXml());
            }
            foreach(var accInfo in this.AccountingInfos)
            {
                ele.Add(accInfo.ToXml());
            }

            //</invoice_item_list>
            return ele;
        }

        /// <summary>
        /// Writes one "Name: value" line per property, with "[null]" for missing numbers and dates,
        /// formatted with the current culture rather than the invariant one used in ToXml.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("DeliveryNoteId: " + this.DeliveryNoteId);
            sb.AppendLine("DeliveryDate: " + (this.DeliveryDate.HasValue ? this.DeliveryDate.ToString() : "[null]"));
            sb.AppendLine("ProductId: " + this.ProductId);
            sb.AppendLine("DescriptionShort: " + this.DescriptionShort);
            sb.AppendLine("Quantity: " + (this.Quantity.HasValue ? this.Quantity.ToString() : "[null]"));
            sb.AppendLine("OrderUnit: " + this.OrderUnit);
            sb.AppendLine("NetProductPrice: " + (this.NetProductPrice.HasValue ? this.NetProductPrice.ToString() : "[null]"));
            sb.AppendLine("GrossProductPrice: " + (this.GrossProductPrice.HasValue ? this.GrossProductPrice.ToString() : "[null]"));
            sb.AppendLine("PriceLineAmounts:");
            // Each nested object's own multi-line text is appended as a block under its heading.
            foreach(var pl in this.PriceLineAmounts)
            {
                sb.AppendLine(pl.ToString());
            }
            sb.AppendLine("AccountingInfos:");
            foreach (var acc in this.AccountingInfos)
            {
                sb.AppendLine(acc.ToString());
            }
            return sb.ToString();
        }
    }
}
