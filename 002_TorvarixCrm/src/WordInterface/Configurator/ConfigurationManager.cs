/*
 * A post-operation RetrieveMultiple plugin on donau_configuration that treats a query for the
 * single column donau_automation as a command carrier. The command is an XML string held in the
 * value of a condition on that column. DoWork takes that string from either a QueryExpression or a
 * FetchExpression. It returns quietly unless the string parses to an Execute element with the
 * expected component attribute. Dispatcher then runs the command, and any non-blank result is
 * written into the plugin context through Tools.ReturnText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.WordInterface.Configurator
{
    public class ConfigurationRetrieveMultiplePost : IPlugin
    {
        /// <summary>
        /// A new ConfigurationManager is built for every call.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            new ConfigurationManager(serviceProvider).Work();
        }
    }

    internal class ConfigurationManager : WorkerBase
    {
        private const int ApplicationCode = 946410000;

        public ConfigurationManager(IServiceProvider serviceProvider) : base(serviceProvider, ApplicationCode)
        {
            Conditions.Add(new TriggerCondition("donau_configuration", "RetrieveMultiple", PluginStage.Postoperation));
        }

        protected override void DoWork()
        {
            string fetchXml = string.Empty;

            switch (Context.PluginExecutionContext.InputParameters["Query"])
            {
                case QueryExpression qe:
                {
                    // Only a column set that is exactly donau_automation qualifies. The first
                    // condition on that column whose first value is a string supplies the command.
                    if (!qe.ColumnSet.AllColumns && qe.ColumnSet.Columns.Count == 1 && qe.ColumnSet.Columns[0] == "donau_automation")
                    {
                        foreach (var cxp in qe.Criteria.Conditions.Where(condition => condition.AttributeName == "donau_automation" && condition.Values.Count > 0 && condition.Values[0] is string))
                        {
                            fetchXml = (string)cxp.Values[0];
                            break;
                        }
                    }

                    break;
                }
                case FetchExpression fe:
                {
                    // Any attribute or condition element naming another column ends the work. The
                    // command is the value of the first condition element, and if there is none,
                    // null falls through to the blank check.
                    XElement input = XElement.Parse(fe.Query);
                    List<XElement> attributeCheck = input.Descendants("attribute").ToList();
                    if (attributeCheck.Any(item => item.Attribute("name")?.Value != "donau_automation"))
                    {
                        return;
                    }

                    var conditions = input.Descendants("condition").ToList();
                    if (conditions.Any(item => item.Attribute("attribute")?.Value != "donau_automation"))
                    {
                        return;
                    }

                    fetchXml = conditions.Select(item => item.Attribute("value")?.Value).FirstOrDefault();

                    break;
                }
            }

            // An unmatched query type or a missing condition leaves the string empty, so the work
            // stops here.
            if (string.IsNullOrWhiteSpace(fetchXml))
                return;

            // Init runs only after a command string has been found.
            Context.Init();

            Context.Trace("Start", 1, TracingCategories.Timing);

            XElement rootNode = XElement.Parse(fetchXml);
            // The name check ignores case, so "execute" and "Execute" both pass. A malformed
            // string throws in Parse above.
            if (rootNode.Name.LocalName.ToUpperInvariant() != "EXECUTE")
                return;

            XAttribute componentAttribute = rootNode.Attribute("component");
            // The component must match exactly, including case.
            if (componentAttribute == null || componentAttribute.Value != "Torvarix.Crm.WordInterface.Configurator")
                return;

            Dispatcher dispatcher = new Dispatcher();
            string returnedData = dispatcher.ExecuteMethod(Context, rootNode);
            // A blank result leaves the retrieved data unchanged.
            if (!string.IsNullOrWhiteSpace(returnedData))
            {
                Tools.ReturnText(returnedData, Context.PluginExecutionContext);
            }

            Context.Trace("End", 1, TracingCategories.Timing);
        }
    }
}
