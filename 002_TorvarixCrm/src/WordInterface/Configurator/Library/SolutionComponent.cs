namespace Torvarix.Crm.WordInterface.Configurator.Library
{
    /// <summary>
    /// The solution component of the organization service.
    /// </summary>
    internal static class SolutionComponent
    {
        /// <summary>
        /// The values of its componenttype.
        /// </summary>
        public enum ComponentTypes
        {
            Entity = 1,
        }
    }
}
