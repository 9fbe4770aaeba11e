using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static Torvarix.Crm.DatevInterface.Configurator.Plugin;

// ReSharper disable once CheckNamespace
namespace Torvarix.Crm.CrmToOnline.Configurator
{
    /// <summary>
    /// Methods for usage in CRM operation.
    /// </summary>
    public static class Tools
    {
        #region Constants & Fields

        /// <summary>
        /// The form types
        /// </summary>
        public enum FormType
        {
            /// <summary>
            /// The unknown
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// The main
            /// </summary>
            Main = 2,

            /// <summary>
            /// The mobile
            /// </summary>
            Mobile = 5
        }

        #endregion Constants & Fields



        #region Methods

        /// <summary>
        /// Gets the customization entity meta ids.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="customizationSolutionId">The customization solution identifier.</param>
        /// <returns></returns>
        public static List<Guid> GetCustomizationEntityMetaIds(LocalPluginContext context, Guid customizationSolutionId)
        {
            // componenttype 1 limits the rows to entity components, whose objectid is the entity
            // metadata id. An empty solution yields an empty list.
            return context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression($"<fetch mapping='logical' version='1.0' ><entity name='solutioncomponent'><filter ><condition value='{customizationSolutionId}' attribute='solutionid' operator='eq' /><condition value='1' attribute='componenttype' operator='eq' /></filter><attribute name='objectid' /></entity></fetch>"))
                .Entities
                .Select((entity) => (Guid)entity.Attributes["objectid"])
                .ToList();
        }


        /// <summary>
        /// Gets the name of the logical.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="metadataId">The metadata identifier.</param>
        /// <returns></returns>
        public static string GetLogicalNameByMetaId(LocalPluginContext context, Guid metadataId)
        {
            // Only published metadata is read; unpublished customizations are not visible here.
            var request = new RetrieveEntityRequest()
            {
                MetadataId = metadataId,
                RetrieveAsIfPublished = false
            };

            var response = (RetrieveEntityResponse)context
                .OrganizationServiceSystem
                .Execute(request);

            return response.EntityMetadata.LogicalName;
        }

        /// <summary>
        /// Gets the metadata identifier by the logical name.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="logicalName">The logical name.</param>
        /// <returns></returns>
        public static Guid GetMetaIdByLogicalName(LocalPluginContext context, string logicalName)
        {
            var request = new RetrieveEntityRequest()
            {
                LogicalName = logicalName,
                RetrieveAsIfPublished = false
            };

            var response = (RetrieveEntityResponse)context
                .OrganizationServiceSystem
                .Execute(request);

            // Callers get Guid.Empty rather than null when the metadata carries no id.
            return response.EntityMetadata.MetadataId ?? Guid.Empty;
        }



        /// <summary>
        /// Gets the localized label.
        /// </summary>
        /// <param name="label">The label.</param>
        /// <param name="lcid">The LCID.</param>
        /// <returns></returns>
        public static string GetLocalizedLabel(Label label, int lcid)
        {
            // An exact LCID match wins; otherwise the user's localized label is used, and
            // string.Empty when there is none.
            foreach (LocalizedLabel localLabel in label.LocalizedLabels)
            {
                if (localLabel.LanguageCode == lcid)
                {
                    return localLabel.Label;
                }
            }

            if (label.UserLocalizedLabel == null)
            {
                return string.Empty;
            }

            return label.UserLocalizedLabel.Label;
        }

        /// <summary>
        /// Removes the duplicate.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="searchElement">The search element.</param>
        public static void RemoveDuplicate(XElement source, XElement searchElement)
        {
            RemoveDuplicate(source, searchElement, "Id");
        }

        /// <summary>
        /// Removes the duplicate.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="searchElement">The search element.</param>
        /// <param name="idAttribute">The Attribute containing the Id.</param>
        public static void RemoveDuplicate(XElement source, XElement searchElement, string idAttribute)
        {
            // Nothing in the source matches the element name, so there is nothing to remove.
            if (!source.Descendants(searchElement.Name).Any())
            {
                return;
            }

            XAttribute searchIdNode = searchElement.Attribute(idAttribute);

            // Without an id on the search element no match is possible, and the source stays
            // unchanged.
            if (searchIdNode == null)
            {
                return;
            }

            // Finds all descendants. If an attribute exists, search if the attribute FieldName has the same value as the field. If so, remove the node from the source.
            source.Descendants(searchElement.Name).Where(
                (descendant) =>
                {
                    // Descendants lacking the id attribute are kept, and the comparison is exact
                    // and case-sensitive. If searchElement itself lies inside source, it is
                    // removed as well. The matches are collected before removal, so detaching them
                    // does not disturb the query.
                    XAttribute idNode = descendant.Attribute(idAttribute);
                    return (idNode != null) && (idNode.Value == searchIdNode.Value);
                }).Remove();
        }

