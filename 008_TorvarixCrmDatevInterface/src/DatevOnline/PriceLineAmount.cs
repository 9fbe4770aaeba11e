namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    using System;
    using System.Globalization;
    using System.Text;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;

    /// <summary>
    /// Class that represents a price line amount of the <see href="http://xml.datev.de/bedi/tps/invoice/v030">http://xml.datev.de/bedi/tps/invoice/v030</see> DATEV Online XML Schema
    /// </summary>
    public class PriceLineAmount
    {
        /// <summary>
        /// Gets or sets the net price line amount.
        /// </summary>
        /// <value>
        /// The net price line amount.
        /// </value>
        public decimal? NetPriceLineAmount { get; set; }

        /// <summary>
        /// Gets or sets the gross price line amount.
        /// </summary>
        /// <value>
        /// The gross price line amount.
        /// </value>
        public decimal? GrossPriceLineAmount { get; set; }

        /// <summary>
        /// Gets or sets the tax amount.
        /// </summary>
        /// <value>
        /// The tax amount.
        /// </value>
        public decimal? TaxAmount { get; set; }

        /// <summary>
        /// Gets or sets the tax.
        /// </summary>
        /// <value>
        /// The tax.
        /// </value>
        public decimal? Tax { get; set; }

        /// <summary>
        /// Gets or sets the currency.
        /// </summary>
        /// <value>
        /// The currency.
        /// </value>
        public string Currency { get; set; }

        /// <summary>
        /// Gets or sets the cause of tax exemption.
        /// </summary>
        /// <value>
        /// The cause of tax exemption.
        /// </value>
        public string CauseOfTaxExemption { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PriceLineAmount"/> class.
        /// </summary>
        /// <param name="datevQuery">The datev query.</param>
        /// <param name="record">The CRM record.</param>
        public PriceLineAmount(DatevQuery datevQuery, Entity record)
        {
            // Each field is looked up independently; types without a configured row or value stay
            // null.
            this.CauseOfTaxExemption = datevQuery.GetTextValue(DatevAttributeType.Rechnungsposition_Preis_GrundfürdieSteuerbefreiung, record);
            this.Currency = datevQuery.GetTextValue(DatevAttributeType.Rechnungsposition_Preis_Währung, record);
            this.GrossPriceLineAmount = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsposition_Preis_Brutto_Positionsbetrag, record);
            this.NetPriceLineAmount = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsposition_Preis_Netto_Positionsbetrag, record);
            this.Tax = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsposition_Preis_Steuersatz, record);
            this.TaxAmount = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsposition_Preis_Steuerbetrag, record);
        }

        /// <summary>
        /// Retrieves an XElement (including the defined sub-elements) out of the object defined in this class.
        /// </summary>
        /// <returns>Resulting XElement</returns>
        /// <exception cref="InvalidOperationException">Tax missing.</exception>
        public XElement ToXml()
        {
            // The tax rate is the only attribute written unconditionally, and it is also needed
            // below to decide about tax_amount.
            if (!this.Tax.HasValue)
            {
                throw new InvalidOperationException("Tax missing.");
            }

            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            var result = new XElement(
                ns + "price_line_amount",
                new XAttribute("tax", this.Tax.Value.ToString("0.00", CultureInfo.InvariantCulture)));

            if (this.NetPriceLineAmount != null)
            {
                result.Add(new XAttribute("net_price_line_amount", this.NetPriceLineAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (this.GrossPriceLineAmount != null)
            {
                result.Add(new XAttribute("gross_price_line_amount", this.GrossPriceLineAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            // The tax amount is written only for a non-zero rate; with a rate of 0 it is left out
            // even when a value was retrieved.
            if (this.TaxAmount != null && this.Tax.Value != decimal.Zero)
            {
                result.Add(new XAttribute("tax_amount", this.TaxAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (!string.IsNullOrWhiteSpace(this.Currency))
            {
                result.Add(new XAttribute("currency", this.Currency));
            }

            // The exemption cause is independent of the rate check and is written whenever it is
            // non-blank.
            if (!string.IsNullOrWhiteSpace(this.CauseOfTaxExemption))
            {
                result.Add(new XAttribute("cause_of_tax_exemption", this.CauseOfTaxExemption));
            }

            return result;
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            // Null amounts are shown as "[null]" so they can be told apart from zero in traces.
            result.AppendLine("NetPriceLineAmount: " + (this.NetPriceLineAmount.HasValue ? this.NetPriceLineAmount.ToString() : "[null]"));
            result.AppendLine("GrossPriceLineAmount: " + (this.GrossPriceLineAmount.HasValue ? this.GrossPriceLineAmount.ToString() : "[null]"));
            result.AppendLine("TaxAmount: " + (this.TaxAmount.HasValue ? this.TaxAmount.ToString() : "[null]"));
            result.AppendLine("Tax: " + (this.Tax.HasValue ? this.Tax.ToString() : "[null]"));
            result.AppendLine("Currency: " + this.Currency);
            result.AppendLine("CauseOfTaxExemption: " + this.CauseOfTaxExemption);
            return result.ToString();
        }
    }
}
