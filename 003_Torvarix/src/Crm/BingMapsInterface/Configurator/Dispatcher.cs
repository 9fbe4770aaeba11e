/*
 * Routes a configuration request to a helper method and returns that helper's string result. The
 * request is an XML element whose "method" attribute names the operation. ExecuteMethod
 * upper-cases the method name, picks a case, and reads any optional child elements it needs, such
 * as crmVersion, version, licencekey or contactEmail. It passes them on together with the fixed
 * interface name and code. Cases that contact the license service go through the LicenseService
 * property, which lazily creates and opens a WCF client and keeps it in a field across calls.
 * Dispose closes that client only if it is open.
 */
using System;
using System.ServiceModel;
using System.Xml.Linq;

namespace Torvarix.Crm.BingMapsInterface.Configurator
{
    /// <summary>
    ///     Dispatcher
    /// </summary>
    public class Dispatcher : IDisposable
    {
        /// <summary>
        /// Name der Schnittstelle
        /// </summary>
        private const string InterfaceName = "BingMapsInterface";

        /// <summary>
        /// Schnittstellennummer
        /// </summary>
        private const int InterfaceCode = 946410004;

        /// <summary>
        /// LicenseService-Objekt
        /// </summary>
        private LicenseServiceClient _licenseService;

        /// <summary>
        /// LicenseService-Objekt
        /// </summary>
        private LicenseServiceClient LicenseService
        {
            get
            {
                // An aborted client cannot be opened again, so a client that is not open is replaced.
                if (_licenseService != null && _licenseService.State != CommunicationState.Opened && _licenseService.State != CommunicationState.Opening)
                {
                    // Abort is used rather than Close because Close on a faulted channel throws,
                    // while Abort tears the channel down in any state.
                    _licenseService.Abort();
                    _licenseService = null;
                }
                if (_licenseService == null)
                {
                    var binding = new WS2007HttpBinding(SecurityMode.None);
                    // The address comes from an environment variable when it is set; otherwise the
                    // built-in default address is used.
                    var endpointAddress = new EndpointAddress(Environment.GetEnvironmentVariable("TORVARIX_LICENSE_SERVICE") ?? "http://update.licensing.example/LicenseService.svc");
                    _licenseService = new LicenseServiceClient(binding, endpointAddress);
                    // Opening the client here means later reads of the property see the Opened
                    // state and reuse this instance.
                    _licenseService.Open();
                }
                return _licenseService;
            }
        }

