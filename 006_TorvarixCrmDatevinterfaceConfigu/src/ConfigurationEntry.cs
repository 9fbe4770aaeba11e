/*
 * Holds one configuration setting, mirrored to a donau_configuration record, and links settings
 * into a tree through Parent and Entries. The record constructor and Load unpack a record with
 * Init, which picks the typed value column from the data type option. Save reverses that mapping
 * and writes only when Value has changed since the last load or save. CrmId ties an instance to
 * its record: it is empty until the first Save creates the record, and after that Save updates it.
 * A parent must be saved before its children so that its id is set when they point to it.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    public class ConfigurationEntry : IDisposable
    {
        public string Name { get; set; }
        /// <summary>
        /// The setter compares with ==, which for object is reference equality. Assigning the same
        /// string instance is ignored, but a newly boxed number of equal value still counts as a
        /// change and sets IsDirty.
        /// </summary>
        public object Value
        {
            get { return _value; }
            set
            {
                if (_value == value)
                {
                    return;
                }

                _value = value;
                IsDirty = true;
            }
        }

        public ConfigurationValueType Type { get; set; }
        /// <summary>
        /// Keeps both sides of the link in step: the entry leaves the old parent's list and joins
        /// the new one, and null detaches it. Reassigning the current parent returns early, so the
        /// entry is never added twice.
        /// </summary>
        public ConfigurationEntry Parent
        {
            get { return _parent; }
            set
            {
                if (_parent == value)
                {
                    return;
                }

                _parent?._entries.Remove(this);
                value?._entries.Add(this);
                _parent = value;
            }
        }

        /// <summary>
        /// Returns a new read-only wrapper over the live list on each call. It reflects later
        /// Parent changes, but callers cannot add or remove through it.
        /// </summary>
        public ReadOnlyCollection<ConfigurationEntry> Entries => new ReadOnlyCollection<ConfigurationEntry>(_entries);

        /// <summary>
        /// Only the Value setter sets this. Changing Name, Type or Parent alone leaves it false,
        /// and Save then writes nothing.
        /// </summary>
        public bool IsDirty { get; private set; }
        protected readonly List<ConfigurationEntry> _entries;
        /// <summary>
        /// Guid.Empty marks an entry that has no record yet; Save uses that to choose Create over
        /// Update.
        /// </summary>
        protected Guid CrmId = Guid.Empty;

        private object _value;
        private ConfigurationEntry _parent;

        public ConfigurationEntry()
        {
            _entries = new List<ConfigurationEntry>();
            IsDirty = false;
        }

        /// <summary>
        /// IsDirty stays false here because Init writes the backing field, not the Value setter.
        /// </summary>
        public ConfigurationEntry(Entity configRecord) : this()
        {
            CrmId = configRecord.Id;
            Init(configRecord);
        }

        /// <summary>
        /// Needs a CrmId from the record constructor or a previous Save. Init only overwrites
        /// fields whose columns are present, so anything missing from the record keeps its current
        /// value.
        /// </summary>
        public void Load(IOrganizationService crmService)
        {
            Init(crmService.Retrieve("donau_configuration", CrmId, new ColumnSet(allColumns: true)));
            IsDirty = false;
        }

        public void Save(IOrganizationService crmService)
        {
            if (!IsDirty)
            {
                return;
            }

            Entity crmEntity = new Entity("donau_configuration")
            {
                Id = CrmId,
                ["donau_name"] = Name,
                ["donau_datatype_opt"] = new OptionSetValue((int)Type)
            };
            // Convert the Value as needed
            switch (Type)
            {
                case ConfigurationValueType.String:
                    crmEntity["donau_value_str"] = Value;
                    break;
                case ConfigurationValueType.Boolean:
                    crmEntity["donau_value_bit"] = Value;
                    break;
                case ConfigurationValueType.Integer:
                    crmEntity["donau_value_int"] = Value;
                    break;
                case ConfigurationValueType.Double:
                    crmEntity["donau_value_dbl"] = Value;
                    break;
                case ConfigurationValueType.Decimal:
                    crmEntity["donau_value_dec"] = Value;
                    break;
                case ConfigurationValueType.DateTime:
                    crmEntity["donau_value_dat"] = Value;
                    break;
                case ConfigurationValueType.Lookup:
                    // Lookups are stored as two string columns, the id and the logical name. Value
                    // must hold an EntityReference here, and a null Value fails when Id is read.
                    EntityReference referenceValue = (EntityReference)Value;
                    crmEntity["donau_value_lookup_id_str"] = referenceValue.Id.ToString();
                    crmEntity["donau_value_lookup_type_str"] = referenceValue.LogicalName;
                    break;
            }
            // Parent.CrmId is still Guid.Empty if the parent has not been saved, so parents have
            // to be saved first.
            if (Parent != null)
            {
                crmEntity["donau_parentid"] = new EntityReference("donau_configuration", Parent.CrmId);
            }

            if (CrmId != Guid.Empty)
            {
                crmService.Update(crmEntity);
            }
            else
            {
                // Storing the new id makes the next Save of this instance update the same record
                // instead of creating another one.
                CrmId = crmService.Create(crmEntity);
            }
            // The saved value is no longer a pending change.
            IsDirty = false;
        }

        private void Init(Entity configRecord)
        {
            if (configRecord.Contains("donau_name"))
            {
                Name = (string)configRecord["donau_name"];
            }

            // If the option column is missing, Type keeps its current value and the switch below
            // reads the column for that type.
            if (configRecord.Contains("donau_datatype_opt"))
            {
                Type = (ConfigurationValueType)((OptionSetValue)configRecord["donau_datatype_opt"]).Value;
            }

            switch (Type)
            {
                case ConfigurationValueType.String:
                    if (configRecord.Contains("donau_value_str"))
                    {
                        _value = configRecord["donau_value_str"];
                    }

                    break;
                case ConfigurationValueType.Boolean:
                    if (configRecord.Contains("donau_value_bit"))
                    {
                        _value = configRecord["donau_value_bit"];
                    }

                    break;
                case ConfigurationValueType.Integer:
                    if (configRecord.Contains("donau_value_int"))
                    {
                        _value = configRecord["donau_value_int"];
                    }

                    break;
                case ConfigurationValueType.Double:
                    if (configRecord.Contains("donau_value_dbl"))
                    {
                        _value = configRecord["donau_value_dbl"];
                    }

                    break;
                case ConfigurationValueType.Decimal:
                    if (configRecord.Contains("donau_value_dec"))
                    {
                        _value = configRecord["donau_value_dec"];
                    }

                    break;
                case ConfigurationValueType.DateTime:
                    if (configRecord.Contains("donau_value_dat"))
                    {
                        _value = configRecord["donau_value_dat"];
                    }

                    break;
                case ConfigurationValueType.Lookup:
                    // Both string columns must be present. The id string is parsed with new Guid,
                    // which throws FormatException on text that is not a GUID.
                    if (configRecord.Contains("donau_value_lookup_id_str") && configRecord.Contains("donau_value_lookup_type_str"))
                    {
                        string logicalName = (string)configRecord["donau_value_lookup_type_str"];
                        Guid id = new Guid((string)configRecord["donau_value_lookup_id_str"]);
                        _value = new EntityReference(logicalName, id);
                    }

                    break;
            }
        }

        /// <summary>
        /// Only detaches this entry from the parent's list; _parent itself is kept and child
        /// entries are left untouched.
        /// </summary>
        public void Dispose()
        {
            _parent?._entries.Remove(this);
        }
    }
}
