/*
 * Static helpers that report the assembly's version and query a remote update and licence service
 * for versions and downloadable solutions. They also describe customizable CRM entities and their
 * string attributes as XML, and read, store and request licence keys kept in a donau_configuration
 * record. Every CRM call goes through context.OrganizationServiceSystem, and most methods hand
 * back strings: XML text, base64 data, or small <error> fragments in place of exceptions.
 * TryGetLicenseInfo is the shared lookup behind GetLicenceInfo and GetBaseLicenceRequest, while
 * RequestLicence routes a key fetched from the licence service through ImportLicence, which saves
 * it and then validates it.
 */
namespace Torvarix.Crm.BingMapsInterface.Configurator
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Stateless apart from the ForbiddenEntities table at the end, so its methods can be called in
    /// any order.
    /// </summary>
    public static class CommonMethods
    {
        public static InterfaceVersion GetVersion()
        {
            var versionRegex = new Regex("Version=(\\d+.\\d+.\\d+)", RegexOptions.IgnoreCase);
            return new InterfaceVersion(versionRegex.Match(Assembly.GetExecutingAssembly().FullName).Groups[1].Value);
        }

        /// <summary>
        /// Downloads a solution for the given interface code and version and returns its bytes as a
        /// base64 string, or an empty string when the request fails with a WebException or no
        /// response stream is available.
        /// </summary>
        public static string GetUpdateSolution(Plugin.LocalPluginContext context, int interfaceCode, Version version)
        {
            string solution = string.Empty;
            try
            {
                // The TORVARIX_UPDATE_DOWNLOAD environment variable, when set, replaces the
                // default endpoint. A null version adds nothing after "version=" because
                // concatenating a null string adds no text.
                string url = (Environment.GetEnvironmentVariable("TORVARIX_UPDATE_DOWNLOAD") ?? "https://update.vendor.example/DownloadSolution.aspx") + "?interfaceCode=" + interfaceCode.ToString()
                    + "&version=" + (version == null ? null : version.ToString())
                    + "&deploymenttype=" + Tools.GetDeploymentType(context).ToString();

                var request = (HttpWebRequest)WebRequest.Create(url);
                // Only WebException is caught below, so any other failure while requesting or
                // reading propagates to the caller.
                using (Stream responseStream = ((HttpWebResponse)request.GetResponse()).GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            // The body is buffered into memory in full before it is encoded, so
                            // the whole solution is held in memory twice, as bytes and as text.
                            responseStream.CopyTo(memoryStream);
                            solution = Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (WebException)
            {
            }

            return solution;
        }

        /// <summary>
        /// Returns the first version, in the order of Tools.InvertedInterfaceVersionComparer, whose
        /// CRM range contains crmVersion, or an empty string on any exception, including when no
        /// version qualifies and latestVersion is null.
        /// </summary>
        public static string GetCurrentVersion(LicenseServiceClient licenseClient, int interfaceCode, InterfaceVersion crmVersion)
        {
            try
            {
                // The service is called with a fresh random Guid and a fixed language code rather
                // than the organization's id and the user's language, unlike CheckForUpdate.
                var versions = new SortedDictionary<InterfaceVersion, VersionInfo>(
                    licenseClient.GetVersionList(Guid.NewGuid(), interfaceCode, 1030),
                    new Tools.InvertedInterfaceVersionComparer());
                VersionInfo latestVersion = versions.Values.FirstOrDefault(
                    version => version.MinCrmVersion <= crmVersion && version.MaxCrmVersion >= crmVersion);
                return latestVersion.Version.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds &lt;updateversions&gt;&lt;changelog/&gt;&lt;versions/&gt;&lt;/updateversions&gt;
        /// for every version at or above currentVersion whose CRM range contains crmVersion, in the
        /// order of Tools.InvertedInterfaceVersionComparer.
        /// </summary>
        public static string CheckForUpdate(Plugin.LocalPluginContext context, LicenseServiceClient licenseClient, int interfaceCode, InterfaceVersion currentVersion, InterfaceVersion crmVersion)
        {
            // Reads the organization id from the first organization row; FirstOrDefault keeps an
            // empty result from throwing here.
            Guid organizationId = context.OrganizationServiceSystem
                .RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='organization'><attribute name='organizationid' /></entity></fetch>"))
                .Entities
                .Select(item => (Guid)item["organizationid"])
                .FirstOrDefault();
            int lcid = Tools.GetUserLcid(context);
            var versions = new SortedDictionary<InterfaceVersion, VersionInfo>(
                licenseClient.GetVersionList(organizationId, interfaceCode, lcid),
                new Tools.InvertedInterfaceVersionComparer());

            // A null current version is replaced by a default InterfaceVersion so the comparison
            // in the filter below has a value to compare against.
            if (currentVersion == null)
            {
                currentVersion = new InterfaceVersion();
            }

            var updateVersions = new XElement("updateversions");
            var versionsElement = new XElement("versions");
            string changelog = string.Empty;

            foreach (VersionInfo versionInfo in versions.Values.Where(
                version => version.Version >= currentVersion && version.MinCrmVersion <= crmVersion && version.MaxCrmVersion >= crmVersion))
            {
                versionsElement.Add(new XElement(
                    "version",
                    new XAttribute("name", versionInfo.Version.ToString()),
                    new XAttribute("IsCoveredBySA", versionInfo.IsCoveredBySA.ToString())));

                // Each entry adds its version, a blank line, then optional Features and Bugfixes
                // sections. A version with only features adds "2.1.0\n\nFeatures:\n<text>\n\n".
                changelog += versionInfo.Version.ToString();
                changelog += "\n\n";
                // Blank or whitespace-only sections are left out entirely, headings included.
                if (!string.IsNullOrWhiteSpace(versionInfo.Features))
                {
                    changelog += "Features:\n";
                    changelog += versionInfo.Features.Trim();
                    changelog += "\n\n";
                }

                if (!string.IsNullOrWhiteSpace(versionInfo.Bugfixes))
                {
                    changelog += "Bugfixes:\n";
                    changelog += versionInfo.Bugfixes.Trim();
                    changelog += "\n\n";
                }
            }

            // The changelog is added before the versions element, so it is the first child of the
            // result.
            updateVersions.Add(new XElement("changelog", changelog));
            updateVersions.Add(versionsElement);
            return updateVersions.ToString();
        }

        /// <summary>
        /// Lists customizable entities that are not in ForbiddenEntities as unformatted
        /// &lt;entitylist&gt; XML, with each entity's localized description as the element text.
        /// </summary>
        public static string GetEntityList(Plugin.LocalPluginContext context)
        {
            var entityList = new XElement("entitylist");
            // Only entity-level metadata is requested, and RetrieveAsIfPublished = false returns
            // only published definitions.
            var request = new RetrieveAllEntitiesRequest
                {
                    EntityFilters = EntityFilters.Entity,
                    RetrieveAsIfPublished = false
                };
            var response = (RetrieveAllEntitiesResponse)context.OrganizationServiceSystem.Execute(request);

            foreach (EntityMetadata entityMetadata in response.EntityMetadata)
            {
                // IsCustomizable is a managed property, and its Value decides whether the entity
                // is listed at all.
                if (!entityMetadata.IsCustomizable.Value)
                {
                    continue;
                }

                string logicalName = entityMetadata.LogicalName;
                // The lookup is an exact, case-sensitive match against the lowercase logical names
                // in ForbiddenEntities.
                if (ForbiddenEntities.Contains(logicalName))
                {
                    continue;
                }

                // Missing metadata ids and type codes fall back to Guid.Empty and 0, so every
                // attribute is always written.
                Guid metadataId = entityMetadata.MetadataId.HasValue ? entityMetadata.MetadataId.Value : Guid.Empty;
                // The user's language is looked up again for every entity, once per loop pass.
                int lcid = Tools.GetUserLcid(context);
                int objectTypeCode = entityMetadata.ObjectTypeCode.HasValue ? entityMetadata.ObjectTypeCode.Value : 0;
                // Labels that are null become empty strings instead of failing inside
                // Tools.GetLocalizedLabel.
                string displayName = entityMetadata.DisplayName != null ? Tools.GetLocalizedLabel(entityMetadata.DisplayName, lcid) : string.Empty;
                string description = entityMetadata.Description != null ? Tools.GetLocalizedLabel(entityMetadata.Description, lcid) : string.Empty;

                entityList.Add(new XElement(
                    "entity",
                    new XAttribute("metaDataId", metadataId),
                    new XAttribute("objectTypeCode", objectTypeCode),
                    new XAttribute("logicalName", logicalName),
                    new XAttribute("displayName", displayName),
                    description));
            }

            return entityList.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns the string-typed attributes of one entity, wrapped in the same
        /// &lt;entitylist&gt;&lt;entity&gt; shape that GetEntityList uses, so consumers can read
        /// both results the same way.
        /// </summary>
        public static string GetAttributeList(Plugin.LocalPluginContext context, string entityLogicalName)
        {
            var attributes = new XElement("attributes");
            var entityList = new XElement(
                "entitylist",
                new XElement(
                    "entity",
                    new XAttribute("logicalName", entityLogicalName),
                    attributes));

            // Only attribute metadata for the named entity is requested; an unknown logical name
            // makes Execute throw to the caller.
            var request = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Attributes,
                    LogicalName = entityLogicalName,
                    RetrieveAsIfPublished = false
                };
            var response = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(request);
            int lcid = Tools.GetUserLcid(context);

            foreach (AttributeMetadata attributeMetadata in response.EntityMetadata.Attributes)
            {
                // Attributes with no type, or any type other than String, are skipped.
                if (attributeMetadata.AttributeType.HasValue && attributeMetadata.AttributeType.Value == AttributeTypeCode.String)
                {
                    string displayName = attributeMetadata.DisplayName != null ? Tools.GetLocalizedLabel(attributeMetadata.DisplayName, lcid) : string.Empty;
                    string description = attributeMetadata.Description != null ? Tools.GetLocalizedLabel(attributeMetadata.Description, lcid) : string.Empty;

                    attributes.Add(new XElement(
                        "attribute",
                        new XAttribute("logicalName", attributeMetadata.LogicalName),
                        new XAttribute("displayName", displayName),
                        description));
                }
            }

            return entityList.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads the stored licence key for the interface code and checks it with Licensing. On
        /// failure licenseInfo stays an empty &lt;license/&gt; element and error holds an
        /// &lt;error&gt; fragment.
        /// </summary>
        public static bool TryGetLicenseInfo(Plugin.LocalPluginContext context, int interfaceCode, out XElement licenseInfo, out string error)
        {
            licenseInfo = new XElement("license");
            error = string.Empty;

            // Matches the configuration row whose application option equals interfaceCode and
            // whose name is "LicenceKey"; only the first match is used.
            EntityCollection configurations = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(
                "<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='" + interfaceCode.ToString()
                + "' attribute='donau_application_opt' operator='eq' /><condition value='LicenceKey' attribute='donau_name' operator='eq' /></filter><attribute name='donau_value_str' /></entity></fetch>"));

            // A missing row and a row without a stored value both report LicenceKeyMissing.
            if (configurations.Entities.Count < 1 || !configurations.Entities[0].Contains("donau_value_str"))
            {
                error = "<error>LicenceKeyMissing</error>";
                return false;
            }

            string licenceKey = (string)configurations.Entities[0]["donau_value_str"];
            // A key that is only whitespace counts as missing, not as invalid.
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                error = "<error>LicenceKeyMissing</error>";
                return false;
            }

            var licensing = new Licensing("<RSAKeyValue>LICENCE_RSA_KEY_PLACEHOLDER</RSAKeyValue>");
            XmlDocument licenceDocument;
            // On success the validated licence XmlDocument is converted to an XElement for the
            // caller.
            if (!string.IsNullOrEmpty(licenceKey) && licensing.CheckLicenceSignatureOnly(licenceKey, out licenceDocument))
            {
                licenseInfo = XElement.Parse(licenceDocument.OuterXml);
                return true;
            }

            error = "<error>LicenceKeyInvalid</error>";
            return false;
        }

        /// <summary>
        /// Returns the licence XML, or the error fragment, so callers tell the two apart by the
        /// root element name.
        /// </summary>
        public static string GetLicenceInfo(Plugin.LocalPluginContext context, int interfaceCode)
        {
            XElement licenseInfo;
            string error;
            if (!TryGetLicenseInfo(context, interfaceCode, out licenseInfo, out error))
            {
                return error;
            }

            return licenseInfo.ToString();
        }

        /// <summary>
        /// Saves licenceKey into the interface's LicenceKey configuration row, then validates it.
        /// The key is written before the check, so an invalid key still replaces the stored one,
        /// and the caller receives LicenceKeyInvalid.
        /// </summary>
        public static string ImportLicence(Plugin.LocalPluginContext context, string licenceKey, int interfaceCode)
        {
            var licensing = new Licensing("<RSAKeyValue>LICENCE_RSA_KEY_PLACEHOLDER</RSAKeyValue>");
            // A null or empty key returns at once, before anything is read or written.
            if (string.IsNullOrEmpty(licenceKey))
            {
                return "<error>LicenceKeyMissing</error>";
            }

            EntityCollection configurations = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(
                "<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='" + interfaceCode.ToString()
                + "' attribute='donau_application_opt' operator='eq' /><condition value='LicenceKey' attribute='donau_name' operator='eq' /></filter><attribute name='donau_configurationid' /></entity></fetch>"));

            var configuration = new Entity("donau_configuration");
            configuration["donau_value_str"] = licenceKey;
            // Upsert: an existing row is updated by its id. Otherwise a new row is created with
            // the application option, the name and a data type option, so TryGetLicenseInfo can
            // find it later.
            if (configurations.Entities.Count > 0)
            {
                configuration["donau_configurationid"] = configurations.Entities[0]["donau_configurationid"];
                context.OrganizationServiceSystem.Update(configuration);
            }
            else
            {
                configuration["donau_application_opt"] = new OptionSetValue(interfaceCode);
                configuration["donau_name"] = "LicenceKey";
                configuration["donau_datatype_opt"] = new OptionSetValue(946410000);
                context.OrganizationServiceSystem.Create(configuration);
            }

            XmlDocument licenceDocument;
            if (licensing.CheckLicenceSignatureOnly(licenceKey, out licenceDocument))
            {
                // On success the validated licence XML is returned rather than the raw key.
                return licenceDocument.OuterXml;
            }

            return "<error>LicenceKeyInvalid</error>";
        }

        /// <summary>
        /// Fetches a licence from the licence service for the request and contact email, then
        /// stores and validates it through ImportLicence. A null or empty answer therefore yields
        /// LicenceKeyMissing.
        /// </summary>
        public static string RequestLicence(Plugin.LocalPluginContext context, LicenseServiceClient licenseClient, int interfaceCode, string contactEmail, string licenseRequest)
        {
            return ImportLicence(context, licenseClient.GetLicense(licenseRequest, contactEmail, interfaceCode), interfaceCode);
        }

        /// <summary>
        /// Builds the XML sent to request a licence. An existing valid licence is reused with its
        /// organization and version details refreshed; otherwise a new request element named after
        /// interfaceName is created.
        /// </summary>
        public static XElement GetBaseLicenceRequest(Plugin.LocalPluginContext context, string interfaceName, int interfaceCode, InterfaceVersion version)
        {
            // Name and id come from the first organization row; Entities[0] throws when the query
            // returns no rows.
            EntityCollection organizations = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(
                "<fetch mapping='logical' version='1.0' ><entity name='organization'><attribute name='name' /><attribute name='organizationid' /></entity></fetch>"));
            string organizationName = (string)organizations.Entities[0]["name"];
            Guid organizationId = (Guid)organizations.Entities[0]["organizationid"];

            if (version == null)
            {
                version = new InterfaceVersion();
            }

            XElement licenceRequest;
            string error;
            // When a licence exists, its XML becomes the request, and only the orgname, version
            // and organizationid elements it already contains are overwritten.
            if (TryGetLicenseInfo(context, interfaceCode, out licenceRequest, out error))
            {
                XElement orgNameElement = licenceRequest.Element("orgname");
                if (orgNameElement != null)
                {
                    orgNameElement.Value = organizationName;
                }

                XElement versionElement = licenceRequest.Element("version");
                if (versionElement != null)
                {
                    versionElement.Value = version.ToString();
                }

                XElement organizationIdElement = licenceRequest.Element("organizationid");
                if (organizationIdElement != null)
                {
                    organizationIdElement.Value = organizationId.ToString();
                }

                XElement userElement = licenceRequest.Element("user");
                if (userElement != null)
                {
                    userElement.Value = userElement.Value;
                }
            }
            else
            {
                // Without a valid licence, the new request asks for 5 users and an expiration date
                // 30 days after the local current date, formatted as yyyy-MM-dd.
                licenceRequest = new XElement(
                    interfaceName,
                    new XElement("orgname", organizationName),
                    new XElement("organizationid", organizationId.ToString()),
                    new XElement("version", version.ToString()),
                    new XElement("user", 5),
                    new XElement("expirationdate", DateTime.Now.AddDays(30d).ToString("yyyy-MM-dd")));
            }

            return licenceRequest;
        }

        /// <summary>
        /// Logical names that GetEntityList leaves out even when the entity is customizable;
        /// entries must be lowercase to match.
        /// </summary>
        private static readonly string[] ForbiddenEntities =
            {
                "activitypointer", // activity
                "annotation", // note
                "businessunit", // businessunit
                "competitoraddress", // competitoraddress
                "connectionrole", // connectionrole
                "contracttemplate", // contracttemplate
                "customeropportunityrole", // customeropportunityrole
                "duplicaterule", // duplicaterule
                "duplicaterulecondition", // duplicaterulecondition
                "equipment", // equipment
                "fieldpermission", // fieldpermission
                "fieldsecurityprofile", // fieldsecurityprofile
                "importmap", // importmap
                "incidentresolution", // incidentresolution
                "internaladdress",
                "kbarticletemplate", // kbarticletemplate
                "leadaddress", // leadaddress
                "mailmergetemplate", // mailmergetemplate
                "opportunityclose", // opportunityclose
                "orderclose", // orderclose
                "organization", // organization
                "processsession", // processsession
                "publisher", // publisher
                "queue", // queue
                "quoteclose", // quoteclose
                "reportcategory", // reportcategory
                "resource", // resource
                "resourcegroup", // resourcegroup
                "resourcegroupexpansion", // resourcegroupexpansion
                "role", // role
                "roleprivileges", // roleprivileges
                "savedquery", // savedquery
                "savedqueryvisualization", // savedqueryvisualization
                "solution", // solution
                "subject", // subject
                "template", // template
                "transactioncurrency", // transactioncurrency
                "userqueryvisualization", // userqueryvisualization
                "workflow", // workflow
                "phonecall", // phonecall
            };
    }
}
