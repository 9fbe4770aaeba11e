using System;

namespace Torvarix.Crm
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
        Error = 8,
        All = Parameters | Values | Timing | Error,
    }
}
