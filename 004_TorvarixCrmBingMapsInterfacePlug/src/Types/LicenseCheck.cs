/*
 * Describes one license condition, made of an attribute name, an expected value, the kind of check
 * and whether it is optional, and renders it as labelled multi-line text.
 */
using System.Text;

namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    public  class LicenseCheck
    {
        public string AttributeName { get; set; }

        public object Value { get; set; }

        public LicenseCheckType LicenseCheckType { get; set; }

        public bool IsOptional { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AttributeName: " + AttributeName);
            // A null Value prints as an empty value after its label.
            sb.AppendLine("Value: " + Value?.ToString());
            sb.AppendLine("Type: " + LicenseCheckType.ToString());
            sb.AppendLine("IsOptional" + IsOptional.ToString());

            return sb.ToString();
        }
    }
}
