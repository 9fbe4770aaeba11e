/*
 * Handles configurator calls sent as a query on donau_configuration. The constructor registers the
 * handler for post-operation RetrieveMultiple; the handler checks that the query selects only
 * donau_automation, takes the value of the first donau_automation condition as an <Execute>
 * element and hands it to a Dispatcher created on first use. A non-blank answer is written back
 * with Tools.ReturnText; queries of any other shape return without changes.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.CrmToOnline.Configurator
{
    /// <summary>
    /// Register this plug-in on the RetrieveMultiple message of donau_configuration, post-operation,
    /// synchronous. The query must select only donau_automation and filter it by an
    /// &lt;Execute component="Torvarix.Crm.CrmToOnline.Configurator" method="..."/&gt; element.
    /// </summary>
    public class PostConfigurationRetrieveMultiple : Plugin
    {
        /// <summary>
        /// Created lazily by ConfiguratorDispatcher and reused for later calls on the same plug-in
        /// instance.
        /// </summary>
        private Dispatcher _configuratorDispatcher;

        public Dispatcher ConfiguratorDispatcher
        {
            get
            {
                return _configuratorDispatcher ?? (_configuratorDispatcher = new Dispatcher());
            }
        }

        public PostConfigurationRetrieveMultiple() : base(typeof(PostConfigurationRetrieveMultiple))
        {
            // The tuple holds stage 40 (post-operation), the message, the entity and the handler
            // to call.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "RetrieveMultiple", "donau_configuration", ExecuteConfigurationPostRetrieveMultiple));
        }

        internal void ExecuteConfigurationPostRetrieveMultiple(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            // Mode 0 is synchronous; asynchronous runs are ignored.
            if (localContext.PluginExecutionContext.Mode != 0)
            {
                return;
            }

            var parameterString = string.Empty;

            switch (localContext.PluginExecutionContext.InputParameters["Query"])
            {
                case QueryExpression queryExpression:
                    // A QueryExpression qualifies only when it names exactly one column,
                    // donau_automation, and does not ask for all columns.
                    if (queryExpression.ColumnSet.AllColumns || queryExpression.ColumnSet.Columns.Count != 1 || queryExpression.ColumnSet.Columns[0] != "donau_automation")
                    {
                        return;
                    }

                    // The parameter is the first value of the first donau_automation condition
                    // whose first value is a string.
                    parameterString = queryExpression.Criteria.Conditions
                        .Where(condition => condition.AttributeName == "donau_automation" && condition.Values.Count > 0 && condition.Values[0] is string)
                        .Select(condition => (string)condition.Values[0])
                        .FirstOrDefault();
                    break;

                case FetchExpression fetchExpression:
                    var fetch = XElement.Parse(fetchExpression.Query);
                    var attributes = fetch.Descendants("attribute").ToList();
                    // Every <attribute> in the fetch, link-entities included, must be
                    // donau_automation; a fetch with none, such as one using all-attributes, is
                    // ignored.
                    if (!attributes.Any() || attributes.Any(item => item.Attribute("name")?.Value != "donau_automation"))
                    {
                        return;
                    }

                    parameterString = fetch.Descendants("condition").Where(item => item.Attribute("attribute")?.Value == "donau_automation").Select(item => item.Attribute("value")?.Value).FirstOrDefault();
                    break;
                default:
                    return;
            }

            // A query of the right shape without a parameter is an error rather than a plain
            // query.
            if (string.IsNullOrWhiteSpace(parameterString))
            {
                throw new ArgumentException("Parameter fehlen.");
            }

            localContext.Trace("Parameter: " + parameterString);

            // XElement.Parse throws when the parameter is not well-formed XML.
            var execute = XElement.Parse(parameterString);
            // The element name is compared case-insensitively, so Execute and EXECUTE both pass,
            // while the component must match exactly.
            if (execute.Name.LocalName.ToUpperInvariant() != "EXECUTE" || execute.Attribute("component")?.Value != "Torvarix.Crm.CrmToOnline.Configurator")
            {
                return;
            }

            var responseText = ConfiguratorDispatcher.ExecuteMethod(localContext, execute);
            if (!string.IsNullOrWhiteSpace(responseText))
            {
                Tools.ReturnText(responseText, localContext.PluginExecutionContext);
            }
        }
    }
}
