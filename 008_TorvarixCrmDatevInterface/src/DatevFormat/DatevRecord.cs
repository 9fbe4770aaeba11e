/*
 * Base for one row of a semicolon-separated export. Derived classes declare properties tagged with
 * field and query attributes. Update fills those properties from CRM entities through a
 * DatevQuery, and GetTitles and GetDataLine read them back by reflection as a title line and a
 * data line. GetAttributes orders the fields into an array by their Index and expands collection
 * properties into several numbered columns. References collects each distinct entity merged into
 * the row, and GetProtocolRecords turns that list into protocol entities, each with the data line
 * attached as a CSV note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Torvarix.Crm.DatevInterface.DatevOnline;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public class DatevRecord
    {
        /// <summary>
        /// Pairs a field attribute with the property value it describes, so formatting sees the
        /// type, decimals and date format next to the value.
        /// </summary>
        private class DatevField
        {
            public DatevFieldAttribute Attribute { get; set; }

            public object Value { get; set; }
        }

        /// <summary>
        /// Entities that contributed to this row, kept unique by Id and logical name in Update;
        /// GetProtocolRecords writes one protocol entity and one note per item.
        /// </summary>
        public List<EntityReference> References;

        /// <summary>
        /// Used for tracing failed conversions in Update and for the CRM user's time zone when
        /// converting dates.
        /// </summary>
        protected readonly Tools Tools;

        public DatevRecord(Tools tools)
        {
            this.Tools = tools;
            References = new List<EntityReference>();
        }

        /// <summary>
        /// Builds an array in which each field sits at its Index and slots without a field stay
        /// null. Properties come from this object's runtime type, but values are read from the
        /// record argument, so callers pass this. A property with several field attributes yields
        /// several fields. If two fields share an Index, the one added later replaces the earlier
        /// one. With no tagged property at all, Max on the empty list throws.
        /// </summary>
        private DatevField[] GetAttributes(object record)
        {
            // Hier werden die Properties und Attribute vom Typ DatevFieldAttribute geholt

            List<DatevField> attributeValues = new List<DatevField>();

            foreach (PropertyInfo propertyInfo in GetType().GetProperties())
            {
                object value = propertyInfo.GetValue(record);

                foreach (DatevFieldAttribute attribute in propertyInfo.GetCustomAttributes<DatevFieldAttribute>())
                {
                    // SubItemCount above 1 expands one collection property into that many columns;
                    // for example, Index 10, SubItemStep 2, SubItemCount 3 and Header "Betrag"
                    // give columns 10, 12 and 14, titled Betrag0, Betrag1 and Betrag2.
                    if (attribute.SubItemCount > 1)
                    {
                        // A null or non-enumerable value gives a null enumerator, so every
                        // generated column keeps a null value and prints as empty.
                        var enumerator = (value as System.Collections.IEnumerable)?.GetEnumerator();
                        for (var i = 0; i < attribute.SubItemCount; i++)
                        {
                            // Each column gets its own attribute copy with a shifted Index and a
                            // numbered Header; the copy leaves out the sub-item settings, so it is
                            // treated as a plain column.
                            var clone = new DatevFieldAttribute
                                            {
                                                Index = attribute.Index + (i * attribute.SubItemStep),
                                                Length = attribute.Length,
                                                DateFormat = attribute.DateFormat,
                                                DatevFieldType = attribute.DatevFieldType,
                                                DecimalPlaces = attribute.DecimalPlaces,
                                                Header = attribute.Header + i.ToString(),
                                                Required = attribute.Required,
                                            };
                            var clonedField = new DatevField {Attribute = clone};
                            // When the collection has fewer items than SubItemCount, the remaining
                            // columns stay null; items beyond SubItemCount are never read.
                            if (enumerator != null && enumerator.MoveNext())
                            {
                                // The column value is the SubItemMemberName property of the
                                // current item, found on SubItemType; if that type has no such
                                // property, the value stays null.
                                clonedField.Value = attribute.SubItemType.GetProperty(attribute.SubItemMemberName)
                                    ?.GetValue(enumerator.Current);
                            }
                            attributeValues.Add(clonedField);
                        }
                        (enumerator as IDisposable)?.Dispose();
                    }
                    else
                    {
                        attributeValues.Add(new DatevField { Attribute = attribute, Value = value });
                    }
                }
            }

            // The length is the highest Index plus one, so fields at 1 to 3 give an array of 4
            // whose slot 0 is never printed by GetTitles or GetDataLine.
            DatevField[] result = new DatevField[attributeValues.Max(item => item.Attribute.Index) + 1];

            foreach (DatevField attributeValue in attributeValues)
            {
                result[attributeValue.Attribute.Index] = attributeValue;
            }

            return result;
        }

        /// <summary>
        /// Joins the headers of slots 1 to the last with semicolons. An empty slot still gets its
        /// separator, so later columns keep their positions; for example, fields at 1 and 3 give
        /// "Konto;;Sprach-ID".
        /// </summary>
        public string GetTitles()
        {
            // Ergebnisstring
            StringBuilder result = new StringBuilder();

            // Attribute holen und nacheinander abarbeiten
            DatevField[] attributeValues = GetAttributes(this);

            // The last slot is written after the loop with no trailing separator; it is never
            // null, because the array length comes from the highest Index.
            for (int i = 1; i < attributeValues.Length - 1; i++)
            {
                if (attributeValues[i] != null)
                {
                    // Spaltentitel
                    result.Append(attributeValues[i].Attribute.Header);
                }

                // Spaltentrenner
                result.Append(";");
            }

            result.Append(attributeValues.Last().Attribute.Header);

            return result.ToString();
        }

        /// <summary>
        /// Uses the same slot walk as GetTitles, with formatted values in place of headers, so each
        /// value lines up under its title.
        /// </summary>
        public string GetDataLine()
        {
            // Attribute holen und nacheinander abarbeiten
            var attributeValues = GetAttributes(this);

            StringBuilder result = new StringBuilder();

            for (int i = 1; i < attributeValues.Length - 1; i++)
            {
                if (attributeValues[i] != null)
                {
                    // Spaltenwert
                    result.Append(GetFormatedValue(attributeValues[i].Attribute, attributeValues[i].Value));
                }

                // Spaltentrenner
                result.Append(";");
            }

            // letzte Spalte
            result.Append(GetFormatedValue(attributeValues.Last().Attribute, attributeValues.Last().Value));

            return result.ToString();
        }

        /// <summary>
        /// Turns one value into its column text by field type. A null gives an empty quoted pair
        /// for text and nothing for the other types. Numbers use the German culture (LCID 1031)
        /// with fixed DecimalPlaces, so 1234.5 with two places becomes "1234,50".
        /// </summary>
        private static string GetFormatedValue(DatevFieldAttribute attribute, object value)
        {
            // entsprechendes Ereignis für diese Spalte holen
            string valueResult;

            if (value == null)
            {
                valueResult = (attribute.DatevFieldType == DatevFieldType.Text) ? "\"\"" : string.Empty;
            } 
            else
            {
                switch (attribute.DatevFieldType)
                {
                    case DatevFieldType.Number:
                        // Int, double, decimal, bool and enum values are accepted; bool becomes 1
                        // or 0, an enum becomes its int value, and any other type throws.
                        valueResult = (value switch
                                           {
                                               int i => i,
                                               double d => (decimal)d,
                                               decimal dec => dec,
                                               bool b => (decimal)(b ? 1 : 0),
                                               _ => value is Enum ? (decimal)(int)value : throw new ArgumentOutOfRangeException(),
                                           })
                            .ToString(
                                "F" + attribute.DecimalPlaces.ToString(), new CultureInfo(1031));

                        break;
                    case DatevFieldType.Text:
                        // Quotes inside the value are doubled, so they do not end the field.
                        valueResult = string.Format("\"{0}\"", value.ToString().Replace("\"", "\"\""));
                        break;
                    case DatevFieldType.Date:
                        // The value must be a DateTime; the attribute's DateFormat decides the
                        // text, and a null DateFormat falls back to the current culture's general
                        // format.
                        valueResult = ((DateTime)value).ToString(attribute.DateFormat);
                        break;
                    // Writes only the magnitude, so -12.5 with two places gives "12,50";
                    // unsupported value types throw as in the number case.
                    case DatevFieldType.AbsoluteValue:
                        decimal absoluteValue = (value switch
                                           {
                                               int i => i,
                                               double d => (decimal)d,
                                               decimal dec => dec,
                                               _ => throw new ArgumentOutOfRangeException(),
                                           });
                        valueResult = Math.Abs(absoluteValue)
                            .ToString(
                                "F" + attribute.DecimalPlaces.ToString(), new CultureInfo(1031));

                        break;
                    case DatevFieldType.Sign:
                        decimal sign = (value switch
                                           {
                                               int i => i,
                                               double d => (decimal)d,
                                               decimal dec => dec,
                                               _ => throw new ArgumentOutOfRangeException(),
                                           });
                        // Negative values give a quoted H, while zero and positive values give a
                        // quoted S.
                        valueResult = Math.Sign(sign) < 0 ? "\"H\"" : "\"S\"";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return valueResult;
        }

        /// <summary>
        /// Copies values from one CRM entity into every property tagged with a DatevQueryAttribute,
        /// converting by the property's type. Values the query does not supply leave the property
        /// unchanged, so repeated calls with further entities only add or overwrite values. A
        /// failure on one attribute is traced and the rest still run.
        /// </summary>
        public virtual void Update(DatevQuery datevQuery, Entity record)
        {
            // Adds the entity only if no entry matches both Id and LogicalName, so merging the
            // same entity twice records it once.
            if (References.All(item => item.Id != record.Id || item.LogicalName != record.LogicalName))
            {
                References.Add(record.ToEntityReference());
            }

            foreach (PropertyInfo propertyInfo in GetType().GetProperties())
            {
                // alle Attribute holen
                foreach (DatevQueryAttribute attribute in propertyInfo
                    .GetCustomAttributes<DatevQueryAttribute>())
                {
                    try
                        {
                            if ((attribute == null) || attribute.DatevAttributeType == DatevAttributeType.None)
                            {
                                continue;
                            }

                            // Nullable properties are handled by their underlying type, so an int?
                            // property takes the number branch.
                            var type = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ??
                                       propertyInfo.PropertyType;

                            object value;
                            // For enums a numeric value is tried first; only when there is none is
                            // the text parsed as a member name or number. Blank text leaves the
                            // property as it is, and text that does not parse throws and is
                            // traced.
                            if (type.IsEnum)
                            {
                                decimal? nullableValue = datevQuery.GetNumberValue(attribute.DatevAttributeType, record);
                                if (nullableValue != null)
                                {
                                    // The cast truncates the decimal, so 2.7 becomes member 2.
                                    value = Enum.ToObject(type, (int)nullableValue.Value);
                                }
                                else
                                {
                                    string stringValue = datevQuery.GetTextValue(attribute.DatevAttributeType, record);
                                    if (string.IsNullOrWhiteSpace(stringValue))
                                    {
                                        continue;
                                    }
                                    value = Enum.Parse(type, stringValue);
                                }
                            }
                            else if (IsNumberType(type))
                            {
                                // Decimal properties take the value as it is; other number types
                                // go through Convert.ChangeType, which rounds to the nearest even
                                // number (2.5 gives 2 and 3.5 gives 4) and throws when the value
                                // is out of range.
                                decimal? doubleValue = datevQuery.GetNumberValue(attribute.DatevAttributeType, record);
                                if (doubleValue == null)
                                {
                                    continue;
                                }

                                if (type.IsAssignableFrom(typeof(decimal)))
                                {
                                    value = doubleValue.Value;
                                }
                                else
                                {
                                    value = Convert.ChangeType(doubleValue.Value, type);
                                }
                            }
                            else if (type.IsAssignableFrom(typeof(DateTime)))
                            {
                                DateTime? nullableValue = datevQuery.GetDateTimeValue(attribute.DatevAttributeType, record);
                                if (nullableValue != null)
                                {
                                    // Query dates are treated as UTC and converted into the CRM
                                    // user's time zone before they are stored.
                                    value = TimeZoneInfo.ConvertTimeFromUtc(nullableValue.Value, Tools.CrmUser.TimeZone);
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else if (type.IsAssignableFrom(typeof(bool)))
                            {
                                bool? nullableValue = datevQuery.GetBooleanValue(attribute.DatevAttributeType, record);
                                if (nullableValue != null)
                                {
                                    value = nullableValue;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else if (type.IsAssignableFrom(typeof(Guid)))
                            {
                                // Accepts a Guid, the Id of an EntityReference, or a string that
                                // parses as a Guid; any other result leaves the property
                                // unchanged.
                                object value1 = datevQuery.GetValue(attribute.DatevAttributeType, record);
                                switch (value1)
                                {
                                    case Guid guid:
                                        value = guid;
                                        break;
                                    case EntityReference entityReference:
                                        value = entityReference.Id;
                                        break;
                                    case string s when Guid.TryParse(s, out Guid sGuid):
                                        value = sGuid;
                                        break;
                                    case string s:
                                        continue;
                                    default:
                                        continue;
                                }
                            }
                            else if (type.IsAssignableFrom(typeof(string)))
                            {
                                // Only null skips; empty text is stored and can overwrite a value
                                // set by an earlier entity.
                                string timestampValue = datevQuery.GetTextValue(attribute.DatevAttributeType, record);
                                if (timestampValue == null)
                                {
                                    continue;
                                }

                                value = timestampValue;
                            }
                            else
                            {
                                // Other property types take the raw query value only when it is an
                                // instance of the property type.
                                object value1 = datevQuery.GetValue(attribute.DatevAttributeType, record);
                                if (value1 != null && type.IsInstanceOfType(value1))
                                {
                                    value = value1;
                                }
                                else
                                {
                                    continue;
                                }
                            }

                            // Reached only with a usable value, because each null or unusable
                            // result has already moved on to the next attribute.
                            propertyInfo.SetValue(this, value);
                        }
                        catch (Exception ex)
                        {
                            // Conversion or lookup errors are traced with the class name, and the
                            // loop goes on, so one bad attribute does not stop the others.
                            this.Tools.Trace($"{GetType().FullName}.Update\n{ex}");
                        }
                }
            }
        }

        /// <summary>
        /// Enum properties are handled before this check. For other types it tests assignability
        /// from each listed numeric type; byte and sbyte are not in the list.
        /// </summary>
        private static bool IsNumberType(Type type)
        {
            return type.IsAssignableFrom(typeof(decimal))
                   || type.IsAssignableFrom(typeof(float))
                   || type.IsAssignableFrom(typeof(double))
                   || type.IsAssignableFrom(typeof(short))
                   || type.IsAssignableFrom(typeof(int))
                   || type.IsAssignableFrom(typeof(long))
                   || type.IsAssignableFrom(typeof(ushort))
                   || type.IsAssignableFrom(typeof(uint))
                   || type.IsAssignableFrom(typeof(ulong));
        }

        /// <summary>
        /// Builds a pair of entities for each referenced entity: a protocol entity and a note
        /// holding this row's data line as a base64 UTF-8 CSV file. Each protocol entity is
        /// enqueued before its note, because the note's objectid points at the protocol's id. The
        /// protocol name uses UTC time in sortable form, while the subject uses local time in
        /// invariant culture.
        /// </summary>
        public Queue<Entity> GetProtocolRecords(string protocolName, EntityReference datevExportReference)
        {
            var protocolRecordsQueue = new Queue<Entity>();

            // The data line is built once, so every referenced entity gets a note with the same
            // content.
            byte[] data = Encoding.UTF8.GetBytes(GetDataLine());

            foreach (EntityReference item in References)
            {
                // The id is generated here so the note can point at the protocol entity before
                // either one is created.
                Guid recordId = Guid.NewGuid();
                protocolRecordsQueue.Enqueue(new Entity("donau_datevprotocol", recordId)
                    {
                        ["donau_name"] = string.Format(
                            "{0} - {1:s}", protocolName, DateTime.UtcNow),
                        ["donau_entitaetsname_str"] = item.LogicalName,
                        ["donau_entitaetsid_str"] = item.Id.ToString(),
                        ["donau_datev_exportid"] = datevExportReference,
                    });

                protocolRecordsQueue.Enqueue(
                    new Entity("annotation")
                        {
                            ["documentbody"] = Convert.ToBase64String(data),
                            ["filename"] =
                                $"{protocolName} - {item.LogicalName} - {item.Id}.csv",
                            ["isdocument"] = true,
                            ["objectid"] =
                                new EntityReference("donau_datevprotocol", recordId),
                            ["subject"] =
                                $"{DateTime.Now.ToString(CultureInfo.InvariantCulture)} - {protocolName} - {item.LogicalName} - {item.Id}.csv",
                        });
            }

            return protocolRecordsQueue;
        }
    }
}
