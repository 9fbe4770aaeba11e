namespace Torvarix.Crm
{
    /// <summary>
    /// The options of donau_datatype_opt: which value field of a configuration row holds its value.
    /// </summary>
    public enum ConfigurationValueType
    {
        String = 946410000,
        Integer = 946410001,
        Double = 946410002,
        Decimal = 946410003,
        Boolean = 946410004,
        DateTime = 946410005,
        Lookup = 946410006,
    }
}
