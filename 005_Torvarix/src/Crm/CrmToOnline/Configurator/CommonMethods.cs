/*
 * Builds XML strings that describe the organization's customizable metadata, and manages a licence
 * key stored in donau_configuration records. The entity and attribute lists query metadata through
 * the system organization service, localize labels to the user's language and return compact XML.
 * Licence reading fetches the record that matches an interface code and the name LicenceKey,
 * checks its signature with Licensing, and yields either the licence XML or an <error> element.
 * GetLicenceInfo and GetBaseLicenceRequest build on that read. ImportLicence saves the key first,
 * by update or create, and only then checks its signature.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using static Torvarix.Crm.DatevInterface.Configurator.Plugin;

namespace Torvarix.Crm.CrmToOnline.Configurator
{
    public static class CommonMethods
    {
        /// <summary>
        /// Key XML given to every Licensing instance built here, so TryGetLicenseInfo and
        /// ImportLicence verify keys against the same key.
        /// </summary>
        private const string LicensingKeyXml = @"<RSAKeyValue>RSA_KEY_XML_PLACEHOLDER</RSAKeyValue>";

        /// <summary>
        /// Returns &lt;entitylist&gt; holding one &lt;entity&gt; per customizable entity not in
        /// ForbiddenEntities, with metadataId, logicalName and displayName attributes and the
        /// description as text content.
        /// </summary>
        public static string GetEntityList(LocalPluginContext context)
        {
            XElement list = new XElement("entitylist");

            // EntityFilters.Entity loads entity-level metadata without attributes, and
            // RetrieveAsIfPublished false returns only published definitions.
            var query = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Entity,
                RetrieveAsIfPublished = false,
            };
            var response = (RetrieveAllEntitiesResponse)context.OrganizationServiceSystem.Execute(query);

            foreach (EntityMetadata record in response.EntityMetadata)
            {
                // Entities whose customizable flag is false are left out of the list.
                if (!record.IsCustomizable.Value)
                {
                    continue;
                }

                var entityLogicalName = record.LogicalName;
                // The lookup is an ordinal Contains on the array, so it matches exact logical
                // names only.
                if (ForbiddenEntities.Contains(entityLogicalName))
                {
                    continue;
                }

                Guid entityMetadataId = record.MetadataId.HasValue
                    ? record.MetadataId.Value
                    : Guid.Empty;

                // The user's language selects which label translation GetLocalizedLabel returns; a
                // missing label becomes an empty string.
                var defaultLanguage = Tools.GetUserLcid(context);
                var name = record.DisplayName != null
                    ? Tools.GetLocalizedLabel(record.DisplayName, defaultLanguage)
                    : string.Empty;

                var description = record.Description != null
                    ? Tools.GetLocalizedLabel(record.Description, defaultLanguage)
                    : string.Empty;

                // Passing the description as content makes it the element's text, which XElement
                // escapes when serialized.
                list.Add(new XElement("entity",
                    new XAttribute("metaDataId", entityMetadataId),
                    new XAttribute("logicalName", entityLogicalName),
                    new XAttribute("displayName", name),
                    description));
            }

            // DisableFormatting yields single-line XML without indentation.
            return list.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns entitylist/entity/attributes for one entity, listing only its String-typed
        /// attributes. The attributes element is already nested in result, so items added in the
        /// loop appear in the returned XML.
        /// </summary>
        public static string GetAttributeList(LocalPluginContext context, string entityLogicalName)
        {
            var attributes = new XElement("attributes");
            var result = new XElement("entitylist",
                new XElement("entity",
                    new XAttribute("logicalName", entityLogicalName),
                    attributes));

            // EntityFilters.Attributes loads the attribute metadata of the named entity.
            var query = new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = entityLogicalName,
                RetrieveAsIfPublished = false
            };

            var response = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(query);

            var defaultLanguage = Tools.GetUserLcid(context);
            foreach (var attributeMetadata in response.EntityMetadata.Attributes)
            {
                // Attributes without a type code are skipped before the type comparison.
                if (!attributeMetadata.AttributeType.HasValue)
                {
                    continue;
                }

                // Only AttributeTypeCode.String attributes are listed; Memo and all other types
                // are dropped.
                if (attributeMetadata.AttributeType.Value == AttributeTypeCode.String)
                {
                    var name = attributeMetadata.DisplayName != null
                        ? Tools.GetLocalizedLabel(attributeMetadata.DisplayName, defaultLanguage)
                        : string.Empty;

                    var description = attributeMetadata.Description != null
                        ? Tools.GetLocalizedLabel(attributeMetadata.Description, defaultLanguage)
                        : string.Empty;

                    attributes.Add(new XElement("attribute",
                        new XAttribute("logicalName", attributeMetadata.LogicalName),
                        new XAttribute("displayName", name),
                        description));
                }
            }

            return result.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns true with the parsed licence XML, or false with an &lt;error&gt; string.
        /// licenseInfo is never null: on failure it stays an empty &lt;license&gt; element.
        /// </summary>
        public static bool TryGetLicenseInfo(LocalPluginContext context, int interfaceCode, out XElement licenseInfo, out string error)
        {
            licenseInfo = new XElement("license");
            error = string.Empty;

            // The interface code is concatenated as an integer, so for example 946410018 becomes
            // condition value='946410018'. Only donau_value_str is requested.
            var licencequery = new FetchExpression(
                    string.Concat(
                        @"<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='",
                        interfaceCode,
                        @"' attribute='donau_application_opt' operator='eq' /><condition value='LicenceKey' attribute='donau_name' operator='eq' /></filter><attribute name='donau_value_str' /></entity></fetch>"));
            var licences = context.OrganizationServiceSystem.RetrieveMultiple(licencequery);

            // No matching record and a record without a value both report LicenceKeyMissing. If
            // several records match, only the first is read.
            if (licences.Entities.Count < 1 || !licences.Entities[0].Contains("donau_value_str"))
            {
                error = @"<error>LicenceKeyMissing</error>";
                return false;
            }

            var licenceKey = (string)licences.Entities[0]["donau_value_str"];
            // A key made only of whitespace counts as missing, not as invalid.
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                error = @"<error>LicenceKeyMissing</error>";
                return false;
            }

            var licencing = new Licensing(LicensingKeyXml);

            XmlDocument licenceInfo;
            // The signature check yields an XmlDocument, which is parsed again into an XElement
            // through its OuterXml.
            if (!string.IsNullOrEmpty(licenceKey) && licencing.CheckLicenceSignatureOnly(licenceKey, out licenceInfo))
            {
                licenseInfo = XElement.Parse(licenceInfo.OuterXml);
                return true;
            }

            // Any key that fails the signature check reports LicenceKeyInvalid.
            error = @"<error>LicenceKeyInvalid</error>";
            return false;
        }

        /// <summary>
        /// Returns the error string or the licence XML. ToString with default options indents the
        /// output, unlike the list methods.
        /// </summary>
        public static string GetLicenceInfo(LocalPluginContext context, int interfaceCode)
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
        /// A null or empty key returns LicenceKeyMissing without reading or writing any record.
        /// </summary>
        public static string ImportLicence(LocalPluginContext context, string licenceKey, int interfaceCode)
        {
            var licencing = new Licensing(LicensingKeyXml);

            if (!string.IsNullOrEmpty(licenceKey))
            {
                // Same filter as in TryGetLicenseInfo, but it requests the primary key so the
                // record can be updated.
                var licencequery = new FetchExpression(
                        @"<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='"
                        + interfaceCode
                        + @"' attribute='donau_application_opt' operator='eq' /><condition value='LicenceKey' attribute='donau_name' operator='eq' /></filter><attribute name='donau_configurationid' /></entity></fetch>");
                var licences = context.OrganizationServiceSystem.RetrieveMultiple(licencequery);


                var updateent = new Entity("donau_configuration");
                updateent["donau_value_str"] = licenceKey;
                // The first matching record is updated by its id. Otherwise a record is created
                // with the code as option set value and the name LicenceKey, so a later
                // TryGetLicenseInfo finds it.
                if (licences.Entities.Count > 0)
                {
                    updateent["donau_configurationid"] = licences.Entities[0]["donau_configurationid"];
                    context.OrganizationServiceSystem.Update(updateent);
                }
                else
                {
                    updateent["donau_application_opt"] = new OptionSetValue(interfaceCode);
                    updateent["donau_name"] = @"LicenceKey";
                    context.OrganizationServiceSystem.Create(updateent);
                }

                // The check runs after saving, so a key that fails it is still stored and a later
                // GetLicenceInfo reports LicenceKeyInvalid.
                XmlDocument licenceInfo;
                if (licencing.CheckLicenceSignatureOnly(licenceKey, out licenceInfo))
                {
                    return licenceInfo.OuterXml;
                }
                else
                {
                    return @"<error>LicenceKeyInvalid</error>";
                }
            }
            else
            {
                return @"<error>LicenceKeyMissing</error>";
            }
        }

        /// <summary>
        /// Starts from the stored licence XML with orgname, version and organizationid refreshed.
        /// Without a usable licence it builds a new element named interfaceName that holds these
        /// values and an expirationdate.
        /// </summary>
        public static XElement GetBaseLicenceRequest(LocalPluginContext context, string interfaceName, int interfaceCode, InterfaceVersion version)
        {
            // Organization-Query
            var organizationquery = new FetchExpression(
                    @"<fetch mapping='logical' version='1.0' ><entity name='organization'><attribute name='name' /><attribute name='organizationid' /></entity></fetch>");
            // Name and id are read from the first organization record returned.
            var organizations = context.OrganizationServiceSystem.RetrieveMultiple(organizationquery);
            var organizationName = (string)organizations.Entities[0]["name"];
            var organizationId = (Guid)organizations.Entities[0]["organizationid"];

            // A null version is replaced by a default InterfaceVersion so ToString can be called
            // below.
            if (version == null)
            {
                version = new InterfaceVersion();
            }

            XElement licenceInfo;
            string error;
            if (TryGetLicenseInfo(context, interfaceCode, out licenceInfo, out error))
            {
                // Only elements already present in the licence are overwritten; missing ones are
                // not added.
                var orgname = licenceInfo.Element("orgname");
                if (orgname != null)
                {
                    orgname.Value = organizationName;
                }
                var ver = licenceInfo.Element("version");
                if (ver != null)
                {
                    ver.Value = version.ToString();
                }
                var orgnid = licenceInfo.Element("organizationid");
                if (orgnid != null)
                {
                    orgnid.Value = organizationId.ToString();
                }
            }
            else
            {
                // The root is named after interfaceName, for example CrmToOnline when called from
                // Dispatcher. The expiration is the local date plus 30 days in yyyy-MM-dd.
                licenceInfo = new XElement(
                    interfaceName,
                    new XElement("orgname", organizationName),
                    new XElement("organizationid", organizationId.ToString()),
                    new XElement("version", version.ToString()),
                    new XElement("expirationdate", DateTime.Now.AddDays(30).ToString(@"yyyy-MM-dd")));
            }

            return licenceInfo;
        }

        /// <summary>
        /// Logical names that GetEntityList leaves out even when they are customizable.
        /// </summary>
        private static readonly string[] ForbiddenEntities = new string[]
        {
            @"activitypointer",
            @"annotation",
            @"businessunit",
            @"competitoraddress",
            @"connectionrole",
            @"contracttemplate",
            @"customeropportunityrole",
            @"duplicaterule",
            @"duplicaterulecondition",
            @"equipment",
            @"fieldpermission",
            @"fieldsecurityprofile",
            @"importmap",
            @"incidentresolution",
            @"internaladdress",
            @"kbarticletemplate",
            @"leadaddress",
            @"mailmergetemplate",
            @"opportunityclose",
            @"orderclose",
            @"organization",
            @"processsession",
            @"publisher",
            @"queue",
            @"quoteclose",
            @"reportcategory",
            @"resource",
            @"resourcegroup",
            @"resourcegroupexpansion",
            @"role",
            @"roleprivileges",
            @"savedquery",
            @"savedqueryvisualization",
            @"solution",
            @"subject",
            @"template",
            @"transactioncurrency",
            @"userqueryvisualization",
            @"workflow",
            @"phonecall"
        };
    }
}
