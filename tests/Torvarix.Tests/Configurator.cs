using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using PluginHost;
using Xunit;

namespace Torvarix.Tests
{
    /// <summary>Runs configurator requests (RetrieveMultiple of donau_automation) through the host example.</summary>
    public static class Configurator
    {
        /// <summary>The scenario with its request's method and inner XML replaced.</summary>
        public static JsonObject WithMethod(this JsonObject scenario, string method, string body = null)
        {
            var fetch = XElement.Parse((string)scenario["inputParameters"]["Query"]["fetch"]);
            var condition = fetch.Descendants("condition").First();
            var request = XElement.Parse((string)condition.Attribute("value"));
            request.SetAttributeValue("method", method);
            request.RemoveNodes();
            if (body != null)
            {
                request.Add(XElement.Parse("<body>" + body + "</body>").Nodes());
            }
            condition.SetAttributeValue("value", request.ToString(SaveOptions.DisableFormatting));
            scenario["inputParameters"]["Query"]["fetch"] = fetch.ToString(SaveOptions.DisableFormatting);
            return scenario;
        }

        /// <summary>The scenario with a part of the request in its fetch condition replaced.</summary>
        public static JsonObject ReplaceRequest(this JsonObject scenario, string part, string replacement)
        {
            var fetch = XElement.Parse((string)scenario["inputParameters"]["Query"]["fetch"]);
            var condition = fetch.Descendants("condition").First();
            condition.SetAttributeValue("value", ((string)condition.Attribute("value")).Replace(part, replacement));
            scenario["inputParameters"]["Query"]["fetch"] = fetch.ToString(SaveOptions.DisableFormatting);
            return scenario;
        }

        /// <summary>
        /// The scenario with ordinary retrieves of the configuration entity in place of its request:
        /// all attributes without and with a filter, and a query by attribute.
        /// </summary>
        public static IEnumerable<JsonObject> WithOrdinaryQueries(this JsonObject scenario)
        {
            foreach (var query in new[]
            {
                """{ "fetch": "<fetch><entity name='donau_configuration'><all-attributes /></entity></fetch>" }""",
                """{ "fetch": "<fetch><entity name='donau_configuration'><all-attributes /><filter><condition attribute='donau_name' operator='eq' value='LicenceKey' /></filter></entity></fetch>" }""",
                """{ "queryByAttribute": { "entity": "donau_configuration", "attributes": [ [ "donau_name", "LicenceKey" ] ] } }""",
            })
            {
                var ordinary = scenario.DeepClone().AsObject();
                ordinary["inputParameters"]["Query"] = JsonNode.Parse(query);
                yield return ordinary;
            }
        }

        /// <summary>The answer in donau_automation of the first returned row, or null, from a run without error.</summary>
        public static string Answer(this HostResult result)
        {
            Assert.Null(result.Error);
            var rows = (EntityCollection)result.Context.OutputParameters["BusinessEntityCollection"];
            return rows.Entities.FirstOrDefault()?.GetAttributeValue<string>("donau_automation");
        }

        /// <summary>The organization's records of one entity.</summary>
        public static Entity[] Records(this HostResult result, string entityName) => result.Organization.CreateQuery(entityName).ToArray();
    }
}
