using System;
using System.IO;

namespace Torvarix.Crm.WordInterface.Configurator
{
    public static partial class StringResources
    {
        #region get language dependent demo templates

        /// <summary>
        /// The quote sample template (.docx) as base64, German for 1031 and English otherwise.
        /// </summary>
        public static string GetQuoteDemoTemplateBase64(int lcid)
        {
            return GetTemplateBase64(GetQuoteDemoTemplateFileName(lcid));
        }

        /// <summary>
        /// The account sample template (.docx) as base64, German for 1031 and English otherwise.
        /// </summary>
        public static string GetAccountDemoTemplateBase64(int lcid)
        {
            return GetTemplateBase64(GetAccountDemoTemplateFileName(lcid));
        }

        /// <summary>
        /// The templates are embedded in the assembly under their file names.
        /// </summary>
        private static string GetTemplateBase64(string fileName)
        {
            using (var stream = typeof(StringResources).Assembly.GetManifestResourceStream(fileName))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return Convert.ToBase64String(buffer.ToArray());
            }
        }

        #endregion
    }
}
