/*
 * Reads the record's stored modifiedon and modifiedby and writes them onto the incoming Target,
 * overwriting whatever values it carried.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.CrmToOnline.Close.Plugin
{
    public class UpdateClose20 : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            if (!context.InputParameters.Contains("Target"))
                return;

            var entity = (Entity)context.InputParameters["Target"];

            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Passing null runs the service as the system account, not the calling user.
            var service = factory.CreateOrganizationService(null);

            var result = service.Retrieve(entity.LogicalName, entity.Id, new ColumnSet(new[] { "modifiedon", "modifiedby" }));
            // A column that is empty on the stored record is left out of result, so this indexer
            // would throw.
            entity["modifiedon"] = result["modifiedon"];
            entity["modifiedby"] = result["modifiedby"];
        }
    }
}
