namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    using System;
    using System.Globalization;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;

    /// <summary>
    /// Class that represents a discount entry of the <see href="http://xml.datev.de/bedi/tps/invoice/v030">http://xml.datev.de/bedi/tps/invoice/v030</see> DATEV Online XML Schema
    /// </summary>
    public class Discount
    {
        /// <summary>
        /// Gets or sets the payment date on which the discount expires.
        /// </summary>
        /// <value>
        /// The payment date.
        /// </value>
        public DateTime? PaymentDate { get; set; }

        /// <summary>
        /// Gets or sets the discount percentage.
        /// </summary>
        /// <value>
        /// The discount percentage.
        /// </value>
        public decimal? DiscountPercentage { get; set; }

        /// <summary>
        /// Gets or sets the discount base amount.
        /// </summary>
        /// <value>
        /// The discount base amount.
        /// </value>
        public decimal? DiscountBaseAmount { get; set; }

        /// <summary>
        /// Gets or sets the discount tax.
        /// </summary>
        /// <value>
        /// The discount tax.
        /// </value>
        public decimal? DiscountTax { get; set; }

        /// <summary>
        /// Gets or sets the discount tax amount.
        /// </summary>
        /// <value>
        /// The discount tax amount.
        /// </value>
        public decimal? DiscountTaxAmount { get; set; }

        /// <summary>
        /// Gets or sets the discount amount.
        /// </summary>
        /// <value>
        /// The discount amount.
        /// </value>
        public decimal? DiscountAmount { get; set; }

        /// <summary>
        /// Gets or sets the currency.
        /// </summary>
        /// <value>
        /// The currency.
        /// </value>
        public string Currency { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Discount"/> class.
        /// </summary>
        /// <param name="datevQuery">The datev query.</param>
        /// <param name="record">The CRM record.</param>
        public Discount(DatevQuery datevQuery, Entity record)
        {
            // Each field is looked up independently, and any type without a configured row or
            // value stays null and is omitted from the XML.
            this.DiscountAmount = datevQuery.GetNumberValue(DatevAttributeType.Skonto_Skontobetrag, record);
            this.DiscountBaseAmount = datevQuery.GetNumberValue(DatevAttributeType.Skonto_BetragsgrundlagezumSkontoabzug, record);
            this.DiscountPercentage = datevQuery.GetNumberValue(DatevAttributeType.Skonto_Skontoprozentsatz, record);
            this.DiscountTax = datevQuery.GetNumberValue(DatevAttributeType.Skonto_Skontosteuersatz, record);
            this.DiscountTaxAmount = datevQuery.GetNumberValue(DatevAttributeType.Skonto_Skontosteuerbetrag, record);
            this.Currency = datevQuery.GetTextValue(DatevAttributeType.Skonto_Währung, record);
            this.PaymentDate = datevQuery.GetDateTimeValue(DatevAttributeType.Skonto_Netto_Fälligkeitsdatum, record);
        }

        /// <summary>
        /// Retrieves an XElement (including the defined sub-elements) out of the object defined in this class.
        /// </summary>
        /// <returns>Resulting XElement</returns>
        /// <exception cref="InvalidOperationException">Discount Tax missing.</exception>
        public XElement ToXml()
        {
            // discount_tax is the only attribute written unconditionally, so its absence is
            // reported before any element is built.
            if (!this.DiscountTax.HasValue)
            {
                throw new InvalidOperationException("Discount Tax missing.");
            }

            // All elements of this export share this namespace; a different namespace here would
            // produce an element the schema does not recognize.
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            var result = new XElement(
                ns + "discount",
                new XAttribute("discount_tax", this.DiscountTax.Value.ToString("0.00", CultureInfo.InvariantCulture)));

            if (this.PaymentDate != null)
            {
                // The date is written as year-month-day without a time part; the time of day is
                // dropped.
                result.Add(new XAttribute("payment_date", this.PaymentDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            if (this.DiscountPercentage != null)
            {
                result.Add(new XAttribute("discount_percentage", this.DiscountPercentage.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (this.DiscountBaseAmount != null)
            {
                result.Add(new XAttribute("discount_base_amount", this.DiscountBaseAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (this.DiscountTaxAmount != null)
            {
                result.Add(new XAttribute("discount_tax_amount", this.DiscountTaxAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (this.DiscountAmount != null)
            {
                result.Add(new XAttribute("discount_amount", this.DiscountAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            // Whitespace-only currency values are treated as absent and omitted.
            if (!string.IsNullOrWhiteSpace(this.Currency))
            {
                result.Add(new XAttribute("currency", this.Currency));
            }

            return result;
        }
    }
}
