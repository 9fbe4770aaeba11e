/*
 * Static helpers for configurator plugin code working against the Dynamics CRM organization
 * service. They read an attribute from several entities in priority order, look up entity
 * metadata, solution components, the user's locale, main system forms, plugin isolation mode and
 * server version, and delete older plugin registrations. Most methods issue FetchXML queries or
 * SDK requests through the context's OrganizationServiceSystem; GetUserLcid may first use
 * OrganizationServiceUser to learn the caller's id. The removal methods delete in the order
 * images, steps, assemblies, so children are gone before their parents. The XML helpers work on
 * LINQ to XML trees, such as the form XML that GetSystemForms parses.
 */
namespace Torvarix.Crm.WordInterface.Configurator
{
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Security;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using Torvarix.Crm.WordInterface.Configurator.Library;

    static internal class Tools
    {
        /// <summary>
        /// Returns the value from the first non-null entity, in argument order, whose TryGetValue
        /// succeeds for the attribute. If nothing matches, or no entities are passed, the result is
        /// default(T), so a missing attribute and a stored default look the same. For example, with
        /// (target, preImage) a value present in the target wins over the pre-image.
        /// </summary>
        public static T GetAttributeValue<T>(string attributeName, params Entity[] entities)
        {
            foreach (Entity entity in entities)
            {
                if (entity != null)
                {
                    if (entity.TryGetValue<T>(attributeName, out T value))
                        return value;
                }
            }

            return default(T);
        }

