/*
 * Sets donau_name on an incoming log entry from its error code and message, read only from the
 * target with no pre-image. The error code, followed by " - ", is prefixed unless donau_entrytype
 * is option 946410002; the message is then appended, and the result is capped at 200 characters.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Reflection;

namespace Torvarix.Crm.Common
{
    public class EventLog : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new InvalidPluginExecutionException("ServiceProvider is missing.");
            }

            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            tracingService.Trace(Assembly.GetExecutingAssembly().FullName);

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            if (context.InputParameters.ContainsKey("Target") == false)
            {
                return;
            }

            Entity target = (Entity)context.InputParameters["Target"];
            string logName = string.Empty;

            // The code prefix is added when the entry type is absent or any value other than
            // 946410002. Example: code 42 and message "Timeout" give "42 - Timeout"; with entry
            // type 946410002 the result is "Timeout".
            if ((
                    !(
                        target.Contains("donau_entrytype") &&
                        ((OptionSetValue)target["donau_entrytype"]).Value == 946410002
                    )
                )
                &&
                target.Contains("donau_errorcode_int")
            )
            {
                // A key present with a null value adds only " - ", since the null from ?.
                // concatenates as empty.
                logName =
                    logName +
                    target["donau_errorcode_int"]?.ToString() + " - ";
            }

            if (target.Contains("donau_message_str"))
            {
                logName =
                    logName +
                    target["donau_message_str"]?.ToString();
            }

            // Same 200-character cap as elsewhere: 197 characters plus "...".
            if (logName.Length > 200)
                logName =
                    logName.Substring(0, 197) + "...";

            target["donau_name"] = logName;
            context.InputParameters["Target"] = target;
        }
    }
}
