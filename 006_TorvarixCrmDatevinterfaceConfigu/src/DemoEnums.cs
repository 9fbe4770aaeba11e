namespace Torvarix.Crm.Datevinterface.Configuration
{
    // The option values of the demo records; they are the ones the Datev interface reads for the
    // same meaning, so the demo exports as it is.

    /// <summary>
    /// donau_query_type_opt of donau_datevquery.
    /// </summary>
    public enum ExportQueryType
    {
        /// <summary>
        /// Booking records (Buchungssatz) taken from invoices.
        /// </summary>
        Invoice = 946450000,
    }

    /// <summary>
    /// donau_exporttype_opt of donau_datevinterface.
    /// </summary>
    public enum ExportType
    {
        /// <summary>
        /// The CSV export of the booking batch.
        /// </summary>
        Booking = 946410221,
    }

    /// <summary>
    /// donau_datev_attribute_categorie_opt of donau_datevattribute.
    /// </summary>
    public enum DatevAttributeCategorie
    {
        Mandatory = 946410000,
    }

    /// <summary>
    /// donau_datev_attribute_opt of donau_datevattribute: the DATEV field a mapping fills.
    /// </summary>
    public enum DatevAttributeEnum
    {
        Booking_Amount = 946450001,
        Booking_UmsatzWKZ = 946450002,
        Booking_AccountNumber = 946450006,
        Booking_ReceiptDate = 946450009,
        Booking_DocumentField1 = 946450010,
        Booking_BuchungstextOpos = 946450013,
    }
}
