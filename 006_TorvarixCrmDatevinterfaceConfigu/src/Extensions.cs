/*
 * Adds extension methods that shorten common organization service calls and read typed attribute
 * values from entities.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    /// <summary>
    /// Usefull extensions for working with entities
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Builds a reference to the record the plug-in runs on from the context's primary entity
        /// name and id.
        /// </summary>
        public static EntityReference GetPrimaryEntityReference(this IPluginExecutionContext context)
        {
            return new EntityReference(context.PrimaryEntityName, context.PrimaryEntityId);
        }

        /// <summary>
        /// Returns false when the attribute is missing or holds another type, and true with
        /// default(T) when it is present but null. An AliasedValue from a linked entity is
        /// unwrapped first. An aliased int read as int succeeds, while the same value read as
        /// decimal returns false and leaves value at 0.
        /// </summary>
        public static bool TryGetValue<T>(this Entity entity, string attributeName, out T value)
        {
            value = default(T);

            //check existence
            if (!entity.Contains(attributeName))
                return false;

            object readValue = entity[attributeName];

            //check against genrally possible null
            if (readValue == null)
                return true;

            // handle possible aliased values
            if (readValue is AliasedValue aliasedValue)
            {
                if (aliasedValue.Value is T innerOutValue)
                {
                    value = innerOutValue;
                    return true;
                }

                return false;
            }

            //check straight match
            if (readValue is T outValue)
            {
                value = outValue;
                return true;
            }

            return false;
        }

        public static EntityCollection Fetch(this IOrganizationService crmService, string fetchXml)
        {
            return crmService.RetrieveMultiple(new FetchExpression(fetchXml));
        }

        /// <summary>
        /// These overloads take the logical name and id from the reference or entity.
        /// </summary>
        public static void Delete(this IOrganizationService crmService, EntityReference record)
        {
            crmService.Delete(record.LogicalName, record.Id);
        }
        
        public static void Delete(this IOrganizationService crmService, Entity record)
        {
            crmService.Delete(record.LogicalName, record.Id);
        }
        
        public static Entity Retrieve(this IOrganizationService crmService, EntityReference record, ColumnSet columnSet)
        {
            return crmService.Retrieve(record.LogicalName, record.Id, columnSet);
        }
        
        /// <summary>
        /// Only the named columns are retrieved; passing no names gives an empty column set.
        /// </summary>
        public static Entity Retrieve(this IOrganizationService crmService, EntityReference record, params string[] columns)
        {
            return crmService.Retrieve(record.LogicalName, record.Id, new ColumnSet(columns));
        }
    }
}