        /// <summary>
        /// Uses the same search order as GetAttributeValue, but the bool separates a found value
        /// from absence. When it returns false, value is default(T).
        /// </summary>
        public static bool TryGetAttributeValue<T>(string attributeName, out T value, params Entity[] entities)
        {
            foreach (Entity entity in entities)
            {
                if (entity != null)
                {
                    if (entity.TryGetValue<T>(attributeName, out T targetValue))
                    {
                        value = targetValue;
                        return true;
                    }
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Copies only when the source contains the attribute, so otherwise the target keeps
        /// whatever it had. An attribute present with a null value is still copied as null. A null
        /// sourceEntity throws.
        /// </summary>
        public static void CopyIfAvailable(Entity targetEntity, string targetAttribute, Entity sourceEntity, string sourceAttribute)
        {
            if (sourceEntity.Contains(sourceAttribute))
            {
                targetEntity[targetAttribute] = sourceEntity[sourceAttribute];
            }
        }

        /// <summary>
        /// Reads the given solution's solutioncomponent rows whose component type is Entity and
        /// returns their objectid values. These are entity metadata ids, not record ids, and
        /// GetLogicalNameByMetaId can turn them into logical names.
        /// </summary>
        public static List<Guid> GetCustomizationEntityMetaIds(PluginContext context, Guid customizationSolutionId)
        {
            EntityCollection components = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression($"<fetch mapping='logical' version='1.0' ><entity name='solutioncomponent'><filter ><condition value='{customizationSolutionId.ToString()}' attribute='solutionid' operator='eq' /><condition value='{(int)SolutionComponent.ComponentTypes.Entity}' attribute='componenttype' operator='eq' /></filter><attribute name='objectid' /></entity></fetch>"));

            // Each row must carry objectid as a Guid; a missing key makes the indexer throw, and
            // another type makes Cast throw.
            return components.Entities.Select(entity => entity.Attributes["objectid"]).Cast<Guid>().ToList();
        }

        /// <summary>
        /// Looks up entity metadata by its metadata id. RetrieveAsIfPublished false means
        /// unpublished customizations are not reflected.
        /// </summary>
        public static string GetLogicalNameByMetaId(PluginContext context, Guid metadataId)
        {
            var request = new RetrieveEntityRequest
            {
                MetadataId = metadataId,
                RetrieveAsIfPublished = false
            };

            return ((RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(request)).EntityMetadata.LogicalName;
        }

        public static Guid GetMetaIdByLogicalName(PluginContext context, string logicalName)
        {
            var request = new RetrieveEntityRequest
            {
                LogicalName = logicalName,
                RetrieveAsIfPublished = false
            };

            // Guid.Empty is returned only when the retrieved metadata has a null MetadataId.
            return ((RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(request)).EntityMetadata.MetadataId ?? Guid.Empty;
        }

        /// <summary>
        /// Prefers an exact LanguageCode match among LocalizedLabels, then the label in the user's
        /// language, then an empty string. E.g. lcid 1031 with labels only for 1033 returns the
        /// UserLocalizedLabel text if one is set.
        /// </summary>
        public static string GetLocalizedLabel(Microsoft.Xrm.Sdk.Label label, int lcid)
        {
            foreach (LocalizedLabel locLabel in label.LocalizedLabels)
            {
                if (locLabel.LanguageCode == lcid)
                {
                    return locLabel.Label;
                }
            }

            return label.UserLocalizedLabel != null ? label.UserLocalizedLabel.Label : string.Empty;
        }

        /// <summary>
        /// Runs the single-element removal for each search element in turn, always keyed on the
        /// default "Id" attribute.
        /// </summary>
        public static void RemoveDuplicate(XElement source, IEnumerable<XElement> searchElements)
        {
            foreach (var searchElement in searchElements)
            {
                RemoveDuplicate(source, searchElement);
            }
        }

        public static void RemoveDuplicate(XElement source, XElement searchElement)
        {
            RemoveDuplicate(source, searchElement, "Id");
        }

        /// <summary>
        /// Removes every element below source with the search element's name and the same
        /// idAttribute value; source itself is not included in Descendants. A search element
        /// without that attribute removes nothing, and source elements lacking it are kept. If
        /// searchElement itself sits below source, it is removed as well.
        /// </summary>
        public static void RemoveDuplicate(XElement source, XElement searchElement, string idAttribute)
        {
            // Skip processing if the source holds no elements of the searched name.
            if (!source.Descendants(searchElement.Name).Any())
            {
                return;
            }

            var searchIdNode = searchElement.Attribute(idAttribute);

            if (searchIdNode == null)
            {
                return;
            }

            // Remove all elements of the same name in the source that carry the same id as the search element.
            source.Descendants(searchElement.Name)
                .Where(descendant =>
                           {
                               var idDescendentNode = descendant.Attribute(idAttribute);

                               // The comparison is exact and case-sensitive, so ids "a1" and "A1"
                               // do not match.
                               return idDescendentNode != null && idDescendentNode.Value == searchIdNode.Value;
                           })
                .Remove();
        }

        /// <summary>
        /// Takes the UserId from the plugin execution context when one is present, otherwise asks
        /// WhoAmI through the user service. It then reads localeid from that user's usersettings
        /// row.
        /// </summary>
        public static int GetUserLcid(PluginContext context)
        {
            Guid currentUserId = context.PluginExecutionContext?.UserId ?? ((WhoAmIResponse)context.OrganizationServiceUser.Execute(new WhoAmIRequest())).UserId;

            EntityCollection users = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression($"<fetch mapping='logical' version='1.0' ><entity name='usersettings'><attribute name='localeid' /><filter ><condition value='{currentUserId.ToString()}' attribute='systemuserid' operator='eq' /></filter></entity></fetch>"));

            // With no usersettings row the result falls back to 1033. A row that lacks localeid
            // makes the indexer throw.
            return users.Entities.Count > 0 ? (int)users.Entities[0].Attributes["localeid"] : 1033;
        }

        /// <summary>
        /// Builds a map from form id to the form's parsed XML and type for the given object type
        /// code.
        /// </summary>
        public static Dictionary<Guid, SystemForm> GetSystemForms(PluginContext context, int objectTypeCode)
        {
            var forms = new Dictionary<Guid, SystemForm>();

            // The fetch filter only requests Main forms, so in practice only those are returned,
            // even though the check below would also accept Mobile.
            string fetch = $"<fetch mapping='logical' version='1.0' ><entity name='systemform'><all-attributes /><filter ><condition value='{objectTypeCode.ToString()}' attribute='objecttypecode' operator='eq' /><condition attribute='type' operator='in' ><value >{(int)FormType.Main}</value></condition></filter></entity></fetch>";
            EntityCollection allForms = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetch));

            foreach (Entity form in allForms.Entities)
            {
                Guid formId = Guid.Empty;

                if (form.Contains("formid"))
                {
                    formId = (Guid)form["formid"];
                }

                XElement formXml = null;

                if (form.Contains("formxml"))
                {
                    // formxml that is not well-formed XML makes XElement.Parse throw, which aborts
                    // the whole method.
                    formXml = XElement.Parse((string)form["formxml"]);
                }

                FormType formType = FormType.Unknown;

                if (form.Contains("type"))
                {
                    formType = (FormType)((OptionSetValue)form["type"]).Value;
                }

                // Rows lacking formid or formxml are dropped, and so is a row without type,
                // because formType then stays Unknown.
                if (formId == Guid.Empty || formXml == null || (formType != FormType.Main && formType != FormType.Mobile))
                {
                    continue;
                }

                forms.Add(formId, new SystemForm
                {
                    FormId = formId,
                    FormType = formType,
                    FormXml = formXml
                });
            }

            return forms;
        }

        /// <summary>
        /// Finds the pluginassembly record whose name equals this assembly's simple name and
        /// decides from its isolationmode which deployment applies.
        /// </summary>
        public static DeploymentType GetDeploymentType(PluginContext context)
        {
            // The pattern matches from the start of the full name up to the first comma, e.g.
            // "Name, Version=..., Culture=..." yields "Name".
            Regex assemblyNameRegex = new Regex("[^,]*", RegexOptions.IgnoreCase);
            string currentAssemblyName = assemblyNameRegex.Match(Assembly.GetExecutingAssembly().FullName).Value;

            EntityCollection pluginAssemblies = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression($"<fetch mapping='logical' version='1.0' ><entity name='pluginassembly'><filter ><condition value='{currentAssemblyName}' attribute='name' operator='eq' /></filter><attribute name='isolationmode' /></entity></fetch>"));

            if (pluginAssemblies.Entities.Count > 0 && pluginAssemblies.Entities.First().Contains("isolationmode"))
            {
                // An isolation mode value of 1 (none) means on-premises; any other value (2,
                // sandbox), and a missing assembly record, count as Online.
                return ((OptionSetValue)pluginAssemblies.Entities.First().Attributes["isolationmode"]).Value == (int)PluginIsolationMode.None ? DeploymentType.OnPremises : DeploymentType.Online;
            }
            else
            {
                return DeploymentType.Online;
            }
        }

