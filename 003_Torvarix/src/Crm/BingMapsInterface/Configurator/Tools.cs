/*
 * Static helpers for a CRM configurator plugin that query the organization through the
 * system-level service on LocalPluginContext. They find which entity type codes have main forms
 * containing a given page path or registered steps of three named plugin classes, and they
 * translate between logical names, metadata ids and numeric object type codes. They also read a
 * user's locale and the server version, and derive the deployment type from the plugin assembly's
 * isolation mode. Entity names read from form or step records are normalized to numeric codes
 * through GetObjectTypeCodeByLogicalName before they are collected. Other helpers parse form XML,
 * remove elements from it, and write text into the plugin's output collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using static Torvarix.Crm.BingMapsInterface.Configurator.Plugin;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

using Label = Microsoft.Xrm.Sdk.Label;

namespace Torvarix.Crm.BingMapsInterface.Configurator
{
    public static class Tools
    {
        /// <summary>
        /// Values match the numeric type option of system forms, so casting to int drops them
        /// straight into FetchXML conditions and casting an OptionSetValue back yields them; codes
        /// other than 0, 2 and 5 become undefined enum values rather than Unknown.
        /// </summary>
        public enum FormType
        {
            Unknown = 0,
            Main = 2,
            Mobile = 5
        }

        #region Additional Classes

        /// <summary>
        ///     This comparer sorts interface versions in descending order, starting with the highest version.
        /// </summary>
        public class InvertedInterfaceVersionComparer : IComparer<InterfaceVersion>
        {
            /// <summary>
            /// Negates the natural comparison, so a sort with this comparer puts the highest
            /// version first; e.g. for x = 9.0 and y = 8.2, CompareTo is positive and this returns
            /// a negative value, ordering 9.0 before 8.2.
            /// </summary>
            public int Compare(InterfaceVersion x, InterfaceVersion y)
            {
                return -1 * x.CompareTo(y);
            }
        }

        /// <summary>
        /// One form record as built by GetSystemForms, with its form XML already parsed into an
        /// XElement.
        /// </summary>
        public class SystemForm
        {
            #region Properties

            public Guid FormId { get; set; }
            public XElement FormXml { get; set; }
            public FormType FormType { get; set; }

            #endregion
        }

        #endregion

        /// <summary>
        /// Reads every main form in the organization and returns the type codes, as strings, of
        /// those whose form XML contains the page path below; an entity with several matching main
        /// forms is added once per form, so the list can hold duplicates.
        /// </summary>
        public static List<string> GetNavbarEntityNames(LocalPluginContext context)
        {
            var fetch = $@"<fetch mapping='logical' version='1.0' >
	                                <entity name='systemform'>
		                                <attribute name='objecttypecode' />
		                                <attribute name='formxml' />
		                                <filter type='and' >
			                                <condition value='{(int)FormType.Main}' attribute='type' operator='eq' />
		                                </filter>
	                                </entity>
                                </fetch>";

            var entities = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetch));

            var ret = new List<string>();

            foreach (var entity in entities.Entities)
            {
                // The indexers assume each returned form carries formxml and objecttypecode; a
                // record without either throws KeyNotFoundException.
                var formXml = (string)entity.Attributes["formxml"];
                var entityName = entity.Attributes["objecttypecode"].ToString();

                // objecttypecode may arrive as a logical name such as "account" instead of a
                // number; it is then converted to the numeric code, and a failed lookup yields
                // "0".
                if (!int.TryParse(entityName, out _))
                {
                    entityName = GetObjectTypeCodeByLogicalName(context, entityName).ToString();
                }

                if (formXml.Contains("donau_/bingmaps/map.htm"))
                {
                    ret.Add(entityName);
                }
            }

            return ret;
        }

        /// <summary>
        /// Lists the primary entity type codes of all processing steps registered for the three
        /// plugin classes in the filter, one entry per step, so an entity with steps for several
        /// messages appears several times.
        /// </summary>
        public static List<string> GetStepEntityNames(LocalPluginContext context)
        {

            var fetch = @"<fetch mapping='logical' version='1.0' >                                
                                    <entity name='sdkmessageprocessingstep'>                                        
                                        <attribute name='sdkmessageprocessingstepid' />
                                        <attribute name='name' />                                
                                        <link-entity from='plugintypeid' to='plugintypeid' name='plugintype'>
                                            <attribute alias='class' name='name' />                               
                                            <filter type='or' >
                                                <condition value='Torvarix.Crm.BingMapsInterface.PlugIn.Location' attribute='name' operator='eq' />                                
                                                <condition value='Torvarix.Crm.BingMapsInterface.PlugIn.LockModifiedOn' attribute='name' operator='eq' />                                                
                                                <condition value='Torvarix.Crm.BingMapsInterface.PlugIn.PlugIn' attribute='name' operator='eq' />                                
                                            </filter>                                
                                        </link-entity>                                
                                        <link-entity from='sdkmessagefilterid' to='sdkmessagefilterid' name='sdkmessagefilter'>                                                                
                                            <attribute alias='objecttypecode' name='primaryobjecttypecode' />
		                                </link-entity>                                
	                                </entity>                                
                                </fetch>";

            var entities = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetch));

            var ret = new List<string>();

            foreach (var entity in entities.Entities)
            {
                // Attributes from linked entities arrive as AliasedValue under their alias, so the
                // inner value must be unwrapped before it can be parsed or looked up.
                var entityName = ((AliasedValue)entity.Attributes["objecttypecode"]).Value.ToString();

                if (!int.TryParse(entityName, out _))
                {
                    entityName = GetObjectTypeCodeByLogicalName(context, entityName).ToString();
                }

                ret.Add(entityName);
            }

            return ret;
        }

        /// <summary>
        /// Returns the object ids of the entity components (componenttype 1) of the given solution;
        /// for entities these are metadata ids, which GetLogicalNameByMetaId turns into logical
        /// names.
        /// </summary>
        public static List<Guid> GetCustomizationEntityMetaIds(LocalPluginContext context, Guid customizationSolutionId)
        {
            return context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression($@"<fetch mapping='logical' version='1.0' ><entity name='solutioncomponent'><filter ><condition value='{customizationSolutionId}' attribute='solutionid' operator='eq' /><condition value='1' attribute='componenttype' operator='eq' /></filter><attribute name='objectid' /></entity></fetch>"))
                .Entities.Select(entity => (Guid)entity.Attributes["objectid"]).ToList();
        }

        public static string GetLogicalNameByMetaId(LocalPluginContext context, Guid metadataId)
        {
            // RetrieveAsIfPublished false reads only published metadata, so unpublished changes
            // are not seen.
            var req = new RetrieveEntityRequest { MetadataId = metadataId, RetrieveAsIfPublished = false };
            var entityMetadataResponse = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(req);

            return entityMetadataResponse.EntityMetadata.LogicalName;
        }

        public static Guid GetMetaIdByLogicalName(LocalPluginContext context, string logicalName)
        {
            var req = new RetrieveEntityRequest { LogicalName = logicalName, RetrieveAsIfPublished = false };
            var entityMetadataResponse = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(req);

            var guid = entityMetadataResponse.EntityMetadata.MetadataId;

            // MetadataId is nullable, and a missing value is reported as Guid.Empty instead of
            // throwing.
            return guid.HasValue ? guid.Value : Guid.Empty;
        }

        public static int GetObjectTypeCodeByLogicalName(LocalPluginContext context, string logicalName)
        {
            // Unlike the other metadata lookups, this one swallows every failure (an unknown name
            // or a missing code) and returns 0, so callers must treat 0 as "not found".
            var req = new RetrieveEntityRequest { EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.All, LogicalName = logicalName };

            try
            {
                var entityMetadataResponse = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(req);

                // ObjectTypeCode is nullable, and .Value throws when it is absent, which the catch
                // below turns into 0.
                return entityMetadataResponse.EntityMetadata.ObjectTypeCode.Value;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the label text for the requested language code, falling back to the label in the
        /// calling user's language and then to an empty string; e.g. asking 1031 of a label that
        /// has only 1033 and no user label returns "".
        /// </summary>
        public static string GetLocalizedLabel(Label label, int lcid)
        {
            foreach (var locLabel in label.LocalizedLabels)
            {
                if (locLabel.LanguageCode == lcid)
                {
                    return locLabel.Label;
                }
            }

            return label.UserLocalizedLabel == null ? string.Empty : label.UserLocalizedLabel.Label;
        }

        /// <summary>
        /// this method removes descendants of the current node in the source XElement collection if they 
        /// have an "Id" Attribute the value of which matches one of the searched element's "Id" attribute.
        /// </summary>
        public static void RemoveDuplicate(XElement source, XElement searchElement)
        {
            // Compares on the attribute named "Id".
            RemoveDuplicate(source, searchElement, "Id");
        }

        /// <summary>
        /// this method removes descendants of the current node in the source XElement collection if they 
        /// have an id attribute the value of which matches the searched element's id attribute.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="searchElement"></param>
        /// <param name="idAttribute">name of the id attribute to compare</param>
        public static void RemoveDuplicate(XElement source, XElement searchElement, string idAttribute)
        {
            // Leaves source untouched when it has no descendants with the search element's name or
            // when the search element lacks the id attribute; the id values are compared as exact,
            // case-sensitive strings.
            if (!source.Descendants(searchElement.Name).Any())
            {
                return;
            }

            var searchIdNode = searchElement.Attribute(idAttribute);
            if (searchIdNode == null)
            {
                return;
            }
            // The Remove extension collects the matches before detaching them, so removing while
            // filtering the live Descendants sequence is fine; e.g. searching <control Id="a"/>
            // removes every <control Id="a"> below source, including searchElement itself if it
            // lies inside source.
            source.Descendants(searchElement.Name)
                  .Where(
                      descendant =>
                      {
                          var attribute = descendant.Attribute(idAttribute);
                          return attribute != null && attribute.Value == searchIdNode.Value;
                      })
                  .Remove();
        }

        public static int GetUserLcid(LocalPluginContext context)
        {
            // Uses the executing user from the plugin context, or asks WhoAmI for the caller when
            // no execution context is present.
            var userId = context.PluginExecutionContext?.UserId ?? ((WhoAmIResponse)context.OrganizationService.Execute(new WhoAmIRequest())).UserId;

            var entities = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression($@"<fetch mapping='logical' version='1.0' ><entity name='usersettings'><attribute name='localeid' /><filter ><condition value='{userId}' attribute='systemuserid' operator='eq' /></filter></entity></fetch>"));

            // With no usersettings row for the user, the method falls back to 1033.
            return entities.Entities.Count > 0 ? ((Int32)entities.Entities[0].Attributes["localeid"]) : 1033;
        }

        /// <summary>
        ///     this method retrieves the system form characteristics for those forms which are registered for a certain entity
        ///     type
        /// </summary>
        public static Dictionary<Guid, SystemForm> GetSystemForms(LocalPluginContext context, int objectTypeCode)
        {
            // Builds a dictionary, keyed by form id, of the main forms of one entity type code;
            // records without an id or form XML are skipped, and malformed form XML makes
            // XElement.Parse throw out of this method.
            var ret = new Dictionary<Guid, SystemForm>();

            var fetch = $@"<fetch mapping='logical' version='1.0' ><entity name='systemform'><all-attributes /><filter ><condition value='{objectTypeCode}' attribute='objecttypecode' operator='eq' /><condition attribute='type' operator='in' ><value >{(int)FormType.Main}</value></condition></filter></entity></fetch>";
            var forms = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetch));

            foreach (var entity in forms.Entities)
            {
                var formid = Guid.Empty;
                if (entity.Contains("formid"))
                {
                    formid = (Guid)entity["formid"];
                }

                XElement formxml = null;

                if (entity.Contains("formxml"))
                {
                    formxml = XElement.Parse((string)entity["formxml"]);
                }

                var type = FormType.Unknown;

                if (entity.Contains("type"))
                {
                    type = (FormType)((OptionSetValue)entity["type"]).Value;
                }

                // Guid.Empty and null are the "not present" markers set above when the record
                // lacks the attribute.
                if (formid != Guid.Empty && formxml != null)
                {
                    // only main and mobile forms are applicable
                    if (type == FormType.Main || type == FormType.Mobile)
                    {
                        ret.Add(formid, new SystemForm { FormId = formid, FormType = type, FormXml = formxml });
                    }
                }
            }

            return ret;
        }

        public static void ReturnText(string text, IPluginExecutionContext context)
        {
            // Writes text into the donau_automation attribute of the first entity in the
            // BusinessEntityCollection output, creating an empty entity of the primary type when
            // the collection is empty, so the caller of the message receives it.
            var output = ((EntityCollection)context.OutputParameters["BusinessEntityCollection"]);
            if (output.Entities.Count == 0)
            {
                output.Entities.Add(new Entity(context.PrimaryEntityName));
            }
            // Attributes.Add throws if that attribute is already present, so a second call in the
            // same execution fails.
            output.Entities.First().Attributes.Add("donau_automation", text);
            context.OutputParameters["BusinessEntityCollection"] = output;
        }

        public static DeploymentType GetDeploymentType(LocalPluginContext context)
        {
            var pluginName = new Regex("[^,]*", RegexOptions.IgnoreCase).Match(Assembly.GetExecutingAssembly().FullName)
                .Value;

            var pluginAssemblyEntities = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression(
                    $@"<fetch mapping='logical' version='1.0' ><entity name='pluginassembly'><filter ><condition value='{pluginName}' attribute='name' operator='eq' /></filter><attribute name='isolationmode' /></entity></fetch>"));

            // Only isolation mode 1 on the first matching record returns OnPremise; any other
            // value, a missing field or no record returns Online.
            if (pluginAssemblyEntities.Entities.Count > 0 &&
                pluginAssemblyEntities.Entities.First().Contains("isolationmode"))
            {
                // sandbox plugins are set to isolationmode = 2
                if (((OptionSetValue)pluginAssemblyEntities.Entities.First()["isolationmode"]).Value == 1)
                {
                    return DeploymentType.OnPremise;
                }
            }

            return DeploymentType.Online;
        }

        public static InterfaceVersion GetCrmVersion(LocalPluginContext context)
        {
            var version = context.OrganizationServiceSystem.Execute(new RetrieveVersionRequest());
            // The server version string is wrapped in an InterfaceVersion so it can be compared,
            // for example with InvertedInterfaceVersionComparer.
            return new InterfaceVersion(((RetrieveVersionResponse)version).Version);
        }
    }
}
