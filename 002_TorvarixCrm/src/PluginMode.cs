namespace Torvarix.Crm
{
    /// <summary>
    /// The execution mode of a plug-in step, as the execution context numbers it.
    /// </summary>
    public enum PluginMode
    {
        Synchronous = 0,
        Asynchronous = 1,
    }
}
