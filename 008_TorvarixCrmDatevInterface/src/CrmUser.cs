/*
 * Holds a CRM user's id, display name, culture and time zone. ToString prints only the name and
 * the id, one per line.
 */
namespace Torvarix.Crm.DatevInterface
{
    using System;
    using System.Globalization;
    using System.Text;

    public class CrmUser
    {
        public Guid UserId { get; set; }
        public string FullName { get; set; }
        public CultureInfo CultureInfo { get; set; }
        public TimeZoneInfo TimeZone { get; set; }

        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine("FullName: " + FullName);
            result.AppendLine("Guid: " + UserId.ToString());
            return result.ToString();
        }
    }
}
