using System;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    /// <summary>
    /// Represents an object that is passed to the plug-in constructor at run time. Several of the plug-in framework constructors
    /// receive a native System.IServiceProvider collection as a parameter, and then expose the same values as properties on those
    /// native objects. The ServiceContext facilitates the objects common to multiple constructors (such as 
    /// Microsoft.Crm.Sdk.IPluginExecutionContext and Microsoft.Crm.Sdk.IOrganizationService) and their exposure in one construct 
    /// that is then passed to the plug-in constructor.
    /// </summary>
    public class ServiceContext
    {
        #region Felder

        private readonly IOrganizationService _crmOrganizationServiceUser;
        private readonly IOrganizationService _crmOrganizationServiceSystem;
        private readonly IPluginExecutionContext _plugInContext;

        #endregion

        /// <summary>
        /// Builds the user and system services from the plug-in run time; a null provider is
        /// rejected before any lookup.
        /// </summary>
        public ServiceContext(IServiceProvider serviceProvider)
        {

            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }
            // The factory is assumed to be registered; if it is missing, the cast yields null and
            // the next call throws.
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            //user organization service
            _crmOrganizationServiceUser = factory.CreateOrganizationService(Guid.Empty);

            //system organization service
            try
            {
                // A null user id asks the factory for a service running under system rights. If
                // that fails, calls fall back to the user's rights, so the system property is
                // never left unset by this path.
                _crmOrganizationServiceSystem = factory.CreateOrganizationService(null);
            }
            catch
            {
                _crmOrganizationServiceSystem = _crmOrganizationServiceUser;
            }

            _plugInContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
        }

        /// <summary>
        /// Used outside the plug-in run time: both properties share the one service and
        /// PlugInContext stays null.
        /// </summary>
        public ServiceContext(IOrganizationService crmOrganizationServiceUser)
        {
            _crmOrganizationServiceUser = crmOrganizationServiceUser;
            _crmOrganizationServiceSystem = crmOrganizationServiceUser;
        }

        #region Props

        public IOrganizationService CrmOrganizationServiceUser
        {
            get
            {
                return _crmOrganizationServiceUser;
            }
        }

        public IOrganizationService CrmOrganizationServiceSystem
        {
            get
            {
                return _crmOrganizationServiceSystem;
            }
        }

        public IPluginExecutionContext PlugInContext
        {
            get
            {
                return _plugInContext;
            }
        }
        #endregion
    }
}
