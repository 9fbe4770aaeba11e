using System.Linq;
using System.Security;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using PluginHost;

namespace Torvarix.Tests
{
    /// <summary>Runs configurator requests (RetrieveMultiple of donau_automation) through the host example.</summary>
    public static class Configurator
    {
        /// <summary>The scenario with its request's method (and inner XML) replaced.</summary>
        public static JsonObject WithMethod(this JsonObject scenario, string method, string body = null)
        {
            var fetch = (string)scenario["inputParameters"]["Query"]["fetch"];
            var start = fetch.IndexOf("method=&quot;") + "method=&quot;".Length;
            var end = fetch.IndexOf("' />", start);
            var component = fetch.Substring(0, start);
            var request = body == null ? "/>" : ">" + body + "</Execute>";
            scenario["inputParameters"]["Query"]["fetch"] = component + method + "&quot;" + SecurityElement.Escape(request) + fetch.Substring(end);
            return scenario;
        }

        /// <summary>The answer written into donau_automation of the first returned row, or null.</summary>
        public static string Answer(this HostResult result)
        {
            var rows = (EntityCollection)result.Context.OutputParameters["BusinessEntityCollection"];
            return rows.Entities.FirstOrDefault()?.GetAttributeValue<string>("donau_automation");
        }
    }
}
