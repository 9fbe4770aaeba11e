/*
 * Bundles the CRM services one run needs, either resolved from a plug-in's service provider or
 * taken as an already built organization service.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace Torvarix.Crm.DatevInterface
{
    public class ServiceContext
    {
        public IOrganizationService CrmOrganizationService { get; }
        public ITracingService CrmTracingService { get; }
        public IPluginExecutionContext PlugInContext { get; }

        /// <summary>
        /// PlugIn-Kontext
        /// </summary>
        /// <param name="serviceProvider"></param>
        public ServiceContext(IServiceProvider serviceProvider)
        {
            CrmTracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            PlugInContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The organization service runs as the context's UserId, not its InitiatingUserId,
            // which Tools.Init reads separately for the user settings.
            CrmOrganizationService = serviceFactory.CreateOrganizationService(PlugInContext.UserId);
        }

        public ServiceContext(IOrganizationService crmOrganizationService)
        {
            // Tracing and plug-in context stay null on this path; Tools.Init checks PlugInContext
            // for null to fall back to a WhoAmI request.
            CrmOrganizationService = crmOrganizationService;
        }
    }
}
