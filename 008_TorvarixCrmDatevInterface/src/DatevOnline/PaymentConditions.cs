namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;

    /// <summary>
    /// Class that represents a payment condition of the <see href="http://xml.datev.de/bedi/tps/invoice/v030">http://xml.datev.de/bedi/tps/invoice/v030</see> DATEV Online XML Schema
    /// </summary>
    public class PaymentConditions
    {
        /// <summary>
        /// Gets or sets the due date.
        /// </summary>
        /// <value>
        /// The due date.
        /// </value>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets the payment conditions text.
        /// </summary>
        /// <value>
        /// The payment conditions text.
        /// </value>
        public string PaymentConditionsText { get; set; }

        /// <summary>
        /// Gets or sets the time of payment.
        /// </summary>
        /// <value>
        /// The time of payment.
        /// </value>
        public DateTime? TimeOfPayment { get; set; }

        /// <summary>
        /// Gets or sets the amount of payment.
        /// </summary>
        /// <value>
        /// The amount of payment.
        /// </value>
        public decimal? AmountOfPayment { get; set; }

        /// <summary>
        /// Gets or sets the time of part payment.
        /// </summary>
        /// <value>
        /// The time of part payment.
        /// </value>
        public DateTime? TimeOfPartPayment { get; set; }

        /// <summary>
        /// Gets or sets the amount of part payment.
        /// </summary>
        /// <value>
        /// The amount of part payment.
        /// </value>
        public decimal? AmountOfPartPayment { get; set; }

        /// <summary>
        /// Gets or sets the payment conditions identifier.
        /// </summary>
        /// <value>
        /// The payment conditions identifier.
        /// </value>
        public string PaymentConditionsId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [payment dunning block].
        /// </summary>
        /// <value>
        /// <c>true</c> if [payment dunning block]; otherwise, <c>false</c>.
        /// </value>
        public bool? PaymentDunningBlock { get; set; }

        /// <summary>
        /// Gets or sets the currency.
        /// </summary>
        /// <value>
        /// The currency.
        /// </value>
        public string Currency { get; set; }

        /// <summary>
        /// Gets or sets the bonuses.
        /// </summary>
        /// <value>
        /// The bonuses.
        /// </value>
        public List<Bonus> Bonuses { get; set; }

        /// <summary>
        /// Gets or sets the discounts.
        /// </summary>
        /// <value>
        /// The discounts.
        /// </value>
        public List<Discount> Discounts { get; set; }

        /// <summary>
        /// Gets or sets the rebates.
        /// </summary>
        /// <value>
        /// The rebates.
        /// </value>
        public List<Rebate> Rebates { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentConditions"/> class.
        /// </summary>
        public PaymentConditions()
        {
            // The lists start empty so ToXml can iterate them without null checks.
            this.Bonuses = new List<Bonus>();
            this.Discounts = new List<Discount>();
            this.Rebates = new List<Rebate>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentConditions"/> class.
        /// </summary>
        /// <param name="datevQuery">The datev query.</param>
        /// <param name="record">The CRM record</param>
        public PaymentConditions(DatevQuery datevQuery, Entity record)
            : this()
        {
            // Each field is looked up independently; a missing type or value leaves the property
            // null and its attribute is omitted.
            this.AmountOfPartPayment = datevQuery.GetNumberValue(DatevAttributeType.Zahlungsbedingungen_Teilzahlungsbetrag, record);
            this.AmountOfPayment = datevQuery.GetNumberValue(DatevAttributeType.Zahlungsbedingungen_Anzahlungsbetrag, record);
            this.Currency = datevQuery.GetTextValue(DatevAttributeType.Zahlungsbedingungen_Währung, record);
            this.DueDate = datevQuery.GetDateTimeValue(DatevAttributeType.Zahlungsbedingungen_Brutto_Fälligkeitsdatum, record);
            this.PaymentConditionsId = datevQuery.GetTextValue(DatevAttributeType.Zahlungsbedingungen_Zahlungsbedingungsnummer, record);
            this.PaymentConditionsText = datevQuery.GetTextValue(DatevAttributeType.Zahlungsbedingungen_ZahlungsbedingunginTextform, record);
            this.PaymentDunningBlock = datevQuery.GetBooleanValue(DatevAttributeType.Zahlungsbedingungen_Mahn_Zahlsperre, record);
            this.TimeOfPartPayment = datevQuery.GetDateTimeValue(DatevAttributeType.Zahlungsbedingungen_ZeitpunktderTeilzahlung, record);
            this.TimeOfPayment = datevQuery.GetDateTimeValue(DatevAttributeType.Zahlungsbedingungen_ZeitpunktderAnzahlung, record);
        }

        /// <summary>
        /// Retrieves an XElement (including the defined sub-elements) out of the object defined in this class.
        /// </summary>
        /// <returns>Resulting XElement</returns>
        public XElement ToXml()
        {
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";

            // payment_conditions_text comes ahead of all other attributes; like them, it is left out
            // without a value.
            var result = new XElement(
                ns + "payment_conditions",
                this.PaymentConditionsText != null ? new XAttribute("payment_conditions_text", this.PaymentConditionsText) : null);

            if (this.DueDate != null)
            {
                // Dates are written as year-month-day without a time part, for example
                // "2020-01-31".
                result.Add(new XAttribute("due_date", this.DueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            if (this.TimeOfPayment != null)
            {
                result.Add(new XAttribute("time_of_payment", this.TimeOfPayment.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            if (this.AmountOfPayment != null)
            {
                // Amounts use invariant culture with two decimals, for example 1500 becomes
                // "1500.00".
                result.Add(new XAttribute("amount_of_payment", this.AmountOfPayment.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (this.TimeOfPartPayment != null)
            {
                result.Add(new XAttribute("time_of_part_payment", this.TimeOfPartPayment.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            if (this.AmountOfPartPayment != null)
            {
                result.Add(new XAttribute("amount_of_part_payment", this.AmountOfPartPayment.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            // Only null omits the id; an empty string is still written as an empty attribute.
            if (this.PaymentConditionsId != null)
            {
                result.Add(new XAttribute("payment_conditions_id", this.PaymentConditionsId));
            }

            if (this.PaymentDunningBlock != null)
            {
                // Boolean.ToString gives "True" or "False"; lowering it gives the "true" and
                // "false" form XML expects.
                result.Add(new XAttribute("payment_dunning_block", this.PaymentDunningBlock.Value.ToString().ToLowerInvariant()));
            }

            if (!string.IsNullOrWhiteSpace(this.Currency))
            {
                result.Add(new XAttribute("currency", this.Currency));
            }

            // Child elements follow the attributes in a fixed order: bonuses, then discounts, then
            // rebates, each in list order.
            foreach (var bonus in this.Bonuses)
            {
                result.Add(bonus.ToXml());
            }

            foreach (var discount in this.Discounts)
            {
                // A discount without a tax rate throws here, which aborts building the whole
                // payment conditions element.
                result.Add(discount.ToXml());
            }

            foreach (var rebate in this.Rebates)
            {
                result.Add(rebate.ToXml());
            }

            return result;
        }
    }
}
