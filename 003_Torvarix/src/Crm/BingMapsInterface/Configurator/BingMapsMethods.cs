using System.Linq;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk.Query;

using static Torvarix.Crm.BingMapsInterface.Configurator.Plugin;

namespace Torvarix.Crm.BingMapsInterface.Configurator
{
    /// <summary>
    /// The Bing Maps interface's own answers to the admin tool's requests.
    /// </summary>
    public static class BingMapsMethods
    {
        /// <summary>
        /// Lists the object type codes of the entities that show the map: those whose main form
        /// embeds it and those with steps of the map plug-ins, each once, as
        /// &lt;entitylist&gt;&lt;entity&gt;1&lt;/entity&gt;…&lt;/entitylist&gt;, the form the
        /// navigation bar update reads back.
        /// </summary>
        public static string GetNavbarEntities(LocalPluginContext context)
        {
            var entityCodes = Tools.GetNavbarEntityNames(context).Concat(Tools.GetStepEntityNames(context)).Distinct();

            return new XElement("entitylist", entityCodes.Select(code => new XElement("entity", code))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The version of the installed solution, or null when it is not installed.
        /// </summary>
        public static InterfaceVersion GetInstalledVersion(LocalPluginContext context)
        {
            var solutions = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='solution'><attribute name='version' /><filter ><condition value='crmbingmapsinterface' attribute='uniquename' operator='eq' /></filter></entity></fetch>"));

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
