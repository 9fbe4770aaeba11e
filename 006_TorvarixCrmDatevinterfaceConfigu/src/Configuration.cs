using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    public class Configuration
    {
        public Configuration(int applicationCode)
        {
            this.ApplicationCode = applicationCode;
            this.Entries = new List<ConfigurationEntry>();
        }

        public int ApplicationCode { get; }
        public List<ConfigurationEntry> Entries { get; set; }
        /// <summary>
        /// True while any entry still has unsaved changes; the save loop relies on this to
        /// terminate.
        /// </summary>
        public bool IsDirty => this.Entries.Any(item => item.IsDirty);
        
        public void LoadConfiguration(IOrganizationService crmService)
        {
            var fetchXml = $@"<fetch mapping='logical' version='1.0'>
										<entity name='donau_configuration'>
											<attribute name='donau_configurationid' />
											<attribute name='donau_datatype_opt' />
											<attribute name='donau_name' />
											<attribute name='donau_parentid' />
											<attribute name='donau_value_bit' />
											<attribute name='donau_value_dat' />
											<attribute name='donau_value_dbl' />
											<attribute name='donau_value_dec' />
											<attribute name='donau_value_int' />
											<attribute name='donau_value_lookup_id_str' />
											<attribute name='donau_value_lookup_type_str' />
											<attribute name='donau_value_str' />
											<filter type='and'>
												<condition attribute='statecode' operator='eq' value='0' />
												<condition attribute='donau_application_opt' operator='eq' value='{this.ApplicationCode}' />
											</filter>
										</entity>
									</fetch>";

            var retrieveMultiple = crmService.RetrieveMultiple(new FetchExpression(fetchXml));

            Dictionary<Guid, ConfigurationEntry> lookup = new Dictionary<Guid, ConfigurationEntry>();

            // Every entry is registered in the lookup before any parent link is set, so a child
            // can reference a parent that comes later in the result.
            foreach (var entry in retrieveMultiple.Entities)
            {
                var configuration = new ConfigurationEntry(entry);
                
                // A repeated id stops the load, because the lookup must map each id to exactly one
                // entry.
                if (lookup.ContainsKey(entry.Id)) throw new InvalidOperationException("Duplicate Configuration Entry");
                
                lookup.Add(entry.Id, configuration);

                this.Entries.Add(configuration);
            }
            
            foreach (var entry in retrieveMultiple.Entities.Where(entry => entry.Contains("donau_parentid")))
            {
                if (!lookup.ContainsKey(entry.Id))
                {
                    //Wrong Situation, however we don't break the flow
                    continue;
                }

                var parentID = ((EntityReference)entry["donau_parentid"]).Id;

                // A parent outside this application's active entries is not in the lookup, so the
                // child stays without a Parent and is treated as top-level.
                if (!lookup.TryGetValue(parentID, out var parentItem))
                {
                    continue;
                }
                
                // Links are set on the lookup entry, which is the same object held in Entries.
                lookup[entry.Id].Parent = parentItem;
            }
        }

        public void SaveConfiguration(IOrganizationService crmService)
        {
            // Each pass saves only dirty entries whose parent is clean, so a chain of depth n
            // needs n passes. If parents form a cycle, the loop never ends.
            while (this.IsDirty)
            {
                // We can't update the child item, until all parent items are updated, since
                // the parent id is required for the newly created entry. Therefore we loop
                // untill all items are updated and saved.
                foreach (var configurationEntry in this.Entries.Where(
                    configurationEntry => configurationEntry.IsDirty && !(configurationEntry.Parent?.IsDirty ?? false)))
                {
                    configurationEntry.Save(crmService);
                }
            }
        }


    }
}
