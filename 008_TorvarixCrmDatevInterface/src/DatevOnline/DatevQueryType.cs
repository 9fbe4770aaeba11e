/*
 * Gives each query kind a fixed explicit integer, in two runs stepping by 1000, so casts to and
 * from int keep the same value if members move.
 */
using Torvarix.Crm.DatevInterface.DatevOnline;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public enum DatevQueryType
    {
        Invoice = 946410000,
        InvoiceItem = 946411000,
        Price = 946412000,
        AccountingInfo = 946413000,
        TotalAmount = 946414000,
        Tax = 946415000,
        PaymentConditions = 946416000,
        Bonus = 946417000,
        Discount = 946418000,
        Rebate = 946419000,
        Document = 946420000,
        /// <summary>
        /// The second run starts here, 30000 above Document.
        /// </summary>
        Buchungssatz = 946450000,
        BelegInfo = 946451000,
        ZusatzInformationen = 946452000,
        Kontenbeschriftungen = 946453000,
        Kontonotizen = 946454000,
        CreditorenDebitoren = 946455000
    }
}
