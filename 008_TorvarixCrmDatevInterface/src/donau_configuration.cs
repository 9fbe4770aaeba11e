/*
 * Early-bound view of a configuration record whose properties read attributes under their own
 * names through nameof, so a property and the attribute it reads must keep the same name. An
 * attribute missing from the retrieved record reads as null. The record holds one typed value
 * field per kind of value, and nothing here picks among them.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace Torvarix.Crm.DatevInterface
{
    /// <summary>
    /// The configuration record (early bound), with the attributes the interface reads.
    /// </summary>
    [EntityLogicalName("donau_configuration")]
    public class donau_configuration : Entity
    {
        /// <summary>
        /// The logical name passed to the base must match the EntityLogicalName attribute above.
        /// </summary>
        public donau_configuration() : base("donau_configuration")
        {
        }

        public OptionSetValue donau_application_opt => GetAttributeValue<OptionSetValue>(nameof(donau_application_opt));

        public OptionSetValue donau_datatype_opt => GetAttributeValue<OptionSetValue>(nameof(donau_datatype_opt));

        public string donau_name => GetAttributeValue<string>(nameof(donau_name));

        public bool? donau_value_bit => GetAttributeValue<bool?>(nameof(donau_value_bit));

        public System.DateTime? donau_value_dat => GetAttributeValue<System.DateTime?>(nameof(donau_value_dat));

        public double? donau_value_dbl => GetAttributeValue<double?>(nameof(donau_value_dbl));

        public decimal? donau_value_dec => GetAttributeValue<decimal?>(nameof(donau_value_dec));

        public int? donau_value_int => GetAttributeValue<int?>(nameof(donau_value_int));

        public string donau_value_str => GetAttributeValue<string>(nameof(donau_value_str));

        public string donau_value_lookup_id_str => GetAttributeValue<string>(nameof(donau_value_lookup_id_str));

        public string donau_value_lookup_type_str => GetAttributeValue<string>(nameof(donau_value_lookup_type_str));
    }
}
