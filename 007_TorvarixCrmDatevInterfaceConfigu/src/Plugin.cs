/*
 * Base IPlugin that hands each platform call to the first registered handler whose stage, message
 * and entity match the execution context, wrapped in entry and exit traces. LocalPluginContext
 * bundles what a handler needs: an organization service for the calling user, one for the system
 * context, the execution context and tracing. Subclasses register handlers in their constructors
 * through RegisteredEvents.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System.ServiceModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Torvarix.Crm.DatevInterface.Configurator
{
	public class Plugin : IPlugin
	{
		/// <summary>
		/// Each tuple holds a stage, a message name, a primary entity name and a handler. An empty
		/// or whitespace entity name matches every entity.
		/// </summary>
		private Collection<Tuple<int, string, string, Action<LocalPluginContext>>> _registeredEvents;
		protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents
		{
			get
			{
				return _registeredEvents ?? (_registeredEvents = new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>());
			}
		}
		protected string ChildClassName { get; private set; }

		internal Plugin(Type childClassName)
		{
			ChildClassName = childClassName.ToString();
		}

		public void Execute(IServiceProvider serviceProvider)
		{
			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			var localcontext = new LocalPluginContext(serviceProvider);

			localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Entered {0}.Execute()", ChildClassName));

			try
			{
				// Only the first match runs, so when two registrations match the same call, the
				// later one never fires.
				var action = RegisteredEvents
					.Where(a => a.Item1 == localcontext.PluginExecutionContext.Stage && a.Item2 == localcontext.PluginExecutionContext.MessageName
					&& (string.IsNullOrWhiteSpace(a.Item3) || a.Item3 == localcontext.PluginExecutionContext.PrimaryEntityName))
					.Select(a => a.Item4)
					.FirstOrDefault();

				if (action == null)
				{
					// A call with no matching registration returns silently, but the exit trace in
					// finally still runs.
					return;
				}

				localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "{0} is firing for Entity: {1}, Message: {2}", ChildClassName, localcontext.PluginExecutionContext.PrimaryEntityName, localcontext.PluginExecutionContext.MessageName));
				action.Invoke(localcontext);
			}
			catch (FaultException<OrganizationServiceFault> e)
			{
				// Only organization service faults are traced before being rethrown. Other
				// exceptions pass up untraced, though the exit trace still runs.
				localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Exception: {0}", e));
				
				throw;
			}
			finally
			{
				localcontext.Trace(string.Format(CultureInfo.InvariantCulture, "Exiting {0}.Execute()", ChildClassName));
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
			/// Sets both services to the same proxy and leaves the execution context and tracing
			/// service null, so Trace does nothing for such a context.
			/// </summary>
			public LocalPluginContext(OrganizationServiceProxy crmService)
			{
				OrganizationService = crmService;
				OrganizationServiceSystem = crmService;
			}

			public LocalPluginContext(IServiceProvider serviceProvider)
			{
				if (serviceProvider == null)
				{
					throw new ArgumentNullException("serviceProvider");
				}

				ServiceProvider = serviceProvider;
				PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
				TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
				var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
				OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
				// Passing null creates this service in the system context, whereas the service
				// above runs as the calling user.
				OrganizationServiceSystem = factory.CreateOrganizationService(null);
			}

			public void Trace(string message)
			{
				if (string.IsNullOrWhiteSpace(message) || TracingService == null)
				{
					return;
				}

				if (PluginExecutionContext == null)
				{
					TracingService.Trace(message);
				}
				else
				{
					TracingService.Trace(
					   "{0}, Correlation Id: {1}, Initiating User: {2}",
					   message,
					   PluginExecutionContext.CorrelationId,
					   PluginExecutionContext.InitiatingUserId);
				}
			}
		}
	}
}