        /// <summary>
        /// Gets the user LCID.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static int GetUserLcid(LocalPluginContext context)
        {
            // Inside a plugin the calling user is used; outside the pipeline, WhoAmI on the user
            // service supplies the id.
            Guid userId = context.PluginExecutionContext != null ?
                context.PluginExecutionContext.UserId :
                ((WhoAmIResponse)context.OrganizationService.Execute(new WhoAmIRequest())).UserId;

            EntityCollection col = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression($"<fetch mapping='logical' version='1.0' ><entity name='usersettings'><attribute name='localeid' /><filter ><condition value='{userId}' attribute='systemuserid' operator='eq' /></filter></entity></fetch>"));

            // Users without a usersettings row fall back to 1033 (English, United States).
            return (col.Entities.Count > 0) ?
                (int)col.Entities[0].Attributes["localeid"] :
                1033;
        }

        /// <summary>
        /// Gets the system forms.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="objectTypeCode">The object type code.</param>
        /// <returns></returns>
        public static Dictionary<Guid, SystemForm> GetSystemForms(LocalPluginContext context, int objectTypeCode)
        {
            Dictionary<Guid, SystemForm> output = new Dictionary<Guid, SystemForm>();

            // The fetch requests only main forms for the given object type code.
            string fetchXml =
                $"<fetch mapping='logical' version='1.0' ><entity name='systemform'><all-attributes /><filter ><condition value='{objectTypeCode}' attribute='objecttypecode' operator='eq' /><condition attribute='type' operator='in' ><value >{(int)FormType.Main}</value></condition></filter></entity></fetch>";

            EntityCollection records = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetchXml));

            foreach (Entity record in records.Entities)
            {
                Guid formId = Guid.Empty;

                if (record.Contains("formid"))
                {
                    formId = (Guid)record["formid"];
                }

                XElement formXml = null;

                if (record.Contains("formxml"))
                {
                    // Malformed form XML throws here and aborts the whole retrieval.
                    formXml = XElement.Parse((string)record["formxml"]);
                }

                // Mobile : 5
                // Main : 2
                FormType formType = FormType.Unknown;

                if (record.Contains("type"))
                {
                    formType = (FormType)((OptionSetValue)record["type"]).Value;
                }

                // Records without an id or form XML are skipped.
                if (formId != Guid.Empty && formXml != null)
                {
                    if (formType == FormType.Main)
                    {
                        output.Add(formId, new SystemForm { FormId = formId, FormType = formType, FormXml = formXml });
                    }
                    else if (formType == FormType.Mobile)
                    {
                        output.Add(formId, new SystemForm { FormId = formId, FormType = formType, FormXml = formXml });
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Gets the deployment type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static DeploymentType GetDeploymentType(LocalPluginContext context)
        {
            Regex regex = new Regex("[^,]*", RegexOptions.IgnoreCase);
            // The pattern stops at the first comma, so the simple assembly name is taken from the
            // full name; "Name, Culture=neutral, ..." gives "Name".
            string assemblyName = regex.Match(Assembly.GetExecutingAssembly().FullName).Value;

            // Query informations
            EntityCollection col = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression($"<fetch mapping='logical' version='1.0' ><entity name='pluginassembly'><filter ><condition value='{assemblyName}' attribute='name' operator='eq' /></filter><attribute name='isolationmode' /></entity></fetch>"));

            // Only the first matching registration counts. An isolationmode of 1 maps to
            // OnPremise; any other value, a missing attribute or no registration at all yields
            // Online.
            if (col.Entities.Count > 0 && col.Entities.First().Contains("isolationmode"))
            {
                return ((OptionSetValue)col.Entities.First()["isolationmode"]).Value != 1
                    ? DeploymentType.Online
                    : DeploymentType.OnPremise;
            }

            return DeploymentType.Online;
        }

        /// <summary>
        /// Returns the text through the CRM pipeline.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static void ReturnText(string text, IPluginExecutionContext context)
        {
            // This expects a pipeline whose output parameters hold a BusinessEntityCollection; the
            // cast fails otherwise.
            EntityCollection records = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];

            if (records.Entities.Count == 0)
            {
                // An empty result gets a placeholder record of the primary entity so the text has
                // a record to travel on.
                records.Entities.Add(new Entity(context.PrimaryEntityName));
            }

            // Add rejects an existing key, so calling this twice on the same collection throws.
            records.Entities.First().Attributes.Add("donau_automation", text);
            context.OutputParameters["BusinessEntityCollection"] = records;
        }

        /// <summary>
        /// Removes the old plug in.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="assemblyName">Name of the assembly.</param>
        public static void RemoveOldPlugIn(LocalPluginContext context, string assemblyName, bool keepLatest)
        {
            // Minimal einer der ersten Build
            Version lowestVersion = new Version(5, 0);

            // With keepLatest, the newest registered major.minor becomes the cutoff. If no
            // assembly of that name exists, or it lacks major or minor, the method returns without
            // deleting anything. Without keepLatest no version filter is added, and every assembly
            // of that name is removed.
            if (keepLatest)
            {
                // Finde die aktuelle Version heraus.
                EntityCollection currentPlugIn = context.OrganizationService.RetrieveMultiple(new FetchExpression($"<fetch mapping='logical' version='1.0' count='1' page='1' aggregate='false' distinct='0'><entity name='pluginassembly'><attribute name='major' /><attribute name='minor' /><filter ><condition value='{SecurityElement.Escape(assemblyName)}' attribute='name' operator='eq' /></filter><order descending='1' attribute='major' /><order descending='1' attribute='minor' /></entity></fetch>"));

                if (currentPlugIn.Entities.Count > 0)
                {
                    Entity entity = currentPlugIn.Entities.First();

                    if (entity.Contains("major") && entity.Contains("minor"))
                    {
                        // Example: if the newest version is 7.3, the filter deletes 6.x and 7.0
                        // through 7.2 and keeps every 7.3 registration, since build and revision
                        // are not compared.
                        lowestVersion = new Version((int)entity["major"], (int)entity["minor"]);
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
            }

            // Hole alle alten Plug Ins
            EntityCollection assemblies = context.OrganizationService.RetrieveMultiple(new FetchExpression($"<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'><entity name='pluginassembly'><attribute name='pluginassemblyid' /><filter ><condition value='{SecurityElement.Escape(assemblyName)}' attribute='name' operator='eq' />{(keepLatest ? $"<filter type='or' ><condition value='{lowestVersion.Major}' attribute='major' operator='lt' /><filter ><condition value='{lowestVersion.Major}' attribute='major' operator='eq' /><condition value='{lowestVersion.Minor}' attribute='minor' operator='lt' /></filter></filter>" : string.Empty)}</filter><link-entity name='plugintype' link-type='outer' from='pluginassemblyid' to='pluginassemblyid'><link-entity name='sdkmessageprocessingstep' link-type='outer' from='plugintypeid' to='plugintypeid' alias='Step'><attribute name='sdkmessageprocessingstepid' /><link-entity name='sdkmessageprocessingstepimage' link-type='outer' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' alias='Image'><attribute name='sdkmessageprocessingstepimageid' /></link-entity></link-entity></link-entity></entity></fetch>"));

            // The outer joins return one row per assembly, step and image combination, so images
            // are deleted first, then steps, then assemblies, always children before the records
            // that own them. Rows that have no image or step lack the aliased column and are
            // filtered out. Only the first 5000 rows of the fetch are processed.
            foreach (Entity assembly in assemblies.Entities.Where(assembly => assembly.Contains("Image.sdkmessageprocessingstepimageid")))
            {
                context.OrganizationService.Delete("sdkmessageprocessingstepimage", (Guid)((AliasedValue)assembly["Image.sdkmessageprocessingstepimageid"]).Value);
            }

            // A step with several images appears in several rows, hence Distinct before deleting.
            foreach (Guid stepId in assemblies.Entities.Where(assembly => assembly.Contains("Step.sdkmessageprocessingstepid")).Select(assembly => (Guid)((AliasedValue)assembly["Step.sdkmessageprocessingstepid"]).Value).Distinct())
            {
                context.OrganizationService.Delete("sdkmessageprocessingstep", stepId);
            }

            // An assembly repeats once per joined step and image row, so Distinct deletes each id
            // only once.
            foreach (Guid assemblyId in assemblies.Entities.Where(assembly => assembly.Contains("pluginassemblyid")).Select(assembly => (Guid)assembly["pluginassemblyid"]).Distinct())
            {
                context.OrganizationService.Delete("pluginassembly", assemblyId);
            }
        }

        /// <summary>
        /// Removes the old step.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="stepName">Name of the step.</param>
        public static void RemoveOldStep(LocalPluginContext context, string stepName)
        {
            // Hole alle alten Steps
            EntityCollection steps = context.OrganizationService.RetrieveMultiple(new FetchExpression($"<fetch mapping='logical' version='1.0' count='5000' page='1' aggregate='false' distinct='0'><entity name='sdkmessageprocessingstep'><attribute name='sdkmessageprocessingstepid' /><filter ><condition value='{SecurityElement.Escape(stepName)}' attribute='name' operator='eq' /></filter><link-entity name='sdkmessageprocessingstepimage' link-type='outer' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' alias='Image'><attribute name='sdkmessageprocessingstepimageid' /></link-entity></entity></fetch>"));

            // Images go first, then the distinct step ids, because a step with several images
            // appears once per image row. Only the first 5000 rows of the fetch are processed.
            foreach (Entity step in steps.Entities.Where(step => step.Contains("Image.sdkmessageprocessingstepimageid")))
            {
                context.OrganizationService.Delete("sdkmessageprocessingstepimage", (Guid)((AliasedValue)step["Image.sdkmessageprocessingstepimageid"]).Value);
            }

            foreach (Guid stepId in steps.Entities.Where(step => step.Contains("sdkmessageprocessingstepid")).Select(step => (Guid)step["sdkmessageprocessingstepid"]).Distinct())
            {
                context.OrganizationService.Delete("sdkmessageprocessingstep", stepId);
            }
        }

        /// <summary>
        /// Removes the old image.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="imageName">Name of the image.</param>
        public static void RemoveOldImage(LocalPluginContext context, string imageName)
        {
            // Hole alle alten Images
            EntityCollection images = context.OrganizationService.RetrieveMultiple(new FetchExpression($"<fetch mapping='logical' version='1.0' count='5000' page='1' aggregate='false' distinct='0'><entity name='sdkmessageprocessingstepimage'><attribute name='sdkmessageprocessingstepimageid' /><filter ><condition value='{SecurityElement.Escape(imageName)}' attribute='name' operator='eq' /></filter></entity></fetch>"));

            // Every image with exactly this name is deleted, up to the 5000 rows the fetch
            // returns.
            foreach (Entity image in images.Entities.Where(image => image.Contains("sdkmessageprocessingstepimageid")))
            {
                context.OrganizationService.Delete("sdkmessageprocessingstepimage", (Guid)image["sdkmessageprocessingstepimageid"]);
            }
        }

        /// <summary>
        /// Gets the CRM version.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static InterfaceVersion GetCrmVersion(LocalPluginContext context)
        {
            RetrieveVersionRequest request = new RetrieveVersionRequest();
            RetrieveVersionResponse response = (RetrieveVersionResponse)context.OrganizationService.Execute(request);

            return new InterfaceVersion(response.Version);
        }

        #endregion Methods



        #region Nested Types, Delegates, Events

        /// <summary>
        /// Class for the printform identification.
        /// </summary>
        public class SystemForm
        {
            #region Constants & Fields

            /// <summary>
            /// Gets or sets the form id.
            /// </summary>
            /// <value>
            /// The form id.
            /// </value>
            public Guid FormId { get; set; }

            /// <summary>
            /// Gets or sets the form XML.
            /// </summary>
            /// <value>
            /// The form XML.
            /// </value>
            public XElement FormXml { get; set; }

            /// <summary>
            /// Gets or sets the type of the form.
            /// </summary>
            /// <value> The type of the form.
            /// </value>
            public FormType FormType { get; set; }

            #endregion Constants & Fields
        }

        /// <summary>
        /// Inverted InterfaceVersion-Comparer
        /// </summary>
        public class InvertedInterfaceVersionComparer : IComparer<InterfaceVersion>
        {
            #region Methods

            /// <summary>
            /// inverts the result of the normal comparison method to sort descending
            /// </summary>
            /// <param name="x">The first version to compare.</param>
            /// <param name="y">The second version to compare.</param>
            /// <returns>
            /// Value  Condition   Less than zero - <paramref name="x" /> is less than <paramref name="y" />.   Zero - <paramref name="x" /> equals <paramref name="y" />.   Greater than zero - <paramref name="x" /> is greater than <paramref name="y" />.
            /// </returns>
            public int Compare(InterfaceVersion x, InterfaceVersion y)
            {
                // Negating the comparison sorts the highest version first. x must not be null
                // because its CompareTo is called.
                return -1 * x.CompareTo(y);
            }

            #endregion Methods
        }

        #endregion Nested Types, Delegates, Events
    }
}
