/*
 * Turns a RetrieveMultiple on donau_datevinterface into an export run and returns early for any
 * other entity, message, stage or mode. It reads a parameter string from the query's
 * donau_automation filter, whether the query arrives as a QueryExpression or as FetchXML. Tools
 * parses that string, ExportManager runs the export, and the result goes back through
 * tools.ReturnText. Each step is traced, and the trace is written as a log entry on success, or
 * with the exception on failure.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.DatevInterface
{
    public class PlugIn : IPlugin
    {
        // Entry point for custom business logic execution
        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");

            // Held only by this call, so calls sharing one plug-in instance keep their own.
            var tools = new Tools(serviceProvider);

            if (tools.ServiceContext.PlugInContext.PrimaryEntityName != "donau_datevinterface")
                return;
            if (tools.ServiceContext.PlugInContext.MessageName != "RetrieveMultiple")
                return;
            if (tools.ServiceContext.PlugInContext.Stage != 40) // Post operation 
                return;
            if (tools.ServiceContext.PlugInContext.Mode != 0) // Synchr. 
                return;

            // Init runs before the try block, so an exception from it is not traced or logged by
            // the catch below.
            tools.Init();
            
            try
            {
                tools.Trace("PlugIn.Execute - Start");

                var parameterString = string.Empty;
                
                // A query of any other type matches neither case, leaves parameterString empty and
                // ends at the check below.
                switch (tools.ServiceContext.PlugInContext.InputParameters["Query"])
                {
                    case QueryExpression query:
                        tools.Trace("PlugIn.Execute - Request is QueryExpression");
                        // Only a query that selects exactly the donau_automation column counts as
                        // an export call. Any other QueryExpression is an ordinary retrieve and is
                        // left untouched.
                        if (query.ColumnSet.AllColumns == false
                            && query.ColumnSet.Columns.Count == 1
                            && query.ColumnSet.Columns[0] == "donau_automation")
                        {
                            // The first condition on donau_automation whose first value is a
                            // string supplies the parameters; without one, parameterString stays
                            // empty.
                            foreach (ConditionExpression condition in query.Criteria.Conditions.Where(condition => condition.AttributeName == "donau_automation" && condition.Values.Count > 0 && condition.Values[0] is string))
                            {
                                parameterString = (string) condition.Values[0];
                                break;
                            }
                        }
                        else
                            return;
                        break;

                    case FetchExpression fetch:
                        tools.Trace("PlugIn.Execute - Request is FetchExpression: " + fetch.Query);

                        var xml = XElement.Parse(fetch.Query);
                        var xAttributes = xml.Descendants("attribute").ToList();

                        // Any attribute element other than donau_automation marks an ordinary
                        // fetch. A fetch with no attribute elements at all passes this test.
                        if (xAttributes.Any(item => item.Attribute("name")?.Value != "donau_automation"))
                            return;

                        var conditions = xml.Descendants("condition").ToList();
                        // Takes the value attribute of the first donau_automation condition. A
                        // missing condition or value gives null, which the IsNullOrWhiteSpace
                        // check treats like empty.
                        parameterString = conditions.Where(item => item.Attribute("attribute")?.Value == "donau_automation").Select(item => item.Attribute("value")?.Value).FirstOrDefault();

                        break;
                }

                tools.Trace("PlugIn.Execute - parameterString: " + parameterString);

                if (string.IsNullOrWhiteSpace(parameterString))
                {
                    tools.Trace("PlugIn.Execute - Parameters missing");
                    tools.Trace("PlugIn.Execute - Ende");
                    return;
                }

                tools.Trace("PlugIn.Execute - Initializing Export");
                var parameter = tools.ParseParameters(parameterString, tools.ServiceContext.PlugInContext);
                var exportManager = new ExportManager(tools);

                tools.Trace("PlugIn.Execute - Process Export");
                // The number of exported records is handed back to the caller through the query
                // result.
                tools.ReturnText(exportManager.Process(parameter).ToString(), tools.ServiceContext.PlugInContext);

                tools.Trace("PlugIn.Execute - Ende");
                tools.WriteLogEntry(0, "TraceLog", string.Empty, Types.EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                tools.Trace(ex.ToString());
                tools.WriteLogEntry(1000, ex.Message, ex.StackTrace, Types.EventLogEntryType.Error);
                // Rethrown with throw; so the stack trace stays intact and the retrieve fails for
                // the caller after the error is logged.
                throw;
            }
        }
    }
}
