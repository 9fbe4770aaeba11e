using System;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    /// <summary>
    /// Represents a Bonus record.
    /// </summary>
    public class Bonus
    {
        /// <summary>
        /// Gets the Bonus Payment Date.
        /// </summary>
        public DateTime? PaymentDate { get; set; }

        /// <summary>
        /// Gets the Bonus Percentage.
        /// </summary>
        public decimal? BonusPercentage { get; set; }

        /// <summary>
        /// Gets the Bonus Base Amount.
        /// </summary>
        public decimal? BonusBaseAmount { get; set; }

        /// <summary>
        /// Gets the Bonus Tax Rate.
        /// </summary>
        public decimal? BonusTax { get; set; }

        /// <summary>
        /// Gets the Bonus Tax Amount.
        /// </summary>
        public decimal? BonusTaxAmount { get; set; }

        /// <summary>
        /// Gets the Bonus Amount.
        /// </summary>
        public decimal? BonusAmount { get; set; }

        /// <summary>
        /// Gets the Bonus Currency.
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Bonus"/> class.
        /// </summary>
        /// <param name="datevQuery">The current instance of <see cref="DatevQuery"/>.</param>
        /// <param name="record">The Bonus record.</param>
        public Bonus(DatevQuery datevQuery, Entity record)
        {
            // Every value is read here as nullable and left unchecked; the only requirement is
            // enforced later, in ToXml.
            this.BonusAmount = datevQuery.GetNumberValue(DatevAttributeType.Bonus_Bonusbetrag, record);
            this.BonusBaseAmount = datevQuery.GetNumberValue(DatevAttributeType.Bonus_BetragsgrundlagezumBonusabzug, record);
            this.BonusPercentage = datevQuery.GetNumberValue(DatevAttributeType.Bonus_Bonusprozentsatz, record);
            this.BonusTax = datevQuery.GetNumberValue(DatevAttributeType.Bonus_Bonussteuersatz, record);
            this.BonusTaxAmount = datevQuery.GetNumberValue(DatevAttributeType.Bonus_Bonussteuerbetrag, record);
            this.Currency = datevQuery.GetTextValue(DatevAttributeType.Bonus_Währung, record);
            this.PaymentDate = datevQuery.GetDateTimeValue(DatevAttributeType.Bonus_Netto_Fälligkeitsdatum, record);
        }

        /// <summary>
        /// Returns an XML element for the Bonus.
        /// </summary>
        /// <exception cref="InvalidOperationException">Bonus Tax missing.</exception>
        /// <returns>The element.</returns>
        public XElement ToXml()
        {
            // Checked before any element is built, so a record without a tax rate yields no
            // partial XML.
            if (!this.BonusTax.HasValue)
            {
                throw new InvalidOperationException("Bonus Tax missing.");
            }

            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";

            // The tax rate is the one required attribute, so it always comes first; the optional
            // ones follow in a fixed order, and each is left out entirely when its value is null
            // rather than written as empty.
            var bonus = new XElement(ns + "bonus",
                new XAttribute("bonus_tax", this.BonusTax.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            if (this.PaymentDate.HasValue)
            {
                // Like the amount attributes, the date is formatted with the invariant culture, so
                // the "yyyy-MM-dd" pattern gives ISO-style output like 2024-03-31 in any culture.
                bonus.Add(new XAttribute("payment_date", this.PaymentDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }

            if (this.BonusPercentage.HasValue)
            {
                bonus.Add(new XAttribute("bonus_percentage", this.BonusPercentage.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (this.BonusBaseAmount.HasValue)
            {
                bonus.Add(new XAttribute("bonus_base_amount", this.BonusBaseAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (this.BonusTaxAmount.HasValue)
            {
                bonus.Add(new XAttribute("bonus_tax_amount", this.BonusTaxAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            if (this.BonusAmount.HasValue)
            {
                bonus.Add(new XAttribute("bonus_amount", this.BonusAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }

            // A currency that is null, empty or only whitespace is omitted, not written as a blank
            // attribute.
            if (!string.IsNullOrWhiteSpace(this.Currency))
            {
                bonus.Add(new XAttribute("currency", this.Currency));
            }

            return bonus;
        }
    }
}
