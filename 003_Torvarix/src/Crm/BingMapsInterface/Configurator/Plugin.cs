using System;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System.Collections.ObjectModel;

namespace Torvarix.Crm.BingMapsInterface.Configurator
{
    /// <summary>
    /// Basisklasse für CRM-Plugins
    /// </summary>
    public class Plugin : IPlugin
    {
        /// <summary>
        /// Collection mit von dieser Klasse unterstützten Events
        /// </summary>
        private Collection<Tuple<int, string, string, Action<LocalPluginContext>>> _registeredEvents;

        /// <summary>
        /// Gets the list of events this plug-in will fire for.
        /// </summary>
        protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents
        {
            get
            {
                // Created on first access, so derived constructors can add registrations through
                // this property.
                return _registeredEvents ?? (_registeredEvents = new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>());
            }
        }

        /// <summary>
        /// Gets the name of the child class.
        /// </summary>
        /// <value>The name of the child class.</value>
        protected string ChildClassName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Plugin"/> class.
        /// </summary>
        /// <param name="childClassName">The <see cref=" Type"/> of the derived class.</param>
        internal Plugin(Type childClassName)
        {
            // Holds the full type name of the derived class.
            this.ChildClassName = childClassName.ToString();
        }

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">Service Provider</param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            var localcontext = new LocalPluginContext(serviceProvider);

            try
            {
                // The first registration matching stage and message wins, so registration order
                // decides when several match. An empty or whitespace entity name matches every
                // entity.
                var currentEvent = this.RegisteredEvents
                    .Where(a => a.Item1 == localcontext.PluginExecutionContext.Stage
                        && a.Item2 == localcontext.PluginExecutionContext.MessageName
                        && (string.IsNullOrWhiteSpace(a.Item3) || a.Item3 == localcontext.PluginExecutionContext.PrimaryEntityName))
                    .Select(a => a.Item4).FirstOrDefault();

                if (currentEvent == null)
                {
                    // With no matching registration the plug-in does nothing.
                    return;
                }

                currentEvent.Invoke(localcontext);
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                // Only organization service faults are traced here; other exceptions propagate
                // untraced. The bare throw keeps the original stack trace.
                localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Exception: {0}", e));

                throw;
            }
        }
        public class LocalPluginContext
        {
            public IServiceProvider ServiceProvider { get; private set; }
            public IOrganizationService OrganizationService { get; private set; }
            public IOrganizationService OrganizationServiceSystem { get; private set; }
            public IPluginExecutionContext PluginExecutionContext { get; private set; }
            public ITracingService TracingService { get; private set; }

            /// <summary>
            /// This constructor leaves ServiceProvider, PluginExecutionContext and TracingService
            /// null, so Trace writes nothing.
            /// </summary>
            public LocalPluginContext(OrganizationServiceProxy crmService)
            {
                this.OrganizationService = crmService;
                this.OrganizationServiceSystem = crmService;
            }

            public LocalPluginContext(IServiceProvider serviceProvider)
            {
                if (serviceProvider == null)
                {
                    throw new ArgumentNullException("serviceProvider");
                }
                this.ServiceProvider = serviceProvider;
                this.PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                this.TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Runs under the identity of the calling user.
                this.OrganizationService = factory.CreateOrganizationService(this.PluginExecutionContext.UserId);
                // A null user id gives a service that runs as the system user.
                this.OrganizationServiceSystem = factory.CreateOrganizationService(null);
            }


            public void Trace(string message)
            {
                // Blank messages, and calls made when no tracing service exists, are dropped
                // silently.
                if (string.IsNullOrWhiteSpace(message) || this.TracingService == null)
                {
                    return;
                }
                if (this.PluginExecutionContext == null)
                {
                    this.TracingService.Trace(message);
                }
                else
                {
                    // Adds the correlation id and initiating user so that trace lines from
                    // concurrent calls can be told apart.
                    this.TracingService.Trace(
                        "{0}, Correlation Id: {1}, Initiating User: {2}",
                        message,
                        this.PluginExecutionContext.CorrelationId,
                        this.PluginExecutionContext.InitiatingUserId);
                }
            }
        }
    }
}
