/*
 * Describes one check on an attribute: its name, the value to compare, the kind of check and
 * whether it is optional. ToString renders these four values as multi-line text.
 */
namespace Torvarix.Crm.DatevInterface
{
    using System.Text;
    using static Torvarix.Crm.DatevInterface.Types;

    public class LicenseCheck
    {
        public string AttributeName { get; set; }
        public object Value { get; set; }
        public LicenseCheckType LicenseCheckType { get; set; }
        public bool IsOptional { get; set; }


        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine("AttributeName: " + AttributeName);
            result.AppendLine("Value: " + Value?.ToString());
            result.AppendLine("Type: " + LicenseCheckType.ToString());
            result.AppendLine("IsOptional" + IsOptional.ToString());
            return result.ToString();
        }
    }
}
