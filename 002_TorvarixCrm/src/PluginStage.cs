namespace Torvarix.Crm
{
    /// <summary>
    /// The pipeline stage of a plug-in step, as the execution context numbers it.
    /// </summary>
    public enum PluginStage
    {
        Prevalidation = 10,
        Preoperation = 20,
        Mainoperation = 30,
        Postoperation = 40,
    }
}
