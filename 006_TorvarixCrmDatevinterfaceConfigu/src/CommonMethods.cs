/*
 * Reads, stores and verifies a licence key kept in a donau_configuration record matched by
 * interface code and the name LicenceKey, and builds a licence request element for the
 * organization. TryGetLicenseInfo is the shared path: it fetches the stored key, checks its
 * signature through Licensing and returns the licence XML. GetLicenceInfo and
 * GetBaseLicenceRequest both build on it. ImportLicence writes the key, by update or create,
 * before verifying it. CustomApi is a plugin entry point that passes the service provider to
 * Dispatcher.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    public static class CommonMethods
    {
        public static bool TryGetLicenseInfo(PluginContext context, int interfaceCode, out XElement licenseInfo, out string error)
        {
            // licenseInfo starts as an empty license element, so the out value is never null even
            // on failure. error stays empty on success.
            licenseInfo = new XElement("license");
            error = string.Empty;
            // Only the first matching record is used. If several records share the code and name,
            // the fetch sets no order, so which one comes first is not fixed.
            var licenseData = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression($@"<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='{interfaceCode.ToString()}' attribute='donau_application_opt' operator='eq' /><condition value='LicenceKey' attribute='donau_name' operator='eq' /></filter><attribute name='donau_value_str' /></entity></fetch>"));

            // A record that lacks the donau_value_str column reports the same error as no record
            // at all.
            if (licenseData.Entities.Count < 1 || !licenseData.Entities[0].Contains("donau_value_str"))
            {
                error = "<error>LicenceKeyMissing</error>";
                return false;
            }

            var licenceKey = (string)(licenseData.Entities[0]["donau_value_str"]);
            // A key made only of whitespace also counts as missing.
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                error = "<error>LicenceKeyMissing</error>";
                return false;
            }

            var licensingObject = new Licensing("<RSAKeyValue>LICENSING_RSA_KEY_PLACEHOLDER</RSAKeyValue>");
            XmlDocument licenceDocument;
            if (!string.IsNullOrEmpty(licenceKey) && licensingObject.CheckLicenceSignatureOnly(licenceKey, out licenceDocument))
            {
                // The verified XmlDocument is turned into an XElement so that callers such as
                // GetBaseLicenceRequest can edit its child elements.
                licenseInfo = XElement.Parse(licenceDocument.OuterXml);
                return true;
            }

            error = "<error>LicenceKeyInvalid</error>";
            return false;
        }

        public static string GetLicenceInfo(PluginContext context, int interfaceCode)
        {
            // Returns either the licence XML text or an error fragment such as
            // <error>LicenceKeyMissing</error>. Callers tell the two apart by the root element.
            return TryGetLicenseInfo(context, interfaceCode, out var licenseInfo, out var error) ? licenseInfo.ToString() : error;
        }

        public static string ImportLicence(PluginContext context, string licenceKey, int interfaceCode)
        {
            var licensingObject = new Licensing("<RSAKeyValue>LICENSING_RSA_KEY_PLACEHOLDER</RSAKeyValue>");
            if (string.IsNullOrEmpty(licenceKey))
            {
                return "<error>LicenceKeyMissing</error>";
            }
            // Only the id is fetched, because it is needed just to choose between update and
            // create.
            var licenceData = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression($@"<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='{interfaceCode.ToString()}' attribute='donau_application_opt' operator='eq' /><condition value='LicenceKey' attribute='donau_name' operator='eq' /></filter><attribute name='donau_configurationid' /></entity></fetch>"));
            var licence = new Entity("donau_configuration")
            {
                ["donau_value_str"] = licenceKey
            };
            // For an existing record only donau_value_str changes. A new record also gets the
            // application code and the name, so that later lookups in TryGetLicenseInfo find it.
            if (licenceData.Entities.Count > 0)
            {
                licence["donau_configurationid"] = licenceData.Entities[0]["donau_configurationid"];
                context.OrganizationServiceSystem.Update(licence);
            }
            else
            {
                licence["donau_application_opt"] = new OptionSetValue(interfaceCode);
                licence["donau_name"] = "LicenceKey";
                context.OrganizationServiceSystem.Create(licence);
            }
            XmlDocument licenceDocument;
            // The signature check runs after the write, so a key that fails it is still stored,
            // and later reads report LicenceKeyInvalid.
            if (!licensingObject.CheckLicenceSignatureOnly(licenceKey, out licenceDocument))
            {
                return "<error>LicenceKeyInvalid</error>";
            }
            return licenceDocument.OuterXml;
        }

        public static XElement GetBaseLicenceRequest(PluginContext context, string interfaceName, int interfaceCode, InterfaceVersion version)
        {
            var orgData = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='organization'><attribute name='name' /><attribute name='organizationid' /></entity></fetch>"));
            // Entities[0] assumes that the organization fetch returns at least one row.
            var orgName = (string)(orgData.Entities[0]["name"]);
            var orgId = (Guid)(orgData.Entities[0]["organizationid"]);

            if (version == null)
            {
                // A null version becomes a default InterfaceVersion, whose ToString text fills the
                // version element.
                version = new InterfaceVersion();
            }

            // With a valid licence, only the orgname, version and organizationid children that
            // already exist are overwritten with current values. Missing children are not added.
            if (TryGetLicenseInfo(context, interfaceCode, out var elemLicenseInfo, out _))
            {
                var orgNameElement = elemLicenseInfo.Element("orgname");
                if (orgNameElement != null)
                {
                    orgNameElement.Value = orgName;
                }
                
                var versionElement = elemLicenseInfo.Element("version");
                if (versionElement != null)
                {
                    versionElement.Value = version.ToString();
                }
            
                var orgIdElement = elemLicenseInfo.Element("organizationid");
                if (orgIdElement != null)
                {
                    orgIdElement.Value = orgId.ToString();
                }
            }
            else
            {
                // Without a valid licence, a new element named after interfaceName is built. Its
                // expiration date is 30 days from the local current time, formatted as yyyy-MM-dd.
                elemLicenseInfo = new XElement((XName)interfaceName, new[] { new XElement((XName)"orgname", orgName), new XElement((XName)"organizationid", orgId.ToString()), new XElement((XName)"version", version.ToString()), new XElement((XName)"expirationdate", DateTime.Now.AddDays(30.0).ToString("yyyy-MM-dd")) });
            }

            return elemLicenseInfo;
        }
    }
    public class CustomApi : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // A new Dispatcher is created on every invocation, so no state is carried between
            // calls here.
            new Dispatcher(serviceProvider).Work();
        }
        
    }
}