        /// <summary>
        ///     Executes specified method.
        /// </summary>
        /// <param name="localContext">The plug-in context.</param>
        /// <param name="rootNode">The XML root node.</param>
        /// <returns>The result of the method.</returns>
        public string ExecuteMethod(Plugin.LocalPluginContext localContext, XElement rootNode)
        {
            var methodAttribute = rootNode.Attribute("method");
            // A missing method attribute yields an empty string, and the calling plug-in writes no
            // result for an empty or whitespace return.
            if (methodAttribute == null) return string.Empty;
            var strReturn = string.Empty;

            localContext.Trace("Method: " + methodAttribute.Value.ToUpperInvariant());
            var crmVersionElement = rootNode.Element("crmVersion");
            // This default is the fallback version for the cases that read crmVersion. TryParse
            // overwrites the variable through its out parameter, so those cases reset it when
            // parsing fails.
            var localInterfaceVersion = new InterfaceVersion("5.0.0.0");

            switch (methodAttribute.Value.ToUpperInvariant())
            {
                case "TEST":
                    strReturn = "Successful";
                    break;

                case "GETBINGNAVBARS":
                    strReturn = BingMapsMethods.GetNavbarEntities(localContext);
                    break;

                case "GETENTITYLIST":
                    strReturn = CommonMethods.GetEntityList(localContext);
                    break;

                case "GETLICENCEINFO":
                    strReturn = CommonMethods.GetLicenceInfo(localContext, InterfaceCode);
                    break;

                case "IMPORTLICENCE":
                    // Without a licencekey element nothing is imported and the result stays empty.
                    var licenceKey = rootNode.Element("licencekey");
                    if (licenceKey != null)
                    {
                        strReturn = CommonMethods.ImportLicence(localContext, licenceKey.Value, InterfaceCode);
                    }
                    break;

                case "GETUPDATESOLUTION":
                    var versionElement = rootNode.Element("version");
                    Version currentVersion;
                    // An absent or unparsable version, for example "abc", skips the call and
                    // returns an empty string.
                    if (versionElement != null && Version.TryParse(versionElement.Value, out currentVersion))
                    {
                        strReturn = CommonMethods.GetUpdateSolution(localContext, InterfaceCode, currentVersion);
                    }
                    break;

                case "GETCURRENTVERSION":
                    if (crmVersionElement == null || !InterfaceVersion.TryParse(crmVersionElement.Value, out localInterfaceVersion))
                    {
                        localInterfaceVersion = new InterfaceVersion("5.0.0.0");
                    }
                    // Reading LicenseService here may create and open the client on first use.
                    strReturn = CommonMethods.GetCurrentVersion(LicenseService, InterfaceCode, localInterfaceVersion);
                    break;

                case "GETVERSION":
                    {
                        // A null installed version is replaced by a default InterfaceVersion, so
                        // its string form is returned instead of a null dereference.
                        strReturn = (BingMapsMethods.GetInstalledVersion(localContext) ?? new InterfaceVersion()).ToString();
                    }
                    break;

                case "GETCRMVERSION":
                    strReturn = Tools.GetCrmVersion(localContext).ToString();
                    break;

                case "CHECKFORUPDATE":
                    if (crmVersionElement == null || !InterfaceVersion.TryParse(crmVersionElement.Value, out localInterfaceVersion))
                    {
                        localInterfaceVersion = new InterfaceVersion("5.0.0.0");
                    }
                    // The installed version is passed as returned and may be null.
                    strReturn = CommonMethods.CheckForUpdate(localContext, LicenseService, InterfaceCode, BingMapsMethods.GetInstalledVersion(localContext), localInterfaceVersion);
                    break;

                case "CREATELICENCEREQEUEST":
                    {
                        // The same base request is built in both licence-request cases;
                        // REQUESTLICENSE additionally sends the result to the license service.
                        var baseRequest = CommonMethods.GetBaseLicenceRequest(localContext, InterfaceName, InterfaceCode, BingMapsMethods.GetInstalledVersion(localContext));
                        strReturn = BingMapsMethods.CreateLicenceRequest(baseRequest);
                    }
                    break;

                case "REQUESTLICENSE":
                {
                    var baseRequest = CommonMethods.GetBaseLicenceRequest(localContext, InterfaceName, InterfaceCode, BingMapsMethods.GetInstalledVersion(localContext));
                    var request = BingMapsMethods.CreateLicenceRequest(baseRequest);
                    var mailElement = rootNode.Element("contactEmail");
                    // A missing contactEmail element sends an empty mail string rather than
                    // skipping the request.
                    var mail = string.Empty;
                    if (mailElement != null)
                    {
                        mail = mailElement.Value;
                    }
                    strReturn = CommonMethods.RequestLicence(localContext, LicenseService, InterfaceCode, mail, request);
                }
                    break;

                default:
                    // An unrecognised method name returns the empty string, the same result as a
                    // missing method attribute.
                    return strReturn;
            }

            return strReturn;
        }

        /// <summary>
        /// Führt Cleanup-Operationen aus
        /// </summary>
        public void Dispose()
        {
            // Only an open client is closed; a client in any other state is left to be discarded.
            if (_licenseService != null && _licenseService.State == CommunicationState.Opened)
            {
                _licenseService.Close();
            }
        }
    }
}
