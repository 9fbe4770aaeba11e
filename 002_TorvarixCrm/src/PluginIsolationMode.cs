namespace Torvarix.Crm
{
    /// <summary>
    /// The isolation mode of a plug-in assembly, as the execution context numbers it.
    /// </summary>
    public enum PluginIsolationMode
    {
        None = 1,
        Sandbox = 2,
    }
}
