/*
 * Answers configurator requests with XML built from data read through
 * context.OrganizationServiceSystem. GetEntityList reads entity metadata and lists the
 * customizable entities that are not in ForbiddenEntities. The licence methods share one
 * donau_configuration row named LicenceKey, keyed by the interface code in donau_application_opt:
 * ImportLicence writes it, TryGetLicenseInfo reads it and checks its signature, and GetLicenceInfo
 * and GetBaseLicenceRequest build on TryGetLicenseInfo. A missing or invalid key is reported as an
 * <error> string, not as an exception.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Torvarix.Crm.WordInterface.Configurator
{
	internal static class CommonMethods
	{
		public static string GetEntityList(PluginContext context)
		{
			XElement entities = new XElement("entitylist");
			var req = new RetrieveAllEntitiesRequest()
				{
					EntityFilters = EntityFilters.Entity,
					RetrieveAsIfPublished = false
				};
			// EntityFilters.Entity asks only for entity-level metadata, without attributes or
			// relationships, and RetrieveAsIfPublished false reads the published state.
			var response = (RetrieveAllEntitiesResponse)context.OrganizationServiceSystem.Execute(req);
			// Each kept entity becomes <entity metaDataId logicalName
			// displayName>description</entity>, with Guid.Empty for a missing MetadataId and an
			// empty text for a missing label; the user's LCID is looked up again for every entity.
			foreach (var item in from em in response.EntityMetadata
								 where em.IsCustomizable.Value
								 let logicalName = em.LogicalName
								 where !ForbiddenEntities.Contains(logicalName)
								 let id = em.MetadataId
								 let lcid = Tools.GetUserLcid(context)
								 let displayName = em.DisplayName != null ? Tools.GetLocalizedLabel(em.DisplayName, lcid) : string.Empty
								 let description = em.Description != null ? Tools.GetLocalizedLabel(em.Description, lcid) : string.Empty
								 select new XElement("entity",
										new XAttribute("metaDataId", id ?? Guid.Empty),
										new XAttribute("logicalName", logicalName),
										new XAttribute("displayName", displayName),
										description))
			{
				entities.Add(item);
			}
			// DisableFormatting returns the list on one line, without indentation.
			return entities.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// On every failure path licenseInfo stays an empty &lt;license/&gt; element, so callers
		/// never get null, and error holds the &lt;error&gt; text.
		/// </summary>
		public static bool TryGetLicenseInfo(PluginContext context, int interfaceCode, out XElement licenseInfo, out string error)
		{
			licenseInfo = new XElement("license");
			error = string.Empty;

			var keyQuery =
					new FetchExpression("<fetch mapping='logical' version='1.0' >" +
						"<entity name='donau_configuration'>" +
							"<filter >" +
							"<condition value='" + interfaceCode + "' attribute='donau_application_opt' operator='eq' />" +
							"<condition value='LicenceKey' attribute='donau_name' operator='eq' />" +
							"</filter>" +
							"<attribute name='donau_value_str' />" +
						"</entity>" +
					"</fetch>");

			var lk = context.OrganizationServiceSystem.RetrieveMultiple(keyQuery);
			// Only the first matching row is read; a row whose donau_value_str is null has no such
			// attribute, so it counts as missing.
			if (lk.Entities.Count < 1 || !lk.Entities[0].Contains("donau_value_str"))
			{
				error = "<error>LicenceKeyMissing</error>";
				return false;
			}

			var licenceKey = (string)lk.Entities[0]["donau_value_str"];
			// A blank or whitespace-only key gives the same error as a missing row.
			if (string.IsNullOrWhiteSpace(licenceKey))
			{
				error = "<error>LicenceKeyMissing</error>";
				return false;
			}

			var lic = new Licensing("<RSAKeyValue>RSA_KEY_PLACEHOLDER</RSAKeyValue>");

			XmlDocument extLicenceInfo;
			// When the signature check succeeds, its licence document is turned into an XElement
			// for the caller.
			if (!string.IsNullOrEmpty(licenceKey) && lic.CheckLicenceSignatureOnly(licenceKey, out extLicenceInfo))
			{
				licenseInfo = XElement.Parse(extLicenceInfo.OuterXml);
				return true;
			}

			error = "<error>LicenceKeyInvalid</error>";
			return false;
		}

		/// <summary>
		/// Success and failure both come back as a string, so the caller tells them apart by the
		/// root element, &lt;error&gt; or the licence.
		/// </summary>
		public static string GetLicenceInfo(PluginContext context, int interfaceCode)
		{
			XElement licenseInfo;
			string error;

			return TryGetLicenseInfo(context, interfaceCode, out licenseInfo, out error) ? licenseInfo.ToString() : error;
		}

		/// <summary>
		/// The key is stored before its signature is checked, so an invalid key still replaces the
		/// stored one and only the returned text reports LicenceKeyInvalid.
		/// </summary>
		public static string ImportLicence(PluginContext context, string licenceKey, int interfaceCode)
		{
			var lic = new Licensing("<RSAKeyValue>RSA_KEY_PLACEHOLDER</RSAKeyValue>");
			if (string.IsNullOrEmpty(licenceKey))
				return "<error>LicenceKeyMissing</error>";


			var query =
					new FetchExpression("<fetch mapping='logical' version='1.0' >" +
						"<entity name='donau_configuration'>" +
							"<filter >" +
							"<condition value='" + interfaceCode + "' attribute='donau_application_opt' operator='eq' />" +
							"<condition value='LicenceKey' attribute='donau_name' operator='eq' />" +
							"</filter>" +
							"<attribute name='donau_configurationid' />" +
						"</entity>" +
					"</fetch>");

			var res = context.OrganizationServiceSystem.RetrieveMultiple(query);
			// The entity carries only donau_value_str, so Update changes just that column of the
			// existing row.
			var entity = new Entity("donau_configuration") { ["donau_value_str"] = licenceKey };
			if (res.Entities.Count > 0)
			{
				entity["donau_configurationid"] = res.Entities[0]["donau_configurationid"];
				context.OrganizationServiceSystem.Update(entity);
			}
			else
			{
				// A new row gets the option and the name that TryGetLicenseInfo filters on, so
				// later reads find it.
				entity["donau_application_opt"] = new OptionSetValue(interfaceCode);
				entity["donau_name"] = "LicenceKey";
				context.OrganizationServiceSystem.Create(entity);
			}

			XmlDocument licenceInfo;
			return lic.CheckLicenceSignatureOnly(licenceKey, out licenceInfo) ? licenceInfo.OuterXml : "<error>LicenceKeyInvalid</error>";
		}

		/// <summary>
		/// With a valid stored licence, its orgname, version and organizationid elements are
		/// overwritten with the current values, but only where they already exist; otherwise a new
		/// element named interfaceName is built with an expirationdate of today's local date plus
		/// 30 days, in yyyy-MM-dd.
		/// </summary>
		public static XElement GetBaseLicenceRequest(PluginContext context, string interfaceName, int interfaceCode, InterfaceVersion version)
		{
			var query =
					new FetchExpression("<fetch mapping='logical' version='1.0' >" +
						"<entity name='organization'>" +
							"<attribute name='name' />" +
							"<attribute name='organizationid' />" +
						"</entity>" +
					"</fetch>");

			var res = context.OrganizationServiceSystem.RetrieveMultiple(query);
			// The name and the id come from the first organization row returned.
			var orgname = (string)res.Entities[0]["name"];
			var orgid = (Guid)res.Entities[0]["organizationid"];
			if (version == null)
				version = new InterfaceVersion();

			XElement licenceInfo;
			string error;

			if (TryGetLicenseInfo(context, interfaceCode, out licenceInfo, out error))
			{
				var orgElement = licenceInfo.Element("orgname");
				if (orgElement != null)
					orgElement.Value = orgname;

				var verElement = licenceInfo.Element("version");
				if (verElement != null)
					verElement.Value = version.ToString();

				var idElement = licenceInfo.Element("organizationid");
				if (idElement != null)
					idElement.Value = orgid.ToString();
			}
			else
			{
				// interfaceName becomes an element name here, so it must be a valid XML name.
				licenceInfo =
						new XElement(interfaceName,
							new XElement("orgname", orgname),
							new XElement("organizationid", orgid.ToString()),
							new XElement("version", version.ToString()),
							new XElement("expirationdate", DateTime.Now.AddDays(30).ToString("yyyy-MM-dd")));
			}

			return licenceInfo;
		}

		/// <summary>
		/// Logical names left out of GetEntityList even when customizable; Contains compares them
		/// case-sensitively.
		/// </summary>
		private static readonly string[] ForbiddenEntities = {"activitypointer","annotation","businessunit","competitoraddress",
			"connectionrole","contracttemplate","customeropportunityrole","duplicaterule","duplicaterulecondition",
			"equipment", "fieldpermission", "fieldsecurityprofile","importmap","incidentresolution","internaladdress",
			"kbarticletemplate", "leadaddress", "mailmergetemplate", "opportunityclose", "orderclose", "organization",
			"processsession", "publisher", "queue", "quoteclose", "reportcategory", "resource", "resourcegroup",
			"resourcegroupexpansion", "role", "roleprivileges", "savedquery", "savedqueryvisualization", "solution", "subject",
			"template", "transactioncurrency", "userqueryvisualization", "workflow" };
	}
}
