/*
 * Extension methods over the Xrm SDK. They build a reference to the plugin's primary record, read
 * typed attributes while unwrapping AliasedValue, run FetchXML queries, and let Delete and
 * Retrieve take an EntityReference or Entity in place of a separate logical name and id.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.WordInterface.Configurator
{
    public static class Extensions
    {
        public static EntityReference GetPrimaryEntityReference(this IPluginExecutionContext context)
        {
            return new EntityReference(context.PrimaryEntityName, context.PrimaryEntityId);
        }

        /// <summary>
        /// Returns false when the attribute is absent or holds a value of another type. It returns
        /// true with the default value when the stored value is null. For example,
        /// TryGetValue&lt;int&gt; on an AliasedValue wrapping 5 sets value to 5 and returns true.
        /// </summary>
        public static bool TryGetValue<T>(this Entity entity, string attributeName, out T value)
        {
            value = default(T);

            if (!entity.Contains(attributeName))
                return false;

            var raw = entity[attributeName];
            switch (raw)
            {
                case null:
                    return true;
                case AliasedValue _:
                    var aliasedValue = raw as AliasedValue;
                    if (aliasedValue.Value is T targetValue)
                    {
                        value = targetValue;
                        return true;
                    }
                    // An AliasedValue whose inner value is not a T falls out of the switch and
                    // returns false.
                    break;
                case T _:
                    value = (T)raw;
                    return true;
            }

            return false;
        }

        public static EntityCollection Fetch(this IOrganizationService crmService, string fetchXml)
        {
            return crmService.RetrieveMultiple(new FetchExpression(fetchXml));
        }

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
        /// The given column names are wrapped in a ColumnSet, so only those attributes are
        /// requested.
        /// </summary>
        public static Entity Retrieve(this IOrganizationService crmService, EntityReference record, params string[] columns)
        {
            return crmService.Retrieve(record.LogicalName, record.Id, new ColumnSet(columns));
        }
    }
}
