/*
 * Post-stage handler on RetrieveMultiple of donau_configuration that treats a query as a command
 * channel. When the query selects only donau_automation and a donau_automation condition carries
 * an XML string, that string is parsed. It must be an execute element for this configurator
 * component, and it is then handed to the Dispatcher. A non-empty result is written back through
 * Tools.ReturnText.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Xml.Linq;
using System.Linq;

namespace Torvarix.Crm.DatevInterface.Configurator
{
	public class PostConfigurationRetrieveMultiple : Plugin
	{
		private Dispatcher _configuratorDispatcher;
		public Dispatcher ConfiguratorDispatcher
		{
			get
			{
				// The dispatcher, and with it its licence service client, is kept for the lifetime
				// of this plug-in instance.
				return _configuratorDispatcher ?? (_configuratorDispatcher = new Dispatcher());
			}
		}

		public PostConfigurationRetrieveMultiple() : base(typeof(PostConfigurationRetrieveMultiple))
		{
			RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "RetrieveMultiple", "donau_configuration", new Action<LocalPluginContext>(ExecuteConfigurationPostRetrieveMultiple)));
		}

		internal void ExecuteConfigurationPostRetrieveMultiple(LocalPluginContext localContext)
		{
			if (localContext == null)
			{
				throw new ArgumentNullException("localContext");
			}

			if (localContext.PluginExecutionContext.Mode != 0 /*Synchronous*/)
			{
				return;
			}

			var parameterString = string.Empty;
			var queryObject = localContext.PluginExecutionContext.InputParameters["Query"];

			switch (queryObject)
			{
				case QueryExpression queryExpression:
					// The query must name exactly one column, donau_automation; all-columns
					// queries pass through untouched.
					if (queryExpression.ColumnSet.AllColumns || queryExpression.ColumnSet.Columns.Count != 1 || queryExpression.ColumnSet.Columns[0] != "donau_automation")
					{
						return;
					}

					foreach (var condition in queryExpression.Criteria.Conditions.Where(condition => condition.AttributeName == "donau_automation" && condition.Values.Count > 0 && condition.Values[0] is string))
					{
						parameterString = (string)condition.Values[0];

						break;
					}

					break;
				case FetchExpression fetchExpression:
					var fetch = XElement.Parse(fetchExpression.Query);
					var attributes = fetch.Descendants("attribute").ToList();

					// Every attribute element in the fetch must be donau_automation, and at least
					// one must exist.
					if (!attributes.Any() || attributes.Any(item => item.Attribute("name")?.Value != "donau_automation"))
					{
						return;
					}

					parameterString = fetch.Descendants("condition").Where(item => item.Attribute("attribute")?.Value == "donau_automation").Select(item => item.Attribute("value")?.Value).FirstOrDefault();

					break;
				default:
					return;
			}

			if (string.IsNullOrWhiteSpace(parameterString))
			{
				// A query that passed the column check but carries no command text is rejected
				// with an exception instead of returning data.
				throw new ArgumentException("Parameter fehlen.");
			}


			localContext.Trace("Parameter: " + parameterString);

			// Malformed XML makes Parse throw here.
			var execute = XElement.Parse(parameterString);

			if (execute.Name.LocalName.ToUpperInvariant() != "EXECUTE")
			{
				return;
			}

			var componentAttribute = execute.Attribute("component");

			// The component check is case-sensitive, unlike the element name check above.
			if (componentAttribute == null || componentAttribute.Value != "Torvarix.Crm.DatevInterface.Configurator")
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
