/*
 * Describes a template document by name, title, URL, id and template type, and renders these as
 * labelled multi-line text.
 */
using System;
using System.Text;

namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    public class TemplateDocument
    {
        public String Name { get; set; }

        public String Title { get; set; } /// Title

        public String Url { get; set; }

        public Guid Id { get; set; }


        public TemplateType TemplateType { get; set; }

        public TemplateDocument()
        {
            // Each new instance gets a fresh random Guid, which stays its Id unless the public
            // setter replaces it.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Writes one line per property, and null strings appear as empty values after their
        /// labels.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Name: " + Name);
            sb.AppendLine("Title: " + Title);
            sb.AppendLine("Url: " + Url);
            sb.AppendLine("Id: " + Id.ToString());
            sb.AppendLine("TemplateType: " + TemplateType.ToString());
            return sb.ToString();
        }
    }
}
