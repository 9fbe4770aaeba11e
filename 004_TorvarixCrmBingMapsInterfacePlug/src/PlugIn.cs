/*
 * Dispatches configurator requests carried inside a RetrieveMultiple query to Helper operations.
 * Execute keeps only post-operation RetrieveMultiple calls that have a Query, GetRequestType pulls
 * the request name out of that query, and a switch calls the Helper method of that name.
 * Exceptions raised by an operation are converted by Tools.ParseError and thrown again.
 */
using System;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.BingMapsInterface.PlugIn
{
    /// <summary>
    /// Register this plug-in on the RetrieveMultiple message of donau_configuration, post-operation,
    /// synchronous. A condition value of the query carries the request,
    /// &lt;cbirequest&gt;&lt;requesttype&gt;…&lt;/requesttype&gt;…&lt;/cbirequest&gt;, or for the
    /// navigation bars &lt;execute method="UpdateNavbars"&gt;…&lt;/execute&gt;; the Helper operation
    /// of that name reads it from the query and answers in the returned rows.
    /// </summary>
    public class PlugIn : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Stage 40 is post-operation; other messages, stages, or calls without a Query return
            // untouched, so ordinary queries pass through.
            if (context.MessageName != "RetrieveMultiple" || context.Stage != 40 || !context.InputParameters.Contains("Query"))
            {
                return;
            }

            var helper = new Helper();
            // This runs outside the try, so a malformed query throws here without passing through
            // ParseError.
            var requestType = GetRequestType(helper, context.InputParameters["Query"]);
            if (requestType == null)
            {
                return;
            }

            var tool = new Tools(serviceProvider);
            try
            {
                // A name that matches no case does nothing; AreaExecute and CalculateLocation take
                // tool by ref, so they can replace the Tools instance that the catch uses.
                switch (requestType)
                {
                    case "AreaExecute":
                        helper.AreaExecute(serviceProvider, ref tool);
                        break;
                    case "UpdateBingId":
                        helper.UpdateBingId(serviceProvider);
                        break;
                    case "CalculateLocation":
                        helper.CalculateLocation(serviceProvider, ref tool);
                        break;
                    case "UpdateNavbars":
                        helper.UpdateNavbars(serviceProvider);
                        break;
                    case "UpdateEntityData":
                        helper.UpdateEntityData(serviceProvider);
                        break;
                    case "RunLocationUpdate":
                        // The request name RunLocationUpdate is handled by UpdateLocationPage.
                        helper.UpdateLocationPage(serviceProvider);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw tool.ParseError(ex);
            }
        }

        /// <summary>
        /// The request type of a &lt;cbirequest&gt;, or the method of an &lt;execute&gt; request;
        /// null when the query carries neither.
        /// </summary>
        private static string GetRequestType(Helper helper, object query)
        {
            string request;
            // A QueryExpression is searched only for a cbirequest; any other query is cast to
            // FetchExpression and parsed as XML.
            if (query is QueryExpression queryExpression)
            {
                request = helper.GetCbiRequest(queryExpression);
            }
            else
            {
                var fetch = new XmlDocument();
                fetch.LoadXml(((FetchExpression)query).Query);
                var rootNode = fetch.DocumentElement;
                if (rootNode == null || !rootNode.HasChildNodes)
                {
                    return null;
                }

                // In FetchXML a cbirequest is looked for first, and the execute form only when
                // none is found.
                request = helper.GetCbiRequest(rootNode.ChildNodes);
                if (string.IsNullOrEmpty(request))
                {
                    request = helper.GetExecuteRequest(rootNode.ChildNodes);
                }
            }

            if (string.IsNullOrEmpty(request))
            {
                return null;
            }

            var requestDocument = new XmlDocument();
            requestDocument.LoadXml(request);
            var root = requestDocument.DocumentElement;
            // For example, <cbirequest><requesttype>UpdateBingId</requesttype></cbirequest> gives
            // UpdateBingId and <execute method="UpdateNavbars"/> gives UpdateNavbars; a cbirequest
            // without requesttype gives null.
            return root.Name == "cbirequest" ? root.SelectSingleNode("requesttype")?.InnerText : root.GetAttribute("method");
        }
    }
}
