/*
 * Static helpers for Dynamics CRM plugins that read attributes from several entities in order of
 * priority, choose localized labels, find the calling user's locale, the deployment type and the
 * server version, and write text into a retrieve result. They also unregister older plugin
 * assemblies or named steps along with their images. All queries and deletions go through the
 * system organization service; only the WhoAmI fallback uses the user service. Deletions always
 * remove images first, then steps, then assemblies, so children go before their parents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    public static class Tools
    {
        /// <summary>
        /// Entities are searched in the given order and null entries are skipped, so the first
        /// entity that holds the attribute wins. If none holds it, default(T) is returned, which
        /// looks the same as a stored default value; use TryGetAttributeValue when that difference
        /// matters.
        /// </summary>
        public static T GetAttributevalue<T>(string attributeName, params Entity[] entities)
        {
            foreach (var entity in entities)
            {
                if (entity != null && entity.TryGetValue(attributeName, out T variable))
                    return variable;
            }

            return default;
        }

        /// <summary>
        /// Uses the same order as GetAttributevalue, e.g. (name, out v, target, preImage) yields
        /// target's value when target has it, otherwise preImage's, otherwise false with v set to
        /// default.
        /// </summary>
        public static bool TryGetAttributeValue<T>(string attributeName, out T value, params Entity[] entities)
        {
            foreach (var entity in entities)
            {
                if (entity == null || !entity.TryGetValue(attributeName, out T variable))
                    continue;

                value = variable;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// A null source or a missing attribute leaves the target untouched; an attribute that is
        /// present with a null value is still copied over the target's value.
        /// </summary>
        public static void CopyIfAvailable(Entity targetEntity, string targetAttribute, Entity sourceEntity, string sourceAttribute)
        {
            if (!(sourceEntity?.Contains(sourceAttribute) ?? false))
                return;

            targetEntity[targetAttribute] = sourceEntity[sourceAttribute];
        }

        /// <summary>
        /// An exact LanguageCode match wins; otherwise the user-localized label is used, and an
        /// empty string is returned when that is also null. The label itself must not be null.
        /// </summary>
        public static string GetLocalizedLabel(Label label, int lcid)
        {
            foreach (var localizedLabel in label.LocalizedLabels)
            {
                if (localizedLabel.LanguageCode == lcid)
                    return localizedLabel.Label;
            }

            return label.UserLocalizedLabel != null ? label.UserLocalizedLabel.Label : string.Empty;
        }

        /// <summary>
        /// Reverses the natural InterfaceVersion order so a sort puts the newest version first, and
        /// nulls go after every non-null value.
        /// </summary>
        public class InvertedInterfaceVersionComparer : IComparer<InterfaceVersion>
        {
            public int Compare(InterfaceVersion x, InterfaceVersion y)
            {
                if (x == null)
                    return 1;
                if (y == null)
                    return -1;

                return -1 * x.CompareTo(y);
            }
        }

        /// <summary>
        /// Without a plugin execution context the user id comes from a WhoAmI call on the user
        /// service. If the user has no usersettings row, the result falls back to 1033.
        /// </summary>
        public static int GetUserLcid(PluginContext context)
        {
            // Get Guid of current user
            Guid userId;
            if (context.PluginExecutionContext != null)
            {
                userId = context.PluginExecutionContext.UserId;
            }
            else
            {
                var res = (WhoAmIResponse) context.OrganizationServiceUser.Execute(new WhoAmIRequest());
                userId = res.UserId;
            }

            // The id is a Guid, so interpolating it into the FetchXML needs no escaping.
            var userSettings = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression(
                    "<fetch mapping='logical' version='1.0' ><entity name='usersettings'><attribute name='localeid' />" +
                    $"<filter ><condition value='{userId}' attribute='systemuserid' operator='eq' /></filter></entity></fetch>"));
            if (userSettings.Entities.Count > 0)
                return (int)userSettings.Entities[0].Attributes["localeid"];

            return 1033;
        }

        public static DeploymentType GetDeploymentType(PluginContext context)
        {
            Regex assemblyRegex = new Regex(@"[^,]*", RegexOptions.IgnoreCase);
            string assemblyName = assemblyRegex.Match(Assembly.GetExecutingAssembly().FullName).Value;

            EntityCollection assemblies = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression(
                    "<fetch mapping='logical' version='1.0' ><entity name='pluginassembly'>" +
                    $"<filter ><condition value='{assemblyName}' attribute='name' operator='eq' /></filter>" +
                    "<attribute name='isolationmode' /></entity></fetch>"));
            // Isolation mode None means OnPremises; a sandboxed registration, no registration or
            // no isolationmode value all give Online.
            if (assemblies.Entities.Count > 0 && assemblies.Entities.First().Contains("isolationmode"))
            {
                return ((OptionSetValue) assemblies.Entities.First()["isolationmode"]).Value == (int)PluginIsolationMode.None
                    ? DeploymentType.OnPremises
                    : DeploymentType.Online;
            }

            return DeploymentType.Online;
        }

        /// <summary>
        /// Expects the BusinessEntityCollection output parameter of a retrieve message. When the
        /// collection is empty, an empty record of the primary entity type is added first, so the
        /// text always lands on the first entity.
        /// </summary>
        public static void ReturnText(string text, IPluginExecutionContext context)
        {
            EntityCollection ret = (EntityCollection) context.OutputParameters["BusinessEntityCollection"];
            if (ret.Entities.Count == 0)
            {
                ret.Entities.Add(new Entity(context.PrimaryEntityName));
            }

            ret.Entities.First().Attributes.Add("donau_automation", text);
            context.OutputParameters["BusinessEntityCollection"] = ret;
        }

        /// <summary>
        /// Without keepLatest, every registered assembly with this name is removed. With
        /// keepLatest, only those strictly older than the highest major.minor are removed: if the
        /// highest is 3.2, then 2.9 and 3.1 go, and every 3.2 registration stays.
        /// </summary>
        public static void RemoveOldPlugIn(PluginContext context, string assemblyName, bool keepLatest)
        {
            // The name is XML-escaped because it is placed inside a FetchXML attribute value.
            string escapedAssemblyName = System.Security.SecurityElement.Escape(assemblyName);
            // This initial value never reaches a query: with keepLatest it is replaced by the
            // found version, and without it the version filter is left out.
            Version maxVersion = new Version(5, 0);
            if (keepLatest)
            {
                EntityCollection assemblies = context.OrganizationServiceSystem.RetrieveMultiple(
                    new FetchExpression(
                        "<fetch mapping='logical' version='1.0' count='1' page='1' aggregate='false' distinct='0'><entity name='pluginassembly'>" +
                        "<attribute name='major' /><attribute name='minor' />" + $"<filter ><condition value='{escapedAssemblyName}' attribute='name' operator='eq' /></filter>" +
                        "<order descending='1' attribute='major' /><order descending='1' attribute='minor' /></entity></fetch>"));
                // If no assembly is found, or major/minor are missing, nothing is deleted, because
                // the cutoff version would be unknown.
                if (assemblies.Entities.Count > 0)
                {
                    Entity maxVersionEntity = assemblies.Entities.First();
                    if (maxVersionEntity.Contains("major") && maxVersionEntity.Contains("minor"))
                    {
                        maxVersion = new Version((int) maxVersionEntity["major"],
                            (int) maxVersionEntity["minor"]);
                    }
                    else
                        return;
                }
                else
                    return;
            }

            // The outer joins yield one row per image, or a single row per step, type or assembly
            // that has none beneath it. Step and image ids come back as AliasedValue under the
            // Step. and Image. prefixes. Only one page of up to 5000 rows is read.
            EntityCollection oldAssemblies = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression(
                    "<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'>" +
                    "<entity name='pluginassembly'><attribute name='pluginassemblyid' />" +
                    "<filter ><condition value='" + escapedAssemblyName + "' attribute='name' operator='eq' />" +
                    (keepLatest
                        ? "<filter type='or' ><condition value='" + maxVersion.Major +
                          "' attribute='major' operator='lt' />" +
                          "<filter ><condition value='" + maxVersion.Major +
                          "' attribute='major' operator='eq' /><condition value='" + maxVersion.Minor +
                          "' attribute='minor' operator='lt' /></filter></filter>"
                        : string.Empty) +
                    "</filter><link-entity name='plugintype' link-type='outer' from='pluginassemblyid' to='pluginassemblyid'>" +
                    "<link-entity name='sdkmessageprocessingstep' link-type='outer' from='plugintypeid' to='plugintypeid' alias='Step'>" +
                    "<attribute name='sdkmessageprocessingstepid' /><link-entity name='sdkmessageprocessingstepimage' link-type='outer' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' alias='Image'>" +
                    "<attribute name='sdkmessageprocessingstepimageid' /></link-entity></link-entity></link-entity></entity></fetch>"));


            //Steps löschen
            foreach (Entity assembly in oldAssemblies.Entities.Where(assembly =>
                assembly.Contains("Image.sdkmessageprocessingstepimageid")))
            {
                // Images are deleted before their steps, and steps before their assemblies, so
                // each child goes before its parent.
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstepimage",
                    (Guid) ((AliasedValue) assembly["Image.sdkmessageprocessingstepimageid"]).Value);
            }

            // The outer joins return one row per image, so a step with several images appears
            // several times here; each id is deleted once.
            foreach (Guid stepId in oldAssemblies.Entities.Where(assembly =>
                assembly.Contains("Step.sdkmessageprocessingstepid"))
                .Select(assembly => (Guid) ((AliasedValue) assembly["Step.sdkmessageprocessingstepid"]).Value).Distinct())
            {
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstep", stepId);
            }

            // Distinct is needed because the joins repeat an assembly on every row of its steps
            // and images.
            foreach (Guid assemblyId in oldAssemblies.Entities.Where(assembly =>
                assembly.Contains("pluginassemblyid")).Select(assembly => (Guid) assembly["pluginassemblyid"]).Distinct())
            {
                context.OrganizationServiceSystem.Delete("pluginassembly", assemblyId);
            }
        }

        /// <summary>
        /// Removes every step with exactly this name. Its images are removed first, and step ids
        /// are deduplicated because the image join repeats a step once per image.
        /// </summary>
        public static void RemoveOldStep(PluginContext context, string stepName)
        {
            EntityCollection steps = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression(
                    "<fetch mapping='logical' version='1.0' count='5000' page='1' aggregate='false' distinct='0'>" +
                    "<entity name='sdkmessageprocessingstep'><attribute name='sdkmessageprocessingstepid' />" +
                    "<filter ><condition value='" + System.Security.SecurityElement.Escape(stepName) + "' attribute='name' operator='eq' /></filter>" +
                    "<link-entity name='sdkmessageprocessingstepimage' link-type='outer' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' alias='Image'>" +
                    "<attribute name='sdkmessageprocessingstepimageid' /></link-entity></entity></fetch>"));

            foreach (Entity step in steps.Entities.Where(step => step.Contains("Image.sdkmessageprocessingstepimageid")))
            {
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstepimage",
                    (Guid) ((AliasedValue) step["Image.sdkmessageprocessingstepimageid"]).Value);
            }

            foreach (Guid stepId in steps.Entities.Where(step => step.Contains("sdkmessageprocessingstepid"))
                .Select(step => (Guid) step["sdkmessageprocessingstepid"]).Distinct())
            {
                context.OrganizationServiceSystem.Delete("sdkmessageprocessingstep", stepId);
            }
        }

        /// <summary>
        /// Wraps the server version string returned by RetrieveVersionRequest in an
        /// InterfaceVersion.
        /// </summary>
        public static InterfaceVersion GetCrmVersion(PluginContext context)
        {
            return new InterfaceVersion(((RetrieveVersionResponse) context.OrganizationServiceSystem
                .Execute(new RetrieveVersionRequest())).Version);
        }
    }
}
