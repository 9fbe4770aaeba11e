/*
 * Routes a configurator command, given as an XML element with a method attribute, to the matching
 * DATEV or common operation and returns its text result. Method names are compared upper-cased, so
 * their case does not matter. Unknown methods, a missing method attribute and commands that
 * produce no text all yield an empty string. One licence service client is created lazily, reused
 * while it stays open and closed on Dispose.
 */
using System;
using System.ServiceModel;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.Configurator
{
	public class Dispatcher : IDisposable
	{
		/// <summary>
		/// Both constants are passed to the common licence and update methods to identify this
		/// interface.
		/// </summary>
		private const string InterfaceName = "DatevInterface";
		private const int InterfaceCode = 946410001;
		private LicenseServiceClient _licenseService;
		private LicenseServiceClient LicenseService
		{
			get
			{
				// An aborted client cannot be opened again, so a client that is not open is replaced.
				if (_licenseService != null && _licenseService.State != CommunicationState.Opened && _licenseService.State != CommunicationState.Opening)
				{
					_licenseService.Abort();
					_licenseService = null;
				}

				if (_licenseService == null)
				{
					// When the TORVARIX_LICENSE_SERVICE environment variable is set, it overrides
					// the default endpoint address.
					_licenseService = new LicenseServiceClient(new WS2007HttpBinding(SecurityMode.None), new EndpointAddress(Environment.GetEnvironmentVariable("TORVARIX_LICENSE_SERVICE") ?? "http://update.licensing.example/LicenseService.svc"));
					_licenseService.Open();
				}

				return _licenseService;
			}
		}

		public string ExecuteMethod(Plugin.LocalPluginContext localContext, XElement rootNode)
		{
			Version newVersion;
			var methodAttribute = rootNode.Attribute("method");

			if (methodAttribute == null)
			{
				return string.Empty;
			}

			var result = string.Empty;
			localContext.Trace("Method: " + methodAttribute.Value.ToUpperInvariant());

			switch (methodAttribute.Value.ToUpperInvariant())
			{
				case "GETENTITYLIST":
					result = CommonMethods.GetEntityList(localContext);
					break;
				case "GETCRMVERSION":
					result = Tools.GetCrmVersion(localContext).ToString();
					break;
				case "TEST":
					result = "Successful";
					break;
				// The label must equal the upper-cased method attribute exactly, so callers have
				// to send this exact spelling.
				case "CREATELICENCEREQEUEST":
					result = DatevMethods.CreateLicenceRequest(CommonMethods.GetBaseLicenceRequest(localContext, InterfaceName, InterfaceCode, DatevMethods.GetInstalledVersion(localContext)));
					break;
				case "GETLICENCEINFO":
					result = CommonMethods.GetLicenceInfo(localContext, InterfaceCode);
					break;
				case "CHECKFORUPDATE":
					result = CommonMethods.CheckForUpdate(localContext, LicenseService, InterfaceCode, DatevMethods.GetInstalledVersion(localContext));
					break;
				case "GETVERSION":
					// When no installed solution version is found, the fallback is a default
					// InterfaceVersion, which prints as 0.0.0.
					result = (DatevMethods.GetInstalledVersion(localContext) ?? new InterfaceVersion()).ToString();
					break;
				case "REQUESTLICENSE":
					var contactEmailElement = rootNode.Element("contactEmail");
					var contactEmailString = string.Empty;

					if (contactEmailElement != null)
					{
						contactEmailString = contactEmailElement.Value;
					}

					// A missing contactEmail element is sent as an empty string, and the request
					// still goes out.
					result = CommonMethods.RequestLicence(localContext, LicenseService, InterfaceCode, contactEmailString, DatevMethods.CreateLicenceRequest(CommonMethods.GetBaseLicenceRequest(localContext, InterfaceName, InterfaceCode, DatevMethods.GetInstalledVersion(localContext))));
					break;
				case "IMPORTLICENCE":
					var licenceKeyElement = rootNode.Element("licencekey");

					if (licenceKeyElement != null)
					{
						result = CommonMethods.ImportLicence(localContext, licenceKeyElement.Value, InterfaceCode);
					}

					break;
				case "UPDATECLEANUP":
					DatevMethods.UpdateCleanup(localContext);
					break;
				case "GETUPDATESOLUTION":
					var versionElement = rootNode.Element("version");

					// Without a parseable version element, the result stays empty and no solution
					// is fetched.
					if (versionElement != null && Version.TryParse(versionElement.Value, out newVersion))
					{
						result = CommonMethods.GetUpdateSolution(localContext, InterfaceCode, newVersion);
					}
					break;
				case "GETCURRENTVERSION":
					result = CommonMethods.GetCurrentVersion(localContext, LicenseService, InterfaceCode);
					break;
				case "CREATEDEMORECORD":
					DatevMethods.CreateDemoRecord(localContext, Tools.GetUserLcid(localContext));
					break;
			}

			return result;
		}

		public void Dispose()
		{
			// Only an opened client is closed; a client in any other state is left as it is.
			if (_licenseService != null && _licenseService.State == CommunicationState.Opened)
			{
				_licenseService.Close();
			}
		}
	}
}
