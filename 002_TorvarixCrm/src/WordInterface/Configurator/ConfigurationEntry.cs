/*
 * Holds one record of the CRM "donau_configuration" table in memory as a node of a tree, with a
 * name, a type code and one value. Building from a retrieved Entity, or calling Load, fills the
 * fields through Init, which reads only the value column that matches the type. Setting Value
 * marks the entry dirty, and Save writes back only dirty entries, choosing Update or Create by
 * whether CrmId is set. The Parent setter and Dispose keep the parent's _entries list in step with
 * each child's _parent link, so Entries lists the children attached through Parent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.WordInterface.Configurator
{
    internal class ConfigurationEntry : IDisposable
    {
        private object _value;
        private ConfigurationEntry _parent;
        protected readonly List<ConfigurationEntry> _entries;

        /// <summary>
        /// Stays Guid.Empty until the entry is built from a record or is first saved through
        /// Create. Load and Save use it to address the record.
        /// </summary>
        protected Guid CrmId = Guid.Empty;

        public string Name { get; set; }
        public object Value
        {
            get { return _value; }
            set
            {
                if (_value == value) return;
                _value = value;
                IsDirty = true;
            }
        }
        public ConfigurationValueType Type { get; set; }
        public ConfigurationEntry Parent
        {
            get { return _parent; }
            set
            {
                // The entry is removed from the old parent's list before it is added to the new
                // one, so it is never listed under two parents. Assigning null only detaches it.
                if (_parent == value) return;
                if (_parent != null)
                    _parent._entries.Remove(this);
                if (value != null)
                    value._entries.Add(this);
                _parent = value;
            }
        }
        /// <summary>
        /// A new read-only wrapper is built on each call over the live _entries list, so later
        /// child changes show through it, but callers cannot add or remove children.
        /// </summary>
        public ReadOnlyCollection<ConfigurationEntry> Entries { get { return new ReadOnlyCollection<ConfigurationEntry>(_entries); } }
        public bool IsDirty { get; private set; }

        public ConfigurationEntry()
        {
            _entries = new List<ConfigurationEntry>();
            IsDirty = false;
        }

        /// <summary>
        /// IsDirty stays false here because Init writes _value directly rather than going through
        /// the Value setter.
        /// </summary>
        public ConfigurationEntry(Entity configRecord) : this()
        {
            CrmId = configRecord.Id;

            Init(configRecord);
        }

        public void Load(IOrganizationService crmService)
        {
            // Retrieves all columns by CrmId. Init only assigns columns that are present, so any
            // field missing from the record keeps its current value. The dirty flag is then
            // cleared.
            Init(crmService.Retrieve("donau_configuration", CrmId, new ColumnSet(true)));
            IsDirty = false;
        }

        public void Save(IOrganizationService crmService)
        {
            // A clean entry makes no service call.
            if (!IsDirty)
                return;

            // A fresh entity carries only the columns set below, so an Update writes just these
            // columns and leaves the record's other columns as they are.
            Entity configurationRecord = new Entity("donau_configuration");
            if (CrmId != Guid.Empty)
                configurationRecord.Id = CrmId;

            configurationRecord["donau_name"] = Name;
            // The enum is stored as its integer option value, and Init casts it back.
            configurationRecord["donau_datatype_opt"] = new OptionSetValue((int)Type);
            // Only the column that matches Type is written. A Type with no case here writes no
            // value column at all.
            switch (Type)
            {
                case ConfigurationValueType.String:
                    configurationRecord["donau_value_str"] = Value;
                    break;
                case ConfigurationValueType.Boolean:
                    configurationRecord["donau_value_bit"] = Value;
                    break;
                case ConfigurationValueType.Integer:
                    configurationRecord["donau_value_int"] = Value;
                    break;
                case ConfigurationValueType.Double:
                    configurationRecord["donau_value_dbl"] = Value;
                    break;
                case ConfigurationValueType.Decimal:
                    configurationRecord["donau_value_dec"] = Value;
                    break;
                case ConfigurationValueType.DateTime:
                    configurationRecord["donau_value_dat"] = Value;
                    break;
                case ConfigurationValueType.Lookup:
                    // The lookup is stored as two text columns, the id as text and the logical
                    // name, rather than as a reference column. Init rebuilds the EntityReference
                    // from them, so Value must hold an EntityReference for this cast.
                    EntityReference reference = (EntityReference)Value;
                    configurationRecord["donau_value_lookup_id_str"] = reference.Id.ToString();
                    configurationRecord["donau_value_lookup_type_str"] = reference.LogicalName;
                    break;
            }
            if (Parent != null)
            {
                // Uses the parent's CrmId, so the parent must be saved or loaded first for a real
                // id to be written here.
                configurationRecord["donau_parentid"] = new EntityReference("donau_configuration", Parent.CrmId);
            }

            // The id returned by Create is kept, so a later Save on the same entry updates that
            // record instead of creating another.
            if (CrmId != Guid.Empty)
                crmService.Update(configurationRecord);
            else
                CrmId = crmService.Create(configurationRecord);
            IsDirty = false;
        }

        private void Init(Entity configRecord)
        {
            // Name and Type change only when their columns exist. The switch below then uses the
            // resulting Type, which may be the value the entry already had.
            if (configRecord.Contains("donau_name"))
                Name = (string)configRecord["donau_name"];
            if (configRecord.Contains("donau_datatype_opt"))
                Type = (ConfigurationValueType)((OptionSetValue)configRecord["donau_datatype_opt"]).Value;

            // Values go to _value and bypass the setter, so reading a record never marks the entry
            // dirty.
            switch (Type)
            {
                case ConfigurationValueType.String:
                    if (configRecord.Contains("donau_value_str"))
                        _value = configRecord["donau_value_str"];
                    break;
                case ConfigurationValueType.Boolean:
                    if (configRecord.Contains("donau_value_bit"))
                        _value = configRecord["donau_value_bit"];
                    break;
                case ConfigurationValueType.Integer:
                    if (configRecord.Contains("donau_value_int"))
                        _value = configRecord["donau_value_int"];
                    break;
                case ConfigurationValueType.Double:
                    if (configRecord.Contains("donau_value_dbl"))
                        _value = configRecord["donau_value_dbl"];
                    break;
                case ConfigurationValueType.Decimal:
                    if (configRecord.Contains("donau_value_dec"))
                        _value = configRecord["donau_value_dec"];
                    break;
                case ConfigurationValueType.DateTime:
                    if (configRecord.Contains("donau_value_dat"))
                        _value = configRecord["donau_value_dat"];
                    break;
                case ConfigurationValueType.Lookup:
                    // Both text columns are needed. The Guid constructor throws a FormatException
                    // if the stored id text is not a valid GUID.
                    if (configRecord.Contains("donau_value_lookup_id_str") && configRecord.Contains("donau_value_lookup_type_str"))
                    {
                        string entity = (string)configRecord["donau_value_lookup_type_str"];
                        Guid id = new Guid((string)configRecord["donau_value_lookup_id_str"]);
                        _value = new EntityReference(entity, id);
                    }
                    break;
            }
        }

        public void Dispose()
        {
            // Only the link in the parent's list is removed. The _parent field and this entry's
            // own children are left unchanged.
            if (_parent != null)
                _parent._entries.Remove(this);
        }
    }
}
