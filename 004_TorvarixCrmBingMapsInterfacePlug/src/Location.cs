using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.BingMapsInterface.PlugIn
{
    /// <summary>
    /// Registered by the navigation bar update on Create and Update of the map entities,
    /// post-operation, asynchronous, with the image "Image" of the address attributes: the record
    /// gets the latitude and longitude of its address from the geocoding service.
    /// </summary>
    public class Location : IPlugin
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
                var record = context.PostEntityImages.Contains("Image") ? context.PostEntityImages["Image"] : (Entity)context.InputParameters["Target"];

                var location = helper.GetLocationREST(record, address, service);
                if (!location.Empty)
                {
                    var update = new Entity(context.PrimaryEntityName, context.PrimaryEntityId);
                    update[address.geoLatitude] = location.Latitude;
                    update[address.geoLongitude] = location.Longitude;
                    service.Update(update);
                }
            }
            catch (Exception ex)
            {
                throw tool.ParseError(ex);
            }
        }
    }
}
