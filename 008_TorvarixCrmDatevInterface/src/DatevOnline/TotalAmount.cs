/*
 * Holds an invoice's totals and turns them into a total_amount XML element. The record constructor
 * reads each amount and the currency from a CRM Entity through DatevQuery, and it can lift zero
 * totals to 0.01. ToXml requires the gross total excluding third-party collection and writes the
 * other amounts only when they are present. It then appends each TaxLine's tax_line element as a
 * child. The caller fills TaxLines, and a TaxLine without a tax rate throws from its own ToXml,
 * which also aborts this element.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class TotalAmount
    {
        public decimal? NetTotalAmount { get; set; }
        public decimal? TotalAmountDeductions { get; set; }
        public decimal? TotalAmountAdditions { get; set; }
        public decimal? TotalShipmentCosts { get; set; }
        /// <summary>
        /// The only amount ToXml requires, and it is always the first attribute written.
        /// </summary>
        public decimal? TotalGrossAmountExcludingThirdPartyCollection { get; set; }
        public decimal? TotalGrossAmountIncludingThirdPartyCollection { get; set; }
        public string Currency { get; set; }

        /// <summary>
        /// Each entry becomes one tax_line child in list order, and neither constructor fills it.
        /// </summary>
        public List<TaxLine> TaxLines { get; set; }

        /// <summary>
        /// Makes sure the list exists so that ToXml and ToString can iterate over it without null
        /// checks.
        /// </summary>
        public TotalAmount()
        {
            this.TaxLines = new List<TaxLine>();
        }

        /// <summary>
        /// noZeroAmount affects only the net total and the two gross totals. Deductions, additions
        /// and shipment costs are copied exactly as read.
        /// </summary>
        public TotalAmount(DatevQuery datevQuery, Entity record, bool noZeroAmount) : this()
        {
            this.Currency = datevQuery.GetTextValue(DatevAttributeType.Rechnungsbetrag_Währung, record);
            this.NetTotalAmount = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsbetrag_Netto_Rechnungsbetrag, record);
            // This is a lifted comparison, so a missing amount is not equal to 0 and null stays
            // null; only an actual zero changes. With noZeroAmount true, 0m becomes 0.01m and is
            // later written as "0.01".
            if(this.NetTotalAmount == 0 && noZeroAmount)
            {
                this.NetTotalAmount = this.NetTotalAmount + 0.01m;
            }
            this.TotalAmountAdditions = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsbetrag_ZuschlagaufdenRechnungsbetrag, record);
            this.TotalAmountDeductions = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsbetrag_AbschlagaufdenRechnungsbetrag, record);
            this.TotalGrossAmountExcludingThirdPartyCollection = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsbetrag_Brutto_RechnungsbetragohneFremdeinzug, record);
            // The same rule applies to the required gross total, so with noZeroAmount it can never
            // be written as "0.00". A null here still makes ToXml throw.
            if(this.TotalGrossAmountExcludingThirdPartyCollection == 0 && noZeroAmount)
            {
                this.TotalGrossAmountExcludingThirdPartyCollection = this.TotalGrossAmountExcludingThirdPartyCollection + 0.01m;
            }
            this.TotalGrossAmountIncludingThirdPartyCollection = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsbetrag_Brutto_RechnungsbetragmitFremdeinzug, record);
            if (this.TotalGrossAmountIncludingThirdPartyCollection == 0 && noZeroAmount)
            {
                this.TotalGrossAmountIncludingThirdPartyCollection = this.TotalGrossAmountIncludingThirdPartyCollection + 0.01m;
            }
            this.TotalShipmentCosts = datevQuery.GetNumberValue(DatevAttributeType.Rechnungsbetrag_Frachtkosten, record);
        }

        /// <summary>
        /// Validates before building, so no partially filled element is ever returned.
        /// </summary>
        public XElement ToXml()
        {
            if(! this.TotalGrossAmountExcludingThirdPartyCollection.HasValue)
            {
                throw new InvalidOperationException("Total Gross Amount missing.");
            }

            //<total_amount>
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            // Currency is placed here without a blank check, unlike in TaxLine, so it is written
            // even when empty; without a value it is left out.
            XElement ele = new XElement(ns + "total_amount",
                    new XAttribute("total_gross_amount_excluding_third-party_collection", this.TotalGrossAmountExcludingThirdPartyCollection.Value.ToString("0.00", CultureInfo.InvariantCulture)),
                    this.Currency != null ? new XAttribute("currency", this.Currency) : null);
            // TaxLine leaves out zero amounts, but these attributes are written whenever a value
            // exists, including "0.00".
            if(this.NetTotalAmount.HasValue)
            {
                ele.Add(new XAttribute("net_total_amount", this.NetTotalAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (this.TotalAmountDeductions.HasValue)
            {
                ele.Add(new XAttribute("total_amount_deductions", this.TotalAmountDeductions.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (this.TotalAmountAdditions.HasValue)
            {
                ele.Add(new XAttribute("total_amount_additions", this.TotalAmountAdditions.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (this.TotalShipmentCosts.HasValue)
            {
                ele.Add(new XAttribute("total_shipment_costs", this.TotalShipmentCosts.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (this.TotalGrossAmountIncludingThirdPartyCollection.HasValue)
            {
                ele.Add(new XAttribute("total_gross_amount_including_third-party_collection", this.TotalGrossAmountIncludingThirdPartyCollection.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            // TaxLine.ToXml throws InvalidOperationException when its Tax is missing. The
            // exception propagates out of this method, so no element is returned.
            foreach (var tax in this.TaxLines)
            {
                ele.Add(tax.ToXml());
            }
            //</total_amount>
            return ele;
        }

        /// <summary>
        /// Writes one "Name: value" line per property in the current culture, with "[null]" for
        /// missing amounts, followed by each tax line's own text block.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("NetTotalAmount: " + (this.NetTotalAmount.HasValue ? this.NetTotalAmount.ToString() : "[null]"));
            sb.AppendLine("TotalAmountDeductions: " + (this.TotalAmountDeductions.HasValue ? this.TotalAmountDeductions.ToString() : "[null]"));
            sb.AppendLine("TotalAmountAdditions: " + (this.TotalAmountAdditions.HasValue ? this.TotalAmountAdditions.ToString() : "[null]"));
            sb.AppendLine("TotalShipmentCosts: " + (this.TotalShipmentCosts.HasValue ? this.TotalShipmentCosts.Value.ToString() : "[null]"));
            sb.AppendLine("TotalGrossAmountExcludingThirdPartyCollection: " + (this.TotalGrossAmountExcludingThirdPartyCollection.HasValue ? this.TotalGrossAmountExcludingThirdPartyCollection.ToString() : "[null]"));
            sb.AppendLine("TotalGrossAmountIncludingThirdPartyCollection: " + (this.TotalGrossAmountIncludingThirdPartyCollection.HasValue ? this.TotalGrossAmountIncludingThirdPartyCollection.ToString() : "[null]"));
            sb.AppendLine("Currency: " + this.Currency);
            sb.AppendLine("TaxLines:");
            foreach(var tax in this.TaxLines)
            {
                sb.AppendLine(tax.ToString());
            }
            return sb.ToString();
        }
    }
}
