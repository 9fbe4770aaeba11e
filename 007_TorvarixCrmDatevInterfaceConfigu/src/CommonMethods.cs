/*
 * Handles the configurator plugin's requests by calling the organization service, the license web
 * service and an update download address, and returns most results as XML text. Entity and
 * attribute metadata are read, filtered and written as entitylist XML. Version lists from the
 * license client are sorted and filtered by CRM version range, either to pick a current version or
 * to build an update list with a changelog. The license key is kept in a donau_configuration
 * record keyed by interface code and the name LicenceKey. ImportLicence writes that record and
 * TryGetLicenseInfo reads and checks it. GetLicenceInfo, GetBaseLicenceRequest and RequestLicence
 * build on those two.
 */
using static Torvarix.Crm.DatevInterface.Configurator.Plugin;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.Configurator
{
    public static class CommonMethods
    {
        /// <summary>
        /// Logical names that GetEntityList leaves out even when their metadata marks them
        /// customizable. Contains on this array compares strings exactly, so the match is
        /// case-sensitive.
        /// </summary>
        private static readonly string[] ForbiddenEntities = new[]
{
    "activitypointer",
    "annotation",
    "businessunit",
    "competitoraddress",
    "connectionrole",
    "contracttemplate",
    "customeropportunityrole",
    "duplicaterule",
    "duplicaterulecondition",
    "equipment",
    "fieldpermission",
    "fieldsecurityprofile",
    "importmap",
    "incidentresolution",
    "internaladdress",
    "kbarticletemplate",
    "leadaddress",
    "mailmergetemplate",
    "opportunityclose",
    "orderclose",
    "organization",
    "processsession",
    "publisher",
    "queue",
    "quoteclose",
    "reportcategory",
    "resource",
    "resourcegroup",
    "resourcegroupexpansion",
    "role",
    "roleprivileges",
    "savedquery",
    "savedqueryvisualization",
    "solution",
    "subject",
    "template",
    "transactioncurrency",
    "userqueryvisualization",
    "workflow"
};
        /// <summary>
        /// Downloads a solution package for the interface and returns the response body as Base64
        /// text. It returns an empty string when a WebException occurs or when there is no response
        /// stream.
        /// </summary>
        public static string GetUpdateSolution(LocalPluginContext context, Int32 interfaceCode, Version version)
        {
            string ret = string.Empty;

            try
            {
                // An environment variable can replace the default base address. A null version
                // adds nothing after "version=", because concatenating null gives an empty string.
                // The deployment type comes from Tools.GetDeploymentType.
                var request = (HttpWebRequest)HttpWebRequest.Create((Environment.GetEnvironmentVariable("TORVARIX_UPDATE_DOWNLOAD") ?? "https://update.vendor.example/DownloadSolution.aspx") + "?interfaceCode=" + interfaceCode.ToString() + "&version=" + version?.ToString() + "&deploymenttype=" + Tools.GetDeploymentType(context).ToString());
                // GetResponse also raises WebException for non-success HTTP statuses, so those
                // cases end in the empty result as well. Other exception types are not caught and
                // reach the caller.
                var response = (HttpWebResponse)request.GetResponse();

                using (var output = response.GetResponseStream())
                {
                    if (output != null)
                    {
                        using (var memoryStream = new System.IO.MemoryStream())
                        {
                            output.CopyTo(memoryStream);
                            // The whole body is buffered in memory first, because ToBase64String
                            // needs a complete byte array.
                            ret = Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (WebException)
            {
                // No exception must be thrown
            }

            return ret;
        }

        /// <summary>
        /// Returns, as a string, the version that the first entry meeting the CRM range test
        /// reports. Any exception inside the try block yields an empty string instead.
        /// </summary>
        public static string GetCurrentVersion(LocalPluginContext context, LicenseServiceClient licenseClient, int interfaceCode)
        {
            string versionString;

            try
            {
                var currentVersion = Tools.GetCrmVersion(context);
                // Unlike CheckForUpdate, this call passes a new random Guid rather than the
                // organization id, and a fixed number rather than the user's LCID.
                var versions = licenseClient.GetVersionList(Guid.NewGuid(), interfaceCode, 1030);

                // The comparer fixes the iteration order, so FirstOrDefault below picks the first
                // matching entry in that order. Building the SortedDictionary throws if two keys
                // compare as equal; the catch turns that into an empty string too.
                var sortedVersions = new SortedDictionary<InterfaceVersion, VersionInfo>(versions, new Tools.InvertedInterfaceVersionComparer());

                // Both ends of the range are inclusive. A version with MinCrmVersion equal to the
                // running CRM version qualifies.
                var targetVersion = sortedVersions.Values.FirstOrDefault(version => version.MinCrmVersion <= currentVersion && version.MaxCrmVersion >= currentVersion);

                versionString = targetVersion.Version.ToString();
            }
            catch (Exception)
            {
                versionString = string.Empty;
            }

            return versionString;
        }

        /// <summary>
        /// Builds an updateversions document with a changelog element followed by a versions
        /// element. It lists every version at or above currentVersion whose CRM range includes the
        /// running CRM version.
        /// </summary>
        public static string CheckForUpdate(LocalPluginContext context, LicenseServiceClient licenseClient, int interfaceCode, InterfaceVersion currentVersion)
        {
            var organizationQuery = new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='organization'><attribute name='organizationid' /></entity></fetch>");

            EntityCollection organizationResult = context.OrganizationServiceSystem.RetrieveMultiple(organizationQuery);

            // Only the first organization row is used.
            var organizationid = organizationResult.Entities.Select(item => (Guid)item["organizationid"]).FirstOrDefault();
            int userLcid = Tools.GetUserLcid(context);

            var versions = licenseClient.GetVersionList(organizationid, interfaceCode, userLcid);

            var sortedVersions = new SortedDictionary<InterfaceVersion, VersionInfo>(versions, new Tools.InvertedInterfaceVersionComparer());
            var crmVersion = Tools.GetCrmVersion(context);

            // A null current version is replaced with a default-constructed InterfaceVersion, so
            // the comparison in the filter has a value on its right-hand side.
            if (currentVersion == null)
            {
                currentVersion = new InterfaceVersion();
            }

            XElement result = new XElement("updateversions");
            var resultVersions = new XElement("versions");

            var changeLog = string.Empty;

            // The filter uses >=, so the installed version itself is listed. For example, with
            // currentVersion 2.0 and candidates 2.1, 2.0 and 1.9 that all fit the CRM range, the
            // list gets 2.1 and 2.0 in comparer order, and 1.9 is dropped.
            foreach (var version in sortedVersions.Values.Where(version => version.Version >= currentVersion && version.MinCrmVersion <= crmVersion && version.MaxCrmVersion >= crmVersion))
            {
                resultVersions.Add(new XElement("version", new XAttribute("name", version.Version.ToString()), new XAttribute("IsCoveredBySA", version.IsCoveredBySA.ToString())));

                // Each changelog block starts with the version and a blank line. It then adds a
                // Features and a Bugfixes section, each only when that text is not blank. Every
                // section is trimmed and followed by a blank line.
                changeLog += version.Version.ToString();
                changeLog += "\n\n";

                if (!string.IsNullOrWhiteSpace(version.Features))
                {
                    changeLog += "Features:\n";
                    changeLog += version.Features.Trim();
                    changeLog += "\n\n";
                }

                if (!string.IsNullOrWhiteSpace(version.Bugfixes))
                {
                    changeLog += "Bugfixes:\n";
                    changeLog += version.Bugfixes.Trim();
                    changeLog += "\n\n";
                }
            }

            result.Add(new XElement("changelog", changeLog));
            result.Add(resultVersions);

            return result.ToString();
        }

        /// <summary>
        /// Lists customizable entities, minus ForbiddenEntities, as single-line XML. Each entity
        /// element carries the metadata id, logical name and localized display name as attributes,
        /// with the localized description as its text.
        /// </summary>
        public static string GetEntityList(LocalPluginContext context)
        {
            XElement xmlEntities = new XElement("entitylist");

            // Requesting only entity-level filters keeps the response small. RetrieveAsIfPublished
            // = false reads the published metadata rather than unpublished changes.
            var retrieveEntitiesRequest = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Entity,
                RetrieveAsIfPublished = false
            };

            var response = (RetrieveAllEntitiesResponse)context.OrganizationServiceSystem.Execute(retrieveEntitiesRequest);

            foreach (var item in response.EntityMetadata)
            {
                if (!item.IsCustomizable.Value)
                {
                    continue;
                }

                var logicalname = item.LogicalName;

                if (ForbiddenEntities.Contains(logicalname))
                {
                    continue;
                }

                // A missing MetadataId is written as Guid.Empty, so every element still gets a
                // metaDataId attribute.
                var metadataId = item.MetadataId.HasValue ? item.MetadataId.Value : Guid.Empty;
                int userLcid = Tools.GetUserLcid(context);

                // Null labels become empty strings, so the displayName attribute and the text
                // content are always present.
                var displayName = item.DisplayName != null ? Tools.GetLocalizedLabel(item.DisplayName, userLcid) : string.Empty;
                var description = item.Description != null ? Tools.GetLocalizedLabel(item.Description, userLcid) : string.Empty;

                xmlEntities.Add(new XElement("entity", new XAttribute("metaDataId", metadataId), new XAttribute("logicalName", logicalname), new XAttribute("displayName", displayName), description));
            }

            return xmlEntities.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns the entity's string-typed attributes, nested as
        /// entitylist/entity/attributes/attribute, which is the same outer shape GetEntityList
        /// produces.
        /// </summary>
        public static string GetAttributeList(LocalPluginContext context, string entityLogicalName)
        {
            XElement xmlAttributes = new XElement("attributes");
            XElement ret = new XElement("entitylist", new XElement("entity", new XAttribute("logicalName", entityLogicalName), xmlAttributes));

            var retrieveEntitiesRequest = new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = entityLogicalName,
                RetrieveAsIfPublished = false
            };

            // The request throws through the organization service when entityLogicalName is
            // unknown. That exception is not caught here.
            var response = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(retrieveEntitiesRequest);

            int userLcid = Tools.GetUserLcid(context);

            foreach (var item in response.EntityMetadata.Attributes)
            {
                // Only AttributeTypeCode.String attributes are kept. Lookups, numbers, option
                // sets, memo fields and attributes without a type are skipped.
                if (!item.AttributeType.HasValue || item.AttributeType.Value != AttributeTypeCode.String)
                {
                    continue;
                }

                var displayName = item.DisplayName != null ? Tools.GetLocalizedLabel(item.DisplayName, userLcid) : string.Empty;
                var description = item.Description != null ? Tools.GetLocalizedLabel(item.Description, userLcid) : string.Empty;

                xmlAttributes.Add(new XElement("attribute", new XAttribute("logicalName", item.LogicalName), new XAttribute("displayName", displayName), description));
            }

            return ret.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads the stored license key and checks it with Licensing.CheckLicenceSignatureOnly. On
        /// success licenseInfo holds the parsed license XML and error is empty. On failure
        /// licenseInfo stays an empty license element and error holds an error fragment.
        /// </summary>
        public static bool TryGetLicenseInfo(LocalPluginContext context, int interfaceCode, out XElement licenseInfo, out string error)
        {
            licenseInfo = new XElement("license");
            error = string.Empty;

            // Selects the donau_configuration record whose option value equals the interface code
            // and whose name is LicenceKey. ImportLicence writes that same record.
            var storedLicenseQuery = new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='" + interfaceCode.ToString() + "' attribute='donau_application_opt' operator='eq' /><condition value='LicenceKey' attribute='donau_name' operator='eq' /></filter><attribute name='donau_value_str' /></entity></fetch>");

            EntityCollection storedLicenseResult = context.OrganizationServiceSystem.RetrieveMultiple(storedLicenseQuery);

            // Only the first matching record is read. A missing record and a missing value
            // attribute give the same LicenceKeyMissing error.
            if (storedLicenseResult.Entities.Count < 1 || !storedLicenseResult.Entities[0].Contains("donau_value_str"))
            {
                error = "<error>LicenceKeyMissing</error>";
                return false;
            }
            var key = (string)storedLicenseResult.Entities[0]["donau_value_str"];

            if (string.IsNullOrWhiteSpace(key))
            {
                error = "<error>LicenceKeyMissing</error>";
                return false;
            }

            var licensing = new Licensing("<RSAKeyValue>LICENSE_RSA_KEY_PLACEHOLDER</RSAKeyValue>");

            System.Xml.XmlDocument xmlvLicence;

            if (!string.IsNullOrEmpty(key) && licensing.CheckLicenceSignatureOnly(key, out xmlvLicence))
            {
                // The XmlDocument returned by the check is converted to an XElement through its
                // OuterXml text.
                licenseInfo = XElement.Parse(xmlvLicence.OuterXml);
                return true;
            }

            error = "<error>LicenceKeyInvalid</error>";
            return false;
        }

        public static string GetLicenceInfo(LocalPluginContext context, Int32 interfaceCode)
        {
            XElement licenseInfo;
            string error;

            // Callers receive either the license XML or an error fragment, both as strings.
            return TryGetLicenseInfo(context, interfaceCode, out licenseInfo, out error) ? licenseInfo.ToString() : error;
        }

        /// <summary>
        /// Saves the key, then checks it. An empty key is rejected before anything is written.
        /// </summary>
        public static string ImportLicence(LocalPluginContext context, string licenceKey, int interfaceCode)
        {
            var licensing = new Licensing("<RSAKeyValue>LICENSE_RSA_KEY_PLACEHOLDER</RSAKeyValue>");

            if (string.IsNullOrEmpty(licenceKey))
            {
                return "<error>LicenceKeyMissing</error>";
            }

            var licenceQuery = new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='" + interfaceCode.ToString() + "' attribute='donau_application_opt' operator='eq' /><condition value='LicenceKey' attribute='donau_name' operator='eq' /></filter><attribute name='donau_configurationid' /></entity></fetch>");

            EntityCollection licenceResult = context.OrganizationServiceSystem.RetrieveMultiple(licenceQuery);

            Entity targetRecord = new Entity("donau_configuration");
            targetRecord["donau_value_str"] = licenceKey;

            // If a LicenceKey record for this interface code already exists, only its value is
            // updated. Otherwise a new record is created with the option value and name that
            // TryGetLicenseInfo later queries.
            if (licenceResult.Entities.Count > 0)
            {
                targetRecord["donau_configurationid"] = licenceResult.Entities[0]["donau_configurationid"];
                context.OrganizationServiceSystem.Update(targetRecord);
            }
            else
            {
                targetRecord["donau_application_opt"] = new OptionSetValue(interfaceCode);
                targetRecord["donau_name"] = "LicenceKey";

                context.OrganizationServiceSystem.Create(targetRecord);
            }

            System.Xml.XmlDocument xmlvLicence;

            // The key stays stored even when this check fails. The check only decides whether
            // license XML or LicenceKeyInvalid is returned.
            if (licensing.CheckLicenceSignatureOnly(licenceKey, out xmlvLicence))
            {
                var xmlvOutput = xmlvLicence.OuterXml;
                return xmlvOutput;
            }
            return "<error>LicenceKeyInvalid</error>";
        }

        /// <summary>
        /// Gets a license from the license service using the request text and contact email, then
        /// stores and checks it through ImportLicence. Because of that, a rejected key is still
        /// saved.
        /// </summary>
        public static string RequestLicence(LocalPluginContext context, LicenseServiceClient licenseClient, int interfaceCode, string contactEmail, string licenseRequest)
        {
            var license = licenseClient.GetLicense(licenseRequest, contactEmail, interfaceCode);

            return ImportLicence(context, license, interfaceCode);
        }

        /// <summary>
        /// Builds the XML for a license request. If a valid license is already stored, that license
        /// document is reused with its orgname, version and organizationid elements refreshed.
        /// Otherwise a fresh element named interfaceName is created.
        /// </summary>
        public static XElement GetBaseLicenceRequest(LocalPluginContext context, string interfaceName, int interfaceCode, InterfaceVersion version)
        {
            var organizationQuery = new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='organization'><attribute name='name' /><attribute name='organizationid' /></entity></fetch>");

            EntityCollection organizationResult = context.OrganizationServiceSystem.RetrieveMultiple(organizationQuery);

            // At least one organization row is required here; indexing Entities[0] throws when
            // none comes back.
            var organizationname = (string)organizationResult.Entities[0]["name"];
            var organizationid = (Guid)organizationResult.Entities[0]["organizationid"];

            if (version == null)
            {
                version = new InterfaceVersion();
            }

            XElement result;
            string error;

            if (TryGetLicenseInfo(context, interfaceCode, out result, out error))
            {
                // Only elements that already exist are updated. Other elements of the stored
                // license, such as its expiration date, are kept unchanged.
                var orgnameNode = result.Element("orgname");
                if (orgnameNode != null)
                {
                    orgnameNode.Value = organizationname;
                }

                var versionNode = result.Element("version");
                if (versionNode != null)
                {
                    versionNode.Value = version.ToString();
                }

                var organizationidNode = result.Element("organizationid");
                if (organizationidNode != null)
                {
                    organizationidNode.Value = organizationid.ToString();
                }
            }
            else
            {
                // interfaceName must be a valid XML element name, or the XName conversion throws.
                // The expiration is 30 days after the server's local current date, so a call on
                // the 1st of a 31-day month gives a date on the 31st.
                result = new XElement(interfaceName, new XElement("orgname", organizationname),
                                                     new XElement("organizationid", organizationid.ToString()),
                                                     new XElement("version", version.ToString()),
                                                     new XElement("expirationdate", DateTime.Now.AddDays(30).ToString("yyyy-MM-dd")));
            }

            return result;
        }
    }
}
