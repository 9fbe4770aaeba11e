/*
 * Copies actualend and the created and modified fields onto the Target, taking them from an entity
 * found in the nearest ancestor context's input parameter, whose name comes from the unsecure
 * configuration.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace Torvarix.CrmToOnline.Close.Plugin
{
    public class CreateClose20 : IPlugin
    {
        private readonly string _parameterName;

        /// <summary>
        /// The secure configuration is ignored.
        /// </summary>
        public CreateClose20(string unsecureConfiguration, string secureConfiguration)
        {
            _parameterName = unsecureConfiguration;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            if (!context.InputParameters.Contains("Target"))
                return;

            var parent = context.ParentContext;

            Entity fullResolution = null;
            while (parent != null)
            {
                // Only the nearest ancestor holding the parameter counts; a non-Entity value there
                // still ends the search, and then nothing is copied.
                if (parent.InputParameters.Contains(_parameterName))
                {
                    fullResolution = parent.InputParameters[_parameterName] as Entity;
                    break;
                }

                parent = parent.ParentContext;
            }

            if (fullResolution == null)
                return;

            // Fields missing from the source entity are skipped, so Target keeps its own values
            // for them.
            new[] {"actualend", "modifiedon", "modifiedby", "createdon", "createdby"}
                .Where(fullResolution.Contains)
                .ToList()
                .ForEach(s => ((Entity) context.InputParameters["Target"])[s] = fullResolution[s]);

        }
    }
}
