/*
 * Value struct carrying an entity name with its old and new alias.
 */
namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    public  struct AliasUpdate
    {
        public string EntityName { get; set; }

        public string OldAlias { get; set; }

        public string NewAlias { get; set; }
    }
}
