/*
 * Copies attributes stashed by UpdatePhase10 under the keys donau_createdonEntity and
 * donau_createdOnTarget onto the Target entity, looking first in the parent context's shared
 * variables and then in its own. A stash is applied only when its stored reference has the
 * Target's logical name and id. Otherwise, for entity names listed in the unsecure configuration,
 * it reads the record's stored modifiedon and modifiedby values and writes them onto the Target.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.CrmToOnline.Plugin
{
    public class UpdatePhase20 : IPlugin
    {
        private readonly string _allowedEntities;

        public UpdatePhase20(string unsecureConfiguration, string secureConfiguration)
        {
            _allowedEntities = unsecureConfiguration;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                var targetEntity = (Entity)context.InputParameters["Target"];

                // The parent context is checked first, and a match there returns before this
                // execution's own shared variables are read.
                if (context.ParentContext.SharedVariables.ContainsKey("donau_createdonEntity") && context.ParentContext.SharedVariables.ContainsKey("donau_createdOnTarget"))
                {
                    var target = context.ParentContext.SharedVariables["donau_createdOnTarget"] as EntityReference;

                    if (target != null && targetEntity.LogicalName == target.LogicalName && targetEntity.Id == target.Id)
                    {
                        // On an update message the state and status columns are dropped from the
                        // Target. The message name is compared case-insensitively through ToLower.
                        if (context.MessageName.ToLower() == "update")
                        {
                            new[] { "statecode", "statuscode" }.Where(targetEntity.Contains).ToList().ForEach(s => targetEntity.Attributes.Remove(s));
                        }

                        var createdonentity = (Entity)context.ParentContext.SharedVariables["donau_createdonEntity"];

                        foreach (var item in createdonentity.Attributes)
                        {
                            // Every stashed attribute except systemuserid is written to the
                            // Target, replacing any value the Target already held for that key.
                            if (item.Key == "systemuserid") continue;
                            targetEntity[item.Key] = item.Value;
                        }

                        return;
                    }
                }

                // Same steps as the parent-context branch, for a stash placed in this execution's
                // own shared variables.
                if (context.SharedVariables.ContainsKey("donau_createdonEntity") && context.SharedVariables.ContainsKey("donau_createdOnTarget"))
                {
                    var target = context.SharedVariables["donau_createdOnTarget"] as EntityReference;

                    if (target != null && targetEntity.LogicalName == target.LogicalName && targetEntity.Id == target.Id)
                    {
                        if (context.MessageName.ToLower() == "update")
                        {
                            new[] { "statecode", "statuscode" }.Where(targetEntity.Contains).ToList().ForEach(s => targetEntity.Attributes.Remove(s));
                        }

                        var createdonentity = (Entity)context.SharedVariables["donau_createdonEntity"];

                        foreach (var item in createdonentity.Attributes)
                        {
                            if (item.Key == "systemuserid") continue;
                            targetEntity[item.Key] = item.Value;
                        }

                        return;
                    }
                }


                // The configuration is split on commas without trimming. So "account,contact"
                // matches contact, but "account, contact" yields " contact", which does not match.
                if (_allowedEntities.Split(',').Contains(context.PrimaryEntityName))
                {
                    var service = ((IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null);
                    // The Target is given the modification columns already saved on the record. A
                    // column missing from the retrieved record leaves the Target's own value as it
                    // is.
                    var entityModificationAttributes = service.Retrieve(targetEntity.LogicalName, targetEntity.Id, new ColumnSet("modifiedon", "modifiedby"));
                    if (entityModificationAttributes.Contains("modifiedon"))
                    {
                        targetEntity["modifiedon"] = entityModificationAttributes["modifiedon"];
                    }
                    if (entityModificationAttributes.Contains("modifiedby"))
                    {
                        targetEntity["modifiedby"] = entityModificationAttributes["modifiedby"];
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