        /// <summary>
        /// Returns text to the caller in the donau_automation attribute of the first entity in the
        /// BusinessEntityCollection output parameter. If the collection is empty, it first adds an
        /// entity of the primary entity type. The output parameter must already exist as an
        /// EntityCollection, and Attributes.Add throws if that attribute is already set, so only
        /// one call per result works.
        /// </summary>
        public static void ReturnText(string text, IPluginExecutionContext context)
        {
            var entities = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];

            if (entities.Entities.Count == 0)
            {
                entities.Entities.Add(new Entity(context.PrimaryEntityName));
            }

            entities.Entities.First().Attributes.Add("donau_automation", text);
            context.OutputParameters["BusinessEntityCollection"] = entities;
        }

        #region Remove Steps

        /// <summary>
        /// Entferne alle vorgängigen PlugIns mit dem angegebenen Namen.
        /// </summary>
        /// <param name="context">Plugin-Kontext</param>
        /// <param name="assemblyName">Plugin-Name</param>
        public static void RemoveOldPlugIn(PluginContext context, string assemblyName, bool keepLatest)
        {
            // With keepLatest false this filter stays empty, so every assembly of this name is
            // removed together with its steps and images.
            var majorMinorFilter = string.Empty;
            Version version = new Version(5, 0);
            if (keepLatest)
            {
                // Finds the highest registered major.minor by sorting descending on major, then
                // minor, and taking one row. With no row, or a row lacking major or minor, the
                // method returns without deleting anything.
                var latest = context.OrganizationServiceSystem.RetrieveMultiple(
                    new FetchExpression($"<fetch mapping='logical' version='1.0' count='1' page='1' aggregate='false' distinct='0'>" +
                    $"<entity name='pluginassembly'>" +
                    $"<attribute name='major' />" +
                    $"<attribute name='minor' />" +
                    $"<filter >" +
                    $"<condition value='{SecurityElement.Escape(assemblyName)}' attribute='name' operator='eq' />" +
                    $"</filter>" +
                    $"<order descending='1' attribute='major' />" +
                    $"<order descending='1' attribute='minor' />" +
                    $"</entity>" +
                    $"</fetch>"));

                if (latest.Entities.Count > 0)
                {
                    var item = latest.Entities.First();
                    if (item.Contains("major") && item.Contains("minor"))
                    {
                        version = new Version((int)item["major"], (int)item["minor"]);
                    }
                    else
                    {
                        return;
                    }

                }
                else
                {
                    return;
                }
                // Matches versions strictly older than the latest: a lower major, or the same
                // major with a lower minor. E.g. latest 3.2 matches 2.9 and 3.1 but not 3.2
                // itself; builds and revisions are not queried, so every 3.2 registration is kept.
                majorMinorFilter = $"<filter type='or' >" +
                                        $"<condition value='{version.Major.ToString()}' attribute='major' operator='lt' />" +
                                        $"<filter >" +
                                            $"<condition value='{version.Major.ToString()}' attribute='major' operator='eq' />" +
                                            $"<condition value='{version.Minor.ToString()}' attribute='minor' operator='lt' />" +
                                        $"</filter>" +
                                    $"</filter>";
            }
            // The outer joins return one row per assembly/type/step/image combination. Assemblies
            // without steps still appear, and ids repeat across rows, hence the Contains checks
            // and Distinct calls below.
            var oldAssemblies = context.OrganizationServiceSystem.RetrieveMultiple(
                            new FetchExpression($"<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'>" +
                                $"<entity name='pluginassembly'>" +
                                $"<attribute name='pluginassemblyid' />" +
                                $"<filter >" +
                                $"<condition value='{SecurityElement.Escape(assemblyName)}' attribute='name' operator='eq' />" +
                                $"{majorMinorFilter}" +
                                $"</filter>" +
                                $"<link-entity name='plugintype' link-type='outer' from='pluginassemblyid' to='pluginassemblyid'>" +
                                $"<link-entity name='sdkmessageprocessingstep' link-type='outer' from='plugintypeid' to='plugintypeid' alias='Step'>" +
                                $"<attribute name='sdkmessageprocessingstepid' />" +
                                $"<link-entity name='sdkmessageprocessingstepimage' link-type='outer' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' alias='Image'>" +
                                $"<attribute name='sdkmessageprocessingstepimageid' /></link-entity></link-entity></link-entity></entity></fetch>"));

            // Linked columns come back as AliasedValue under "alias.attribute" and must be
            // unwrapped through Value. Images go first, then steps, then assemblies.
            foreach (var oldImage in oldAssemblies.Entities.Where(assembly => assembly.Contains("Image.sdkmessageprocessingstepimageid")))
            {
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstepimage", (Guid)((AliasedValue)oldImage["Image.sdkmessageprocessingstepimageid"]).Value);
            }

            foreach (var oldStepId in oldAssemblies.Entities.Where(assembly => assembly.Contains("Step.sdkmessageprocessingstepid"))
                .Select(assembly => (Guid)((AliasedValue)assembly["Step.sdkmessageprocessingstepid"]).Value).Distinct())
            {
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstep", oldStepId);
            }

            foreach (var oldAssemblyId in oldAssemblies.Entities.Where(assembly => assembly.Contains("pluginassemblyid"))
                .Select(assembly => (Guid)assembly["pluginassemblyid"]).Distinct())
            {
                context.OrganizationServiceSystem.Delete("pluginassembly", oldAssemblyId);
            }
        }

