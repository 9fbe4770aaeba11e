/*
 * Reads rebate figures, a currency and a net due date from a CRM record through a DatevQuery and
 * turns them into a DATEV invoice "rebate" XML element. The constructor fetches each value once,
 * and ToXml builds the element from those stored values. ToXml requires the rebate tax rate and
 * adds each other attribute only when its value is present.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class Rebate
    {
        public DateTime? PaymentDate { get; set; }

        public decimal? RebatePercentage { get; set; }

        public decimal? RebateBaseAmount { get; set; }

        public decimal? RebateTax { get; set; }

        public decimal? RebateTaxAmount { get; set; }

        public decimal? RebateAmount { get; set; }

        public string Currency { get; set; }

        /// <summary>
        /// Each property is filled by the typed getter of datevQuery that matches its
        /// DatevAttributeType member. The properties are nullable, so ToXml can tell an absent
        /// value from zero.
        /// </summary>
        public Rebate(DatevQuery datevQuery, Entity record)
        {
            this.RebateAmount = datevQuery.GetNumberValue(DatevAttributeType.Rabatt_Rabattbetrag, record);
            this.RebateBaseAmount = datevQuery.GetNumberValue(DatevAttributeType.Rabatt_BetragsgrundlagefürdenRabatt, record);
            this.RebatePercentage = datevQuery.GetNumberValue(DatevAttributeType.Rabatt_Rabattprozentsatz, record);
            this.RebateTax = datevQuery.GetNumberValue(DatevAttributeType.Rabatt_Rabattsteuersatz, record);
            this.RebateTaxAmount = datevQuery.GetNumberValue(DatevAttributeType.Rabatt_Rabattsteuerbetrag, record);
            this.Currency = datevQuery.GetTextValue(DatevAttributeType.Rabatt_Währung, record);
            this.PaymentDate = datevQuery.GetDateTimeValue(DatevAttributeType.Rabatt_Netto_Fälligkeitsdatum, record);
        }

        public XElement ToXml()
        {
            // rebate_tax is the one attribute that is always written, so a missing rate stops
            // serialization instead of producing an element without it.
            if (!RebateTax.HasValue)
                throw new InvalidOperationException("Rebate Tax missing.");

            XNamespace xNamespace = "http://xml.datev.de/bedi/tps/invoice/v030";

            // The invariant culture and the "0.00" format make 19 become "19.00" and 2.346 become
            // "2.35", whatever the server locale is.
            XElement xRebate = new XElement(xNamespace + "rebate",
                                            new XAttribute("rebate_tax", RebateTax.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));

            // Only the date part is written, so a time of day on the due date is dropped.
            if (PaymentDate.HasValue)
                xRebate.Add(new XAttribute("payment_date", PaymentDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

            if (RebatePercentage.HasValue)
                xRebate.Add(new XAttribute("rebate_percentage", RebatePercentage.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));

            if (RebateBaseAmount.HasValue)
                xRebate.Add(new XAttribute("rebate_base_amount", RebateBaseAmount.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));

            if (RebateTaxAmount.HasValue)
                xRebate.Add(new XAttribute("rebate_tax_amount", RebateTaxAmount.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));

            if (RebateAmount.HasValue)
                xRebate.Add(new XAttribute("rebate_amount", RebateAmount.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));

            // A null, empty or whitespace-only currency leaves the attribute out.
            if (!string.IsNullOrWhiteSpace(Currency))
                xRebate.Add(new XAttribute("currency", Currency));

            return xRebate;
        }
    }
}
