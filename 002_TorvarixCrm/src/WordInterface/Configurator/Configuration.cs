/*
 * Loads the active configuration records for one application code from the CRM service into
 * ConfigurationEntry objects, links each entry to its parent, and writes changes back.
 * LoadConfiguration works in two passes. The first builds every entry, keyed by record id. The
 * second sets Parent, so a child can point to a parent that comes later in the results. IsDirty is
 * worked out from the entries, and SaveConfiguration relies on it to know when to stop.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvarix.Crm.WordInterface.Configurator
{
	class Configuration
	{
		public int ApplicationCode { get; private set; }

		public List<ConfigurationEntry> Entries { get; set; }

		/// <summary>
		/// False when Entries is empty, so saving an empty configuration does nothing.
		/// </summary>
		public bool IsDirty { get { return Entries.Any(item => item.IsDirty); } }

		public Configuration(int applicationCode)
		{
			ApplicationCode = applicationCode;
			Entries = new List<ConfigurationEntry>();
		}

		public void LoadConfiguration(IOrganizationService crmService)
		{
			// Fetches only records with statecode 0 whose application option equals
			// ApplicationCode, which is formatted into {0}.
			string fetchXml = String.Format(@"<fetch mapping='logical' version='1.0'>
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
										<condition attribute='donau_application_opt' operator='eq' value='{0}' />
									</filter>
								</entity>
							</fetch>", ApplicationCode);

			var resp = crmService.RetrieveMultiple(new FetchExpression(fetchXml));

			// A repeated record id throws before that entry is added. Entries is appended to and
			// never cleared, so calling this twice adds every entry again.
			var configEntries = new Dictionary<Guid, ConfigurationEntry>();
			foreach (var ce in resp.Entities)
			{
				var config = new ConfigurationEntry(ce);
				if (configEntries.ContainsKey(ce.Id))
					throw new InvalidOperationException("Duplicate Configuration Entry");
				configEntries.Add(ce.Id, config);
				Entries.Add(config);
			}

			// A parent that is missing from this result set, such as an inactive record or one
			// from another application, leaves Parent as it was.
			foreach (var c in resp.Entities.Where(entry => entry.Contains("donau_parentid")))
			{
				if (!configEntries.ContainsKey(c.Id))
					continue;

				var parentId = ((EntityReference)c["donau_parentid"]).Id;
				if (!configEntries.ContainsKey(parentId))
					continue;

				configEntries[c.Id].Parent = configEntries[parentId];
			}
		}

		public void SaveConfiguration(IOrganizationService crmService)
		{
			// Saves parents before children: an entry is written only when its parent is clean.
			// Loops until nothing is dirty, so it never ends if a parent cycle keeps every entry
			// waiting.
			while (this.IsDirty)
				foreach (var ce in this.Entries.Where(configurationEntry => configurationEntry.IsDirty && (configurationEntry.Parent == null || !configurationEntry.Parent.IsDirty)))
					ce.Save(crmService);
		}
	}
}
