using System;
using System.Xml.Linq;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.BingMapsInterface.Configurator
{
    /// <summary>
    /// PostConfigurationRetrieveMultiple Plugin.
    /// </summary>    
    /// <remarks>
    /// Register this plug-in on the RetrieveMultiple message, donau_configuration entity.
    /// The query must select only donau_automation and filter it by an &lt;Execute component="..." method="..."/&gt; XML element.
    /// </remarks>
    public class PostConfigurationRetrieveMultiple : Plugin
    {
        private Dispatcher _configuratorDispatcher;

        /// <summary>
        /// Gets the <see cref="Dispatcher"/>
        /// </summary>
        public Dispatcher ConfiguratorDispatcher
        {
            get
            {
                // One Dispatcher is shared by every invocation of this cached plug-in instance.
                return _configuratorDispatcher ?? (_configuratorDispatcher = new Dispatcher());
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PostConfigurationRetrieveMultiple"/> class.
        /// </summary>
        public PostConfigurationRetrieveMultiple() : base(typeof(PostConfigurationRetrieveMultiple))
        {
            // Stage 40 is post-operation, so this handler runs after the query has executed.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "RetrieveMultiple", "donau_configuration", new Action<LocalPluginContext>(this.ExecuteConfigurationPostRetrieveMultiple)));
        }

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="localContext">The plug-in context.</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        internal void ExecuteConfigurationPostRetrieveMultiple(LocalPluginContext localContext)
        {
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            // Mode 0 is synchronous; asynchronous executions are ignored.
            if (localContext.PluginExecutionContext.Mode != 0)
            {
                return;
            }

            var parameterString = string.Empty;

            var query = localContext.PluginExecutionContext.InputParameters["Query"];

            if (query is QueryExpression qe)
            {
                // Only queries that select exactly the single column donau_automation are handled;
                // all others pass through unchanged.
                if (qe.ColumnSet.AllColumns || qe.ColumnSet.Columns.Count != 1 || qe.ColumnSet.Columns[0] != "donau_automation")
                {
                    return;
                }

                // The first condition on donau_automation whose first value is a string supplies
                // the parameter.
                var parameterConditions = qe.Criteria.Conditions.Where(condition => condition.AttributeName == "donau_automation" && condition.Values.Count > 0 && condition.Values[0] is string);

                if (parameterConditions.Any())
                {
                    parameterString = (string)parameterConditions.ElementAt(0).Values[0];
                }
            }

            else if (query is FetchExpression fe)
            {
                var xml = XElement.Parse(fe.Query);
                var attributes = xml.Descendants("attribute").ToList();
                // There must be at least one attribute, and every attribute must be
                // donau_automation.
                if (!attributes.Any() || attributes.Any(item => item.Attribute("name")?.Value != "donau_automation"))
                {
                    return;
                }
                var conditions = xml.Descendants("condition").ToList();
                // A condition on any other attribute stops processing. With no conditions,
                // parameterString stays null and the check below throws.
                if (conditions.Any(item => item.Attribute("attribute")?.Value != "donau_automation"))
                {
                    return;
                }
                parameterString = conditions.Select(item => item.Attribute("value")?.Value).FirstOrDefault();
            }
            else
            {
                return;
            }

            // Reached only for a recognised query shape, so a missing parameter is an error rather
            // than a pass-through.
            if (string.IsNullOrWhiteSpace(parameterString))
            {
                throw new ArgumentException("Parameter fehlen.");
            }

            // A parameter that is not well-formed XML makes Parse throw.
            var parsedXml = XElement.Parse(parameterString);
            // The root name is compared in any letter case and without its namespace.
            if (parsedXml.Name.LocalName.ToUpperInvariant() != "EXECUTE")
            {
                return;
            }
            var componentName = parsedXml.Attribute("component");
            if (componentName == null || componentName.Value != "Torvarix.Crm.BingMapsInterface.Configurator")
            {
                return;
            }
            var strReturn = this.ConfiguratorDispatcher.ExecuteMethod(localContext, parsedXml);
            // An empty result leaves the retrieved response unchanged.
            if (!string.IsNullOrWhiteSpace(strReturn))
            {
                Tools.ReturnText(strReturn, localContext.PluginExecutionContext);
            }
        }
    }
}
