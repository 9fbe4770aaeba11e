using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.BingMapsInterface.PlugIn
{
    /// <summary>
    /// Registered by the entity data update on Update of a map entity, pre-operation, synchronous,
    /// filtered on latitude and longitude: an update that writes only the coordinates keeps the
    /// record's modifiedon and modifiedby.
    /// </summary>
    public class LockModifiedOn : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            var tool = new Tools(serviceProvider);
            try
            {
                var helper = new Helper();
                var view = new List<string>();
                var address = helper.GetGeoAttributes(context.PrimaryEntityName, helper.GetConfig(service), ref view);
                var target = (Entity)context.InputParameters["Target"];
                var idName = helper.CheckActivity(context.PrimaryEntityName) ? "activityid" : context.PrimaryEntityName + "id";

                if (target.Attributes.Keys.Any(name => name != address.geoLatitude && name != address.geoLongitude && name != idName))
                {
                    return;
                }

                // The stamps come from the stored record; the step's pre-image holds only the coordinates.
                var stored = service.Retrieve(context.PrimaryEntityName, target.Id, new ColumnSet("modifiedon", "modifiedby"));
                target["modifiedon"] = stored["modifiedon"];
                target["modifiedby"] = stored["modifiedby"];
            }
            catch (Exception ex)
            {
                throw tool.ParseError(ex);
            }
        }
    }
}
