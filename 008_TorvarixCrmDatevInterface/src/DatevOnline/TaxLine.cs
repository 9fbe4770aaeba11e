using Microsoft.Xrm.Sdk;
using System;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    /// <summary>
    /// Tax breakdown for one tax rate, written as a tax_line child of total_amount.
    /// </summary>
    public class TaxLine
    {
        /// <summary>
        /// Enthält den Nettopositionsbetrag in der Rechnung für einen Umsatzsteuersatz.
        /// </summary>
        public decimal? NetPriceLineAmount { get; set; }
        /// <summary>
        /// Enthält den Bruttopositionsbetrag in der Rechnung für einen Umsatzsteuersatz.
        /// </summary>
        public decimal? GrossPriceLineAmount { get; set; }
        /// <summary>
        /// Enthält den Prozentsatz der Umsatzsteuer, der für einen Umsatzsteuersatz in der Rechnung angegeben wird.
        /// </summary>
        public decimal? Tax { get; set; }
        /// <summary>
        /// Enthält den Betrag für einen ermittelten Steuersatz. Das Element ist optional.
        /// </summary>
        public decimal? TaxAmount { get; set; }
        /// <summary>
        /// Enthält den dreistelligen ISO-Code für die Währung des Rechnungsbetrags.
        /// Der Währungscode muss so gewählt sein, dass er dem Währungscode in der Praxisdatenbank entspricht.
        /// Wenn das Attribut in der XML-Datei des DATEV-Formats fehlt, so gilt die Basiswährung.
        /// </summary>
        public string Currency { get; set; }

        public TaxLine(DatevQuery datevQuery, Entity record)
        {
            this.Currency = datevQuery.GetTextValue(DatevAttributeType.Steuerposition_Währung, record);
            this.GrossPriceLineAmount = datevQuery.GetNumberValue(DatevAttributeType.Steuerposition_Brutto_Positionsbetrag, record);
            this.NetPriceLineAmount = datevQuery.GetNumberValue(DatevAttributeType.Steuerposition_Netto_Positionsbetrag, record);
            this.Tax = datevQuery.GetNumberValue(DatevAttributeType.Steuerposition_Steuersatz, record);
            this.TaxAmount = datevQuery.GetNumberValue(DatevAttributeType.Steuerposition_Steuerbetrag, record);
        }

        public XElement ToXml()
        {
            // The tax rate is the only required value; a line without it throws instead of
            // producing a rate-less tax_line.
            if(! this.Tax.HasValue)
            {
                throw new InvalidOperationException("Tax missing.");
            }

            //<tax_line>
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            // The rate is written with two decimals, e.g. 19 becomes "19.00" and 7 becomes "7.00".
            var ele = new XElement(ns + "tax_line", new XAttribute("tax", this.Tax.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            // Unlike the item and total amounts, zero here is treated like a missing value, so a
            // zero-rate line that carries only zero amounts is written with just the tax
            // attribute.
            if(this.NetPriceLineAmount.HasValue && this.NetPriceLineAmount.Value != 0)
            {
                ele.Add(new XAttribute("net_price_line_amount", this.NetPriceLineAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (this.GrossPriceLineAmount.HasValue && this.GrossPriceLineAmount.Value != 0)
            {
                ele.Add(new XAttribute("gross_price_line_amount", this.GrossPriceLineAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (this.TaxAmount.HasValue && this.TaxAmount.Value != 0)
            {
                ele.Add(new XAttribute("tax_amount", this.TaxAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            // Currency is left out when blank, which per the currency summary above means the base
            // currency applies.
            if(! string.IsNullOrWhiteSpace(this.Currency))
            {
                ele.Add(new XAttribute("currency", this.Currency));
            }
            //</tax_line>
            return ele;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("NetPriceLineAmount: " + (this.NetPriceLineAmount.HasValue ? this.NetPriceLineAmount.ToString() : "[null]"));
            sb.AppendLine("GrossPriceLineAmount: " + (this.GrossPriceLineAmount.HasValue ? this.GrossPriceLineAmount.ToString() : "[null]"));
            sb.AppendLine("Tax: " + (this.Tax.HasValue ? this.Tax.ToString() : "[null]"));
            sb.AppendLine("TaxAmount: " + (this.TaxAmount.HasValue ? this.TaxAmount.ToString() : "[null]"));
            sb.AppendLine("Currency: " + this.Currency);
            return sb.ToString();
        }
    }
}
