using System;

namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    /// <summary>
    /// What a trace entry is about; the configuration entry TracingCategories selects the ones
    /// that are written.
    /// </summary>
    [Flags]
    public enum TracingCategories
    {
        None = 0,
        Parameters = 1,
        Values = 2,
        Timing = 4,
        Results = 8,
        Controllflow = 16,
        Licence = 32
    }

    /// <summary>
    /// The options of donau_entrytype of an event-log record.
    /// </summary>
    public enum EventLogEntryType
    {
        Error = 946410000,
        Warning = 946410001,
        Information = 946410002
    }

    /// <summary>
    /// The licence types, as the type element of a licence names them.
    /// </summary>
    public enum LicenseType
    {
        None = -1,
        Demo = 0,
        Enterprise = 11
    }

    /// <summary>
    /// How a licence element is compared with the organization's value.
    /// </summary>
    public enum LicenseCheckType
    {
        Text,
        DateTime,
        Version,
        Number,
        Guid,
        IdCollection
    }

    /// <summary>
    /// The kind of a document template, as TemplateDocument traces it.
    /// </summary>
    public enum TemplateType
    {
    }
}
