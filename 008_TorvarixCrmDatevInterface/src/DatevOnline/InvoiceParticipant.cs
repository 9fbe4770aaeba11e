namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    using System.Collections.Generic;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;
    using System.Text;

    /// <summary>
    /// Class that represents a participant entry of the <see href="http://xml.datev.de/bedi/tps/invoice/v030">http://xml.datev.de/bedi/tps/invoice/v030</see> DATEV Online XML Schema
    /// </summary>
    public class InvoiceParticipant
    {
        /// <summary>
        /// Gets or sets the value added tax identifier.
        /// </summary>
        /// <value>
        /// The value added tax identifier.
        /// </value>
        public string VatId { get; set; }

        /// <summary>
        /// Gets or sets the tax no.
        /// </summary>
        /// <value>
        /// The tax no.
        /// </value>
        public string TaxNo { get; set; }

        /// <summary>
        /// Gets or sets the BP account no.
        /// </summary>
        /// <value>
        /// The BP account no.
        /// </value>
        public string BpAccountNo { get; set; }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public Address Address { get; set; } = new Address();

        /// <summary>
        /// Gets or sets the bank accounts.
        /// </summary>
        /// <value>
        /// The accounts.
        /// </value>
        public List<Account> Accounts { get; set; } = new List<Account>();

        /// <summary>
        /// Retrieves an XElement (including the defined sub-elements) out of the object defined in this class.
        /// </summary>
        /// <param name="nodeName">The name of the node.</param>
        /// <returns>Resulting XElement</returns>
        public XElement ToXml(string nodeName)
        {
            XNamespace ns = "http://xml.datev.de/bedi/tps/invoice/v030";
            // The address element is always the first child, followed by bank accounts and then
            // booking info, so the child order is fixed by the order of these Add calls.
            var result = new XElement(ns + nodeName, this.Address.ToXml());

            // VAT id and tax number are omitted when null, empty or whitespace-only.
            if (!string.IsNullOrWhiteSpace(this.VatId))
            {
                result.Add(new XAttribute("vat_id", this.VatId));
            }

            if (!string.IsNullOrWhiteSpace(this.TaxNo))
            {
                result.Add(new XAttribute("tax_no", this.TaxNo));
            }

            // One element per account, in list order; an empty list adds nothing.
            foreach (var account in this.Accounts)
            {
                result.Add(account.ToXml());
            }

            // Only null omits the booking info; an empty BpAccountNo still produces the element
            // with an empty bp_account_no.
            if (this.BpAccountNo != null)
            {
                result.Add(new XElement(ns + "booking_info_bp", new XAttribute("bp_account_no", this.BpAccountNo)));
            }

            return result;
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine("VatId: " + this.VatId);
            result.AppendLine("TaxNo: " + this.TaxNo);
            // A null Address prints as an empty value here instead of throwing.
            result.AppendLine("Address: " + this.Address?.ToString());
            result.AppendLine("BpAccountNo: " + this.BpAccountNo);
            result.AppendLine("Accounts:");
            foreach (var account in this.Accounts)
            {
                result.AppendLine(account.ToString());
            }
            return result.ToString();
        }
    }
}
