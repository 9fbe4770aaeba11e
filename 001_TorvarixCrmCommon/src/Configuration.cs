/*
 * Builds a one-line display text for a record from whichever typed value attribute its data type
 * option selects, and writes it to donau_displayfield_str on the incoming target. Execute reads
 * each attribute through GetAttributeValue, which prefers the target and falls back to the
 * "PreConfiguration" pre-image, so fields not sent in this request can still be read. It returns
 * without changes when there is no Target or no data type. The chosen value is turned into a
 * string, stripped of line breaks, trimmed and capped at 200 characters.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Reflection;

namespace Torvarix.Crm.Common
{
    public class Configuration : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new InvalidPluginExecutionException("ServiceProvider is missing");
            }

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Writes the executing assembly's full name to the trace log.
            tracingService.Trace(Assembly.GetExecutingAssembly().FullName);

            if (!context.InputParameters.ContainsKey("Target"))
            {
                return;
            }

            Entity target = (Entity)context.InputParameters["Target"];

            // Stays null when the step has no image named "PreConfiguration"; GetAttributeValue
            // then reads only the target.
            Entity preImage = null;

            if (context.PreEntityImages.ContainsKey("PreConfiguration"))
            {
                preImage = context.PreEntityImages["PreConfiguration"];
            }

            // The `as` cast yields null for a missing value or any non-OptionSetValue, and the
            // early return leaves the display field as it was.
            OptionSetValue dataType = GetAttributeValue("donau_datatype_opt", target, preImage) as OptionSetValue;

            if (dataType == null)
            {
                return;
            }

            object rawData = null;

            // An option value not listed here leaves rawData null, so the display field is
            // overwritten with an empty string rather than skipped.
            switch (dataType.Value)
            {
                case 946410000:
                    rawData = GetAttributeValue("donau_value_str", target, preImage);
                    break;

                case 946410001:
                    rawData = GetAttributeValue("donau_value_int", target, preImage);
                    break;

                case 946410002:
                    rawData = GetAttributeValue("donau_value_dbl", target, preImage);
                    break;

                case 946410003:
                    rawData = GetAttributeValue("donau_value_dec", target, preImage);
                    break;

                case 946410004:
                    rawData = GetAttributeValue("donau_value_bit", target, preImage);
                    break;

                case 946410005:
                    rawData = GetAttributeValue("donau_value_dat", target, preImage);
                    break;

                case 946410006:
                    rawData = GetAttributeValue("donau_value_lookup_id_str", target, preImage);
                    break;
            }

            string result = string.Empty;

            if (rawData != null)
            {
                // For numbers and dates, ToString uses the current culture's default format.
                result = rawData.ToString();
                result =
                    result
                    .Replace("\n", string.Empty)
                    .Replace("\r", string.Empty)
                    .Trim();
            }

            // Example: a 250-character value becomes its first 197 characters plus "...", 200 in
            // total; a value of exactly 200 characters is kept whole.
            if (result.Length > 200)
            {
                result = result.Substring(0, 197) + "...";
            }

            target["donau_displayfield_str"] = result;
            // Reassigns the modified target to the input parameters.
            context.InputParameters["Target"] = target;
        }

        /// <summary>
        /// Returns the target's value whenever the target contains the key, even if that value is
        /// null, so an attribute cleared in this request yields null rather than the pre-image
        /// value; the pre-image is used only when the target lacks the key.
        /// </summary>
        private object GetAttributeValue(string attributeName, Entity target, Entity preImage)
        {

            if (target.Contains(attributeName))
            {
                return target[attributeName];
            }
            else if (preImage != null && preImage.Contains(attributeName))
            {
                return preImage[attributeName];
            }
            else
            {
                return null;
            }
        }
    }
}
