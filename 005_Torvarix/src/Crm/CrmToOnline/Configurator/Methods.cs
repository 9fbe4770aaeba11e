using System.Linq;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk.Query;

using static Torvarix.Crm.DatevInterface.Configurator.Plugin;

namespace Torvarix.Crm.CrmToOnline.Configurator
{
    /// <summary>
    /// The interface's own answers to the admin tool's requests.
    /// </summary>
    public static class Methods
    {
        /// <summary>
        /// The version of the installed solution, or null when it is not installed.
        /// </summary>
        public static InterfaceVersion GetInstalledVersion(LocalPluginContext context)
        {
            var solutions = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(@"<fetch mapping='logical' version='1.0' ><entity name='solution'><attribute name='version' /><filter ><condition value='crmtoonline' attribute='uniquename' operator='eq' /></filter></entity></fetch>"));

            return solutions.Entities.Where(item => item.Contains("version")).Select(item => new InterfaceVersion((string)item["version"])).FirstOrDefault();
        }

        /// <summary>
        /// Completes the base licence request with the licence type.
        /// </summary>
        public static string CreateLicenceRequest(XElement baseLicenseRequest)
        {
            if (baseLicenseRequest.Element("type") == null)
            {
                baseLicenseRequest.Add(new XElement("type", "Enterprise"));
            }

            return baseLicenseRequest.ToString();
        }
    }
}
