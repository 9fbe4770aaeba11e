/*
 * Named configuration node in a tree, holding an id and an untyped value, with lookups over its
 * direct children by exact, case-sensitive name.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    public class ConfigurationEntry : TreeNode
    {
       public Guid Id { get; set; }

        public string Name { get; set; }

        public object Value { get; set; }

        public ConfigurationEntry GetSingleChildByName(string name)
        {
            // Returns the first matching child or null; Cast throws if any child is not a
            // ConfigurationEntry.
            return Children.Cast<ConfigurationEntry>().FirstOrDefault(child => child.Name == name);
        }

        public Collection<ConfigurationEntry> GetChildrenByName(string name)
        {
            // Gives an empty collection, not null, when no child matches.
            return new Collection<ConfigurationEntry>(Children.Cast<ConfigurationEntry>().Where(child => child.Name == name).ToList());
        }
    }
}
