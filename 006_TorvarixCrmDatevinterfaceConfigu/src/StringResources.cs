// ReSharper disable once CheckNamespace
namespace Torvarix.Crm.Datevinterface.Configuration
{
    /// <summary>
    /// Each method returns English text for language code 1033 and German text for any other code,
    /// including 0 or unknown codes.
    /// </summary>
    public static class StringResources
    {
        // Demo-Datensatz
        public static string GetDemoRecordName(int languageCode)
        {
            switch (languageCode)
            {
                case 1033:
                    return "Export invoice data to DATEV (Example)";
                default:
                    return "Rechnungen exportieren nach DATEV (Muster)";
            }
        }
        // Consultna/Beraterna
        public static string GetBeraterName(int languageCode)
        {
            switch (languageCode)
            {
                case 1033:
                    return "CONSULTNA";
                default:
                    return "BERATERNA";
            }
        }
        // E-Mail-Benachrichtigung
        public static string GetEmailSubject(int languageCode)
        {
            // The $$$begin$$$, $$$end$$$ and $$$en$$$ tokens are returned as-is; this method fills
            // in no values.
            switch (languageCode)
            {
                case 1033:
                    return
                        "Posting data from $$$begin$$$ to $$$end$$$ under account number : $$$en$$$";
                default:
                    return
                        "Buchungsdaten vom $$$begin$$$ bis $$$end$$$ mit der Abrechnungsnummer: $$$en$$$";
            }
        }
        public static string GetEmailBody(int languageCode)
        {
            switch (languageCode)
            {
                case 1033:
                    // The body is HTML: <br> tags give the visible line breaks, and the \n
                    // characters only split the source. The $$$nn$$$ token, like the date tokens,
                    // is returned unreplaced.
                    return
                        "Dear sir or madam,<br><br>\nAttached to this email you receive the posting date export from our CRM system.<br>\nDuration $$$begin$$$ to $$$end$$$<br>\nSystemUser: $$$nn$$$<br>\n<br>\nRegards";
                default:
                    return "Sehr geehrte Damen und Herren,<br><br>\nAls Anlage erhalten Sie die Buchungsdaten aus unserem CRM System<br>\nDaten vom: $$$begin$$$ bis: $$$end$$$<br>\nMitarbeiterkurzzeichen: $$$nn$$$<br>\n<br>\nMit freundlichen Grüßen";
            }
        }
    }
}
