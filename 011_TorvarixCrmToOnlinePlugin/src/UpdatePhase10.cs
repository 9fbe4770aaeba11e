/*
 * Takes one related record out of the Target entity of the running message, where the record's id
 * equals the GUID in the unsecure configuration. It stores that record and a reference to the
 * Target in the context's shared variables, then removes the matching relationship from the
 * Target's related entities.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace Torvarix.CrmToOnline.Plugin
{
    public class UpdatePhase10 : IPlugin
    {
        private readonly string _unsecureConfiguration;

        public UpdatePhase10(string unsecureConfiguration, string secureConfiguration)
        {
            _unsecureConfiguration = unsecureConfiguration;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var createdonEntity = new Entity();
            Relationship createdonRelationship = null;

            foreach (var item in ((Entity)context.InputParameters["Target"]).RelatedEntities)
            {
                // The configuration is parsed on every loop pass; text that is not a GUID makes
                // the Guid constructor throw.
                var id = new Guid(_unsecureConfiguration);
                // Only the first entity of each relationship is compared, and if several
                // relationships match, the last one found wins.
                if (item.Value.Entities[0].Id == id)
                {
                    createdonEntity = item.Value.Entities[0];
                    createdonRelationship = item.Key;
                }
            }

            // With no match, both the Target and the shared variables stay unchanged.
            if (createdonRelationship == null) return;

            context.SharedVariables.Add("donau_createdonEntity", createdonEntity);
            context.SharedVariables.Add("donau_createdOnTarget", ((Entity)context.InputParameters["Target"]).ToEntityReference());

            ((Entity)context.InputParameters["Target"]).RelatedEntities.Remove(createdonRelationship);
        }
    }
}
