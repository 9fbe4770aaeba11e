/*
 * Maps a Windows locale identifier to the display name or .docx file name of the quote and account
 * demo templates. It returns German text for 1031 and English text for 1033 and every other value.
 */
namespace Torvarix.Crm.WordInterface.Configurator
{
    public static partial class StringResources
    {
        #region get language dependent string constants

        /// <summary>
        /// Every method here repeats the same three branches, so adding a language means adding a
        /// case to all four.
        /// </summary>
        public static string GetQuoteDemoTemplateName(int lcid)
        {
            switch (lcid)
            {
                case 1031:
                    return "Mustervorlage Angebot";

                case 1033:
                    return "Demo Template Quote";

                // Any unlisted LCID, such as 1036 or 0, falls back to the English name, so callers
                // never receive null.
                default:
                    return "Demo Template Quote";
            }
        }

        public static string GetAccountDemoTemplateName(int lcid)
        {
            switch (lcid)
            {
                case 1031:
                    return "Mustervorlage Firma";

                case 1033:
                    return "Demo Template Account";

                default:
                    return "Demo Template Account";
            }
        }

        /// <summary>
        /// Unlike the display names, the file names contain no spaces.
        /// </summary>
        public static string GetQuoteDemoTemplateFileName(int lcid)
        {
            switch (lcid)
            {
                case 1031:
                    return "Mustervorlage_Angebot.docx";

                case 1033:
                    return "DemoTemplate_Quote.docx";

                default:
                    return "DemoTemplate_Quote.docx";
            }
        }

        public static string GetAccountDemoTemplateFileName(int lcid)
        {
            switch (lcid)
            {
                case 1031:
                    return "Mustervorlage_Firma.docx";

                case 1033:
                    return "DemoTemplate_Account.docx";

                default:
                    return "DemoTemplate_Account.docx";
            }
        }

        #endregion
    }
}
