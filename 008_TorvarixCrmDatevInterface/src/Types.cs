/*
 * Holds the shared types of the plug-in: enums, a holder for interface values, a wrapper around
 * the plug-in's services with an entity-metadata cache, and wrappers that turn retrieved Entity
 * records into name-indexed fields. ServiceContext is built either from a plug-in's
 * IServiceProvider, where InitCache must run before metadata lookups, or from an organization
 * service, which fills the cache at once. FetchResult copies each entity attribute into a
 * ResultField, unwrapping aliased values and keeping formatted text, and FetchResultList holds one
 * FetchResult per entity. Parameters carries the values of one export run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.DatevInterface
{
    public class Types
    {
        // ExportTypes Enum
        public enum ExportType
        {
            Binary = 946410000,
            Csv = 946410221,
            Online = 946410100,
            /// <summary>
            /// As the enum's default, None is what an unset ExportType holds.
            /// </summary>
            None = 0
        }

        public enum EventLogEntryType
        {
            Error = 946410000,
            Warning = 946410001,
            Information = 946410002
        }

        public enum LicenseType
        {
            Demo = 0,
            Standard = 10,
            Enterprise = 11
        }

        public class DatevInterfaceInfos
        {
            public string Name { get; set; }
            public int BeraterNummer { get; set; }
            public string BeraterName { get; set; }
            public int MandantenNummer { get; set; }
            public int SachkontenNummernLänge { get; set; }
            public DateTime Start { get; set; }
            public DateTime End { get; set; }

            public bool FestSchreibung { get; set; }

            public DateTime WjBeginn { get; set; }

            public string ClientName { get; set; }
            public bool SaveToDisc { get; set; }
            public string FilePath { get; set; }
            public bool CreateEmail { get; set; }
            public bool CreateNote { get; set; }
            public EntityReference EmailRecipient { get; set; }
            public string EmailSubject { get; set; }
            public string EmailBody { get; set; }
            public ExportType ExportType { get; set; }
            public string CurrencyCode { get; set; }

            public string BuchungsSatzSql { get; set; }
            public string DebitorSql { get; set; }
            public string KontoSql { get; set; }
        }

        public class ServiceContext
        {
            public IOrganizationService CrmOrganizationService { get; }
            public ITracingService CrmTracingService { get; }
            public Dictionary<string, EntityMetadata> EntityCache { get; private set; }
            public IPluginExecutionContext PlugInContext { get; }
            public Dictionary<int, string> EntityNamesByTypeCode { get; private set; }

            /// <summary>
            /// This constructor leaves EntityCache and EntityNamesByTypeCode null, so InitCache has
            /// to run before GetAttributeMetaData. The organization service acts as the user given
            /// by PlugInContext.UserId.
            /// </summary>
            public ServiceContext(IServiceProvider serviceProvider)
            {
                CrmTracingService = (ITracingService) serviceProvider.GetService(typeof (ITracingService));
                PlugInContext = (IPluginExecutionContext) serviceProvider.GetService(typeof (IPluginExecutionContext));
                var factory = (IOrganizationServiceFactory) serviceProvider.GetService(typeof (IOrganizationServiceFactory));
                CrmOrganizationService = factory.CreateOrganizationService(PlugInContext.UserId);
            }

            /// <summary>
            /// Fetches attribute metadata for all entities in one request and replaces both
            /// dictionaries, so calling it again rebuilds the cache instead of adding to it.
            /// </summary>
            public void InitCache()
            {
                var retrieveAllEntitiesRequest = new RetrieveAllEntitiesRequest
                {
                    EntityFilters = EntityFilters.Attributes,
                    RetrieveAsIfPublished = false
                };

                var response = (RetrieveAllEntitiesResponse) CrmOrganizationService.Execute(retrieveAllEntitiesRequest);

                EntityCache = new Dictionary<string, EntityMetadata>();
                EntityNamesByTypeCode = new Dictionary<int, string>();

                // Dictionary.Add throws on a repeated key. Entities without an ObjectTypeCode
                // appear in EntityCache but not in EntityNamesByTypeCode.
                foreach (var item in response.EntityMetadata)
                {
                    EntityCache.Add(item.LogicalName, item);
                    if (item.ObjectTypeCode != null)
                        EntityNamesByTypeCode.Add(item.ObjectTypeCode.Value, item.LogicalName);
                }
            }

            /// <summary>
            /// PlugInContext and CrmTracingService stay null with this constructor, and the
            /// metadata request runs during construction.
            /// </summary>
            public ServiceContext(IOrganizationService crmOrganizationService)
            {
                CrmOrganizationService = crmOrganizationService;
                InitCache();
            }

            /// <summary>
            /// The entity name must match a cache key exactly, while attribute names are compared
            /// in lower case, so "Name" finds "name". Either miss throws InvalidOperationException
            /// instead of returning null.
            /// </summary>
            public AttributeMetadata GetAttributeMetaData(string entityName, string attributeName)
            {
                if (!EntityCache.ContainsKey(entityName))
                {
                    throw new InvalidOperationException("Entity nicht gefunden.");
                }

                var attributeMetadata = EntityCache[entityName].Attributes
                    .Where(attribute => attribute.LogicalName.ToLower() == attributeName.ToLower()).Select(attribute => attribute).FirstOrDefault();

                if (attributeMetadata == null)
                {
                    throw new InvalidOperationException("Attribute nicht gefunden.");
                }

                return attributeMetadata;
            }
        }

        public class LicenseCheck
        {
            public string AttributeName { get; set; }
            public object Value { get; set; }
            public LicenseCheckType LicenseCheckType { get; set; }
            public bool IsOptional { get; set; }

            public override string ToString()
            {
                var sb = new StringBuilder();

                sb.AppendLine("AttributeName: " + AttributeName);
                sb.AppendLine("Value: " + Value?.ToString());
                sb.AppendLine("Type: " + LicenseCheckType);
                sb.AppendLine("IsOptional" + IsOptional);

                return sb.ToString();
            }
        }

        public enum LicenseCheckType
        {
            Text,
            DateTime,
            Version,
            Number,
            Guid
        }

        public class CrmUser
        {
            public Guid UserId { get; set; }
            public string FullName { get; set; }
            public CultureInfo CultureInfo { get; set; }
            public TimeZoneInfo TimeZone { get; set; }

            public override string ToString()
            {
                var sb = new StringBuilder();

                sb.AppendLine("FullName: " + FullName);
                sb.AppendLine("Guid: " + UserId);

                return sb.ToString();
            }
        }

        public class ResultField
        {
            public object Value { get; set; }
            public string FormatedValue { get; set; }

            /// <summary>
            /// Prefers the formatted text, then shows a reference as logical name and id, then the
            /// raw value. "[null]" appears only when there is no value at all.
            /// </summary>
            public override string ToString()
            {
                if (!string.IsNullOrEmpty(FormatedValue))
                    return FormatedValue;
                if (Value is EntityReference reference)
                    return reference.LogicalName + " - " + reference.Id;
                return Value != null ? Value.ToString() : "[null]";
            }

            /// <summary>
            /// Two fields are equal when both the raw value and the formatted text match by
            /// object.Equals, which also counts two nulls as equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (!(obj is ResultField)) return false;
                return Equals((ResultField) obj);
            }

            public bool Equals(ResultField other)
            {
                if (other == null) return false;

                if (ReferenceEquals(this, other)) return true;

                return Equals(other.Value, Value) && Equals(other.FormatedValue, FormatedValue);
            }

            public override int GetHashCode()
            {
                // Mixes both parts with the factor 397; unchecked lets the multiplication wrap
                // instead of throwing on overflow.
                unchecked
                {
                    return ((Value != null ? Value.GetHashCode() : 0)*397) ^ (FormatedValue != null ? FormatedValue.GetHashCode() : 0);
                }
            }
        }

        public class FetchResult
        {
            private readonly Dictionary<string, ResultField> _content = new Dictionary<string, ResultField>();

            public FetchResult(string resultName, ResultField resultField)
            {
                _content.Add(resultName, resultField);
            }

            /// <summary>
            /// Values from linked entities arrive as AliasedValue and are unwrapped so callers see
            /// the plain value. Formatted text is attached only where the entity has it for that
            /// key.
            /// </summary>
            public FetchResult(Entity result)
            {
                foreach (var kvPair in result.Attributes)
                {
                    var newResultField = new ResultField
                    {
                        Value = kvPair.Value is AliasedValue ? ((AliasedValue) kvPair.Value).Value : kvPair.Value
                    };

                    if (result.FormattedValues.ContainsKey(kvPair.Key))
                        newResultField.FormatedValue = result.FormattedValues[kvPair.Key];

                    _content.Add(kvPair.Key, newResultField);
                }
            }

            /// <summary>
            /// Unlike Contains, a missing name throws, and the exception message includes the name.
            /// </summary>
            public ResultField this[string fieldName]
            {
                get
                {
                    if (!_content.ContainsKey(fieldName))
                    {
                        throw new KeyNotFoundException("KeyNotFoundException - " + fieldName);
                    }
                    return _content[fieldName];
                }
            }

            public bool Contains(string fieldName)
            {
                return _content.ContainsKey(fieldName);
            }

            public override string ToString()
            {
                var sb = new StringBuilder();

                foreach (var field in _content)
                {
                    // The documentbody field is printed only as the length of its text, not its
                    // content.
                    if (field.Key == "documentbody")
                    {
                        sb.AppendLine(field.Key + ": ...(" + (field.Value != null ? ((string) field.Value.Value).Length.ToString(CultureInfo.InvariantCulture) : "[null]") + ")");
                    }
                    else
                    {
                        sb.AppendLine(field.Key + ": " + (field.Value != null ? field.Value.ToString() : "[null]"));
                    }
                }

                return sb.ToString();
            }

            /// <summary>
            /// Both results hold the same fields, each with an equal value.
            /// </summary>
            public bool Equals(FetchResult other)
            {
                if (other == null) return false;

                // With equal counts, finding every key of this result in the other means both hold
                // the same names. Each field is then compared with ResultField.Equals.
                return ReferenceEquals(this, other) || (_content.Count == other._content.Count && _content.All(field => other.Contains(field.Key) && other[field.Key].Equals(field.Value)));
            }

            /// <summary>
            /// XOR of the key hashes does not depend on key order, which Equals ignores as well.
            /// Values are left out, so results with the same names but different values share a
            /// hash.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    // Built from the field names, which results that Equals treats as equal share.
                    return _content != null ? _content.Keys.Aggregate(0, (hash, key) => hash ^ key.GetHashCode()) : 0;
                }
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (!(obj is FetchResult)) return false;
                return Equals((FetchResult) obj);
            }
        }

        /// <summary>
        /// Holds one result per entity, in the order the collections list them.
        /// </summary>
        public class FetchResultList : List<FetchResult>
        {
            public FetchResultList(FetchResult singleResult)
            {
                Add(singleResult);
            }

            public FetchResultList(EntityCollection result)
            {
                foreach (var entity in result.Entities)
                {
                    Add(new FetchResult(entity));
                }
            }

            /// <summary>
            /// Adds the entities of a further collection after those already held; nothing is
            /// deduplicated.
            /// </summary>
            public void AppendResults(EntityCollection results)
            {
                foreach (var entity in results.Entities)
                {
                    Add(new FetchResult(entity));
                }
            }

            public override string ToString()
            {
                var sb = new StringBuilder();

                foreach (var fetchResult in this)
                {
                    sb.AppendLine(fetchResult.ToString());
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// As a struct it is copied on assignment, so setting UserName on a copy leaves the
        /// original unchanged. All other values are fixed by the constructor.
        /// </summary>
        public struct Parameters
        {
            public Parameters(DateTime startDate, DateTime endDate, string password, string nickName, string accountingNumber, Guid datevId, bool protocol, string userName
            )
            {
                StartDate = startDate;
                DatevId = datevId;
                EndDate = endDate;
                Password = password;
                NickName = nickName;
                AccountingNumber = accountingNumber;
                Protocol = protocol;
                UserName = userName;
            }

            public DateTime StartDate { get; }
            public DateTime EndDate { get; }
            public string Password { get; }
            public string NickName { get; }
            public string AccountingNumber { get; }
            public Guid DatevId { get; }
            public bool Protocol { get; }
            public string UserName { get; set; }
        }
    }
}
