/*
 * Holds one booking assignment for an invoice item and turns it into an accounting_info element in
 * the invoice XML namespace. Archiv.Fill builds it from query results and adds it to an item's
 * AccountingInfos. ToXml writes the booking text every time and each other value only when it is
 * set, then appends each additional-info child's own element. ToString gives a name:value listing
 * that Archiv.Fill writes to its trace.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class AccountingInfo
    {
        public string CostCategoryId { get; set; }

        public string CostCategoryId2 { get; set; }

        public decimal? CostAmount { get; set; }

        public string AccountNo { get; set; }

        public string BuCode { get; set; }

        public decimal? ExchangeRate { get; set; }

        public decimal? EUTaxRate { get; set; }

        public string BookingText { get; set; }

        /// <summary>
        /// Starts as an empty list so ToXml can loop over it without a null check; setting it to
        /// null would make that loop throw.
        /// </summary>
        public List<AccountingAdditionalInfo> AccountingAdditionalInfo { get; set; } = new List<AccountingAdditionalInfo>();

        /// <summary>
        /// BookingText must be non-null because XAttribute rejects a null value. The optional
        /// attributes follow in a fixed order, then the child elements.
        /// </summary>
        public XElement ToXml()
        {
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            XElement xel = new XElement(ns + "accounting_info",
                new XAttribute("booking_text", BookingText));
            // Only null is skipped here, so an empty or blank account number is still written as
            // an attribute, unlike the text fields below, which skip blank values.
            if (AccountNo != null)
            {
                xel.Add(new XAttribute("account_no", AccountNo));
            }
            if (!string.IsNullOrWhiteSpace(BuCode))
            {
                xel.Add(new XAttribute("bu_code", BuCode));
            }
            if (!string.IsNullOrWhiteSpace(CostCategoryId))
            {
                xel.Add(new XAttribute("cost_category_id", CostCategoryId));
            }
            if (!string.IsNullOrWhiteSpace(CostCategoryId2))
            {
                xel.Add(new XAttribute("cost_category_id2", CostCategoryId2));
            }
            if (CostAmount != null)
            {
                // The invariant culture keeps a dot as the decimal separator under any thread
                // culture, and the format pads to two places: 12.5 becomes "12.50".
                xel.Add(new XAttribute("cost_amount", CostAmount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            if (ExchangeRate != null)
            {
                // Six decimal places here: 1.0865 becomes "1.086500".
                xel.Add(new XAttribute("exchange_rate", ExchangeRate.Value.ToString("0.000000", CultureInfo.InvariantCulture)));
            }
            if (EUTaxRate != null)
            {
                xel.Add(new XAttribute("eu_tax_rate", EUTaxRate.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            foreach (AccountingAdditionalInfo accountingInfo in AccountingAdditionalInfo)
            {
                xel.Add(accountingInfo.ToXml());
            }
            return xel;
        }

        /// <summary>
        /// Writes each property as name:value on its own line for trace output. A null string
        /// leaves nothing after the colon, and a null number prints a null marker. The
        /// additional-info children are not listed.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("CostCategoryId:" + CostCategoryId);
            sb.AppendLine("CostCategoryId2:" + CostCategoryId2);
            sb.AppendLine("CostAmount:" + (CostAmount != null ? CostAmount.ToString() : "[null}"));
            sb.AppendLine("AccountNo:" + AccountNo);
            sb.AppendLine("BuCode:" + BuCode);
            sb.AppendLine("ExchangeRate:" + (ExchangeRate != null ? ExchangeRate.ToString() : "[null]"));
            sb.AppendLine("EUTaxRate:" + (EUTaxRate != null ? EUTaxRate.ToString() : "[null]"));
            sb.AppendLine("BookingText:" + BookingText);
            return sb.ToString();
        }
    }
}
