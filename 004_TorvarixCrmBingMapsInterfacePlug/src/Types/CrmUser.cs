/*
 * Holds a CRM user's id, full name, culture and time zone, and renders them as labelled multi-line
 * text.
 */
using System;
using System.Globalization;
using System.Text;

namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    public  class CrmUser
    {
        public Guid UserId { get; set; }

        public string FullName { get; set; }

        public CultureInfo CultureInfo { get; set; }

        public TimeZoneInfo TimeZone { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("FullName: " + FullName);
            sb.AppendLine("Guid: " + UserId.ToString());
            // A null culture or time zone prints as an empty value after its label, because the
            // null-conditional yields null and string concatenation treats null as empty.
            sb.AppendLine("Cultureinfo: " + CultureInfo?.ToString());
            sb.AppendLine("TimeZone: " + TimeZone?.DisplayName);
            return sb.ToString();
        }
    }
}