        /// <summary>
        /// Entferne alle Steps mit dem angegebenen Namen.
        /// </summary>
        /// <param name="context">Plugin-Kontext</param>
        /// <param name="stepName">Step-Name</param>
        public static void RemoveOldStep(PluginContext context, string stepName)
        {
            // Deletes every step with exactly this name, after its images, using the same
            // outer-join pattern. A step id repeats once per image row, hence Distinct.
            var oldSteps = context.OrganizationServiceSystem.RetrieveMultiple(

                new FetchExpression($"<fetch mapping='logical' version='1.0' count='5000' page='1' aggregate='false' distinct='0'>" +
                                    "<entity name='sdkmessageprocessingstep'>" +
                                    "<attribute name='sdkmessageprocessingstepid' />" +
                                    "<filter >" +
                                    $"<condition value='{SecurityElement.Escape(stepName)}' attribute='name' operator='eq' />" +
                                    "</filter>" +
                                    "<link-entity name='sdkmessageprocessingstepimage' link-type='outer' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' alias='Image'>" +
                                    "<attribute name='sdkmessageprocessingstepimageid' />" +
                                    "</link-entity>" +
                                    "</entity>" +
                                    "</fetch>"));

            foreach (var oldImage in oldSteps.Entities.Where(step => step.Contains("Image.sdkmessageprocessingstepimageid")))
            {
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstepimage", (Guid)((AliasedValue)oldImage["Image.sdkmessageprocessingstepimageid"]).Value);
            }

            foreach (var oldStepId in oldSteps.Entities.Where(step => step.Contains("sdkmessageprocessingstepid"))
                .Select(step => (Guid)step["sdkmessageprocessingstepid"]).Distinct())
            {
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstep", oldStepId);
            }
        }

