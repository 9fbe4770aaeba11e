/*
 * Routes a configurator request element to one handler chosen by its method attribute, passing
 * this interface's fixed name and code to the licence helpers. Each handler returns a string. A
 * missing attribute or an unknown method yields an empty string.
 */
using System;
using System.Xml.Linq;

using static Torvarix.Crm.DatevInterface.Configurator.Plugin;

namespace Torvarix.Crm.CrmToOnline.Configurator
{
    public class Dispatcher : IDisposable
    {
        private const string InterfaceName = "CrmToOnline";
        /// <summary>
        /// Option set value that selects this interface's LicenceKey record in donau_configuration.
        /// </summary>
        private const int InterfaceCode = 946410018;

        public string ExecuteMethod(LocalPluginContext localContext, XElement rootNode)
        {
            var methodAttr = rootNode.Attribute(@"method");
            if (methodAttr == null)
            {
                return string.Empty;
            }

            var result = string.Empty;

            localContext.Trace(@"Method: " + methodAttr.Value.ToUpperInvariant());
            // Upper-casing with the invariant culture makes getVersion and GETVERSION reach the
            // same case.
            switch (methodAttr.Value.ToUpperInvariant())
            {
                case @"IMPORTLICENCE":
                    // Without a licencekey child the result stays empty instead of an error.
                    var licenceKeyElement = rootNode.Element("licencekey");
                    result = licenceKeyElement != null
                        ? CommonMethods.ImportLicence(localContext, licenceKeyElement.Value, InterfaceCode)
                        : result;
                    break;

                case @"GETLICENCEINFO":
                    result = CommonMethods.GetLicenceInfo(localContext, InterfaceCode);
                    break;

                case @"GETVERSION":
                    // When no version is returned, a default InterfaceVersion is reported.
                    result = (Methods.GetInstalledVersion(localContext) ?? new InterfaceVersion()).ToString();
                    break;

                case @"GETENTITYLIST":
                    result = CommonMethods.GetEntityList(localContext);
                    break;

                case @"GETCRMVERSION":
                    result = Tools.GetCrmVersion(localContext).ToString();
                    break;

                // Requests must use this label exactly as spelled to reach the branch.
                case @"CREATELICENCEREQEUEST":
                    result = Methods.CreateLicenceRequest(CommonMethods.GetBaseLicenceRequest(
                        localContext,
                        InterfaceName,
                        InterfaceCode,
                        Methods.GetInstalledVersion(localContext)));
                    break;

                case @"TEST":
                    result = @"Successful";
                    break;
            }

            return result;
        }

        public void Dispose()
        {
        }
    }
}