        /// <summary>
        /// Entferne alle Images mit dem angegebenen Namen.
        /// </summary>
        /// <param name="context">Plugin-Kontext</param>
        /// <param name="imageName">Image-Name</param>
        public static void RemoveOldImage(PluginContext context, string imageName)
        {
            // Deletes images by name alone, whichever step they belong to.
            var oldImages = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression($"<fetch mapping='logical' version='1.0' count='5000' page='1' aggregate='false' distinct='0'>" +
                                    $"<entity name='sdkmessageprocessingstepimage'>" +
                                    $"<attribute name='sdkmessageprocessingstepimageid' />" +
                                    $"<filter >" +
                                    $"<condition value='{SecurityElement.Escape(imageName)}' attribute='name' operator='eq' />" +
                                    $"</filter>" +
                                    $"</entity>" +
                                    $"</fetch>"));

            foreach (var oldImage in oldImages.Entities.Where(image => image.Contains("sdkmessageprocessingstepimageid")))
            {
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstepimage", (Guid)oldImage["sdkmessageprocessingstepimageid"]);
            }
        }

        #endregion

        /// <summary>
        /// Passes the server's version string from RetrieveVersion to InterfaceVersion.
        /// </summary>
        public static InterfaceVersion GetCrmVersion(PluginContext context)
        {
            RetrieveVersionResponse response = (RetrieveVersionResponse)context.OrganizationServiceSystem.Execute(new RetrieveVersionRequest());

            return new InterfaceVersion(response.Version);
        }

        /// <summary>
        /// Holds one form as GetSystemForms returns it.
        /// </summary>
        public class SystemForm
        {
            public Guid FormId { get; set; }

            public XElement FormXml { get; set; }

            public FormType FormType { get; set; }
        }

        /// <summary>
        /// GetSystemForms casts the systemform type option value directly to this enum. Unknown
        /// marks a row without a type.
        /// </summary>
        public enum FormType
        {
            Unknown = 0,
            Main = 2,
            Mobile = 5,
        }
    }
}
