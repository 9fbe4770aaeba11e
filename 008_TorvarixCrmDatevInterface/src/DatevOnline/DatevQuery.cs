namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    /// <summary>
    /// Class that creates a FetchXml table and the defined table columns of the latter out of defined CRM attributes and their transformation, typing and connection among themselves
    /// </summary>
    public class DatevQuery
    {
        /// <summary>
        /// Date and time of the execution of the fetch XML statement against the CRM system
        /// </summary>
        private readonly DateTime _dataRetrievedOn;

        /// <summary>
        /// Gets or sets the DATEV query type.
        /// </summary>
        /// <value>
        /// The DATEV query type.
        /// </value>
        public DatevQueryType DatevQueryType { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the DATEV query (primary key).
        /// </summary>
        /// <value>
        /// The identifier DATEV query (primary key).
        /// </value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets the DATEV attributes.
        /// </summary>
        /// <value>
        /// The DATEV attributes.
        /// </value>
        public Dictionary<DatevAttributeType, List<DatevAttribute>> DatevAttributes { get; }

        /// <summary>
        /// Gets the datev protocol (logged records for updates on the protocol entity).
        /// </summary>
        /// <value>
        /// The datev protocol.
        /// </value>
        public Queue<Entity> ProtokollRecords { get; } = new Queue<Entity>();

        /// <summary>
        /// Gets the CRM results.
        /// </summary>
        /// <value>
        /// The CRM results.
        /// </value>
        public EntityCollection CrmResults { get; }

        /// <summary>
        /// Gets or sets the name of the destination file in the DATEV exchange folder.
        /// </summary>
        /// <value>
        /// The name of the file.
        /// </value>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the protocol entity should be written
        /// </summary>
        /// <value>
        ///   <c>true</c> if [write protocol]; otherwise, <c>false</c>.
        /// </value>
        public bool WriteProtocol { get; set; }

        /// <summary>
        /// Gets or sets the name of the protocol field that should be logged in the protocol entity.
        /// </summary>
        /// <value>
        /// The name of the protocol field.
        /// </value>
        public string ProtocolFieldName { get; set; }

        /// <summary>
        /// Gets or sets the name of the query.
        /// </summary>
        /// <value>
        /// The name of the query.
        /// </value>
        public string QueryName { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatevQuery"/> class.
        /// </summary>
        /// <param name="queryId">The unique identifier of the DATEV query.</param>
        /// <param name="fetchXml">The fetch XML to be executed against the CRM service.</param>
        /// <param name="correlationAttribute">The name of the correlation attribute.</param>
        /// <param name="queryType">Type of the query.</param>
        /// <param name="tools">Service Context</param>
        /// <param name="disablePaging">if set to <c>true</c> the paging is disabled.</param>
        public DatevQuery(Guid queryId, string fetchXml, string correlationAttribute, DatevQueryType queryType, Tools tools, bool disablePaging = false)
        {
            tools.Trace("DatevQuery.ctor - Start");
            tools.Trace("DatevQuery.ctor - queryId: " + queryId.ToString());
            tools.Trace("DatevQuery.ctor - fetchXml: " + fetchXml);
            tools.Trace("DatevQuery.ctor - correlationAttribute: " + correlationAttribute);
            tools.Trace("DatevQuery.ctor - queryType: " + queryType.ToString());
            tools.Trace("DatevQuery.ctor - disablePaging: " + disablePaging.ToString());

            this.Id = queryId;
            this.DatevQueryType = queryType;
            // The correlation entry is seeded first with an empty id, so the correlation-value
            // list always exists and its first element always comes from the constructor argument
            // rather than from stored attribute rows.
            this.DatevAttributes = new Dictionary<DatevAttributeType, List<DatevAttribute>>
            {
                {
                    DatevAttributeType.CorrelationValue,
                    new List<DatevAttribute>
                    {
                        new DatevAttribute(
                            Guid.Empty,
                            tools)
                        {
                            // This name comes from the caller, not from a stored attribute row, so
                            // it is the first candidate whenever the correlation value is read.
                            CrmAttributeName = correlationAttribute,
                            DatevAttributeType = DatevAttributeType.CorrelationValue,
                            DatevQueryId = queryId
                        }
                    }
                }
            };

            // Only top-level attribute rows of this query are loaded; rows with a parent attribute
            // are excluded by the null condition on donau_parent_datevattributeid. The query id is
            // a Guid, so its string form is concatenated into the filter value as is.
            var fetch =
                "<fetch mapping='logical' version='1.0'>" +
                    "<entity name='donau_datevattribute'>" +
                        "<attribute name='donau_crm_attribute_name_str' />" +
                        "<attribute name='donau_datevqueryid' />" +
                        "<attribute name='donau_index_int' />" +
                        "<attribute name='donau_calculation_bit' />" +
                        "<attribute name='donau_datev_attribute_opt' />" +
                        "<attribute name='donau_default_value_str' />" +
                        "<attribute name='donau_formula_str' />" +
                        "<attribute name='donau_pattern_str' />" +
                        "<attribute name='donau_string_format_bit' />" +
                        "<attribute name='donau_condition_bit' />" +
                        "<attribute name='donau_condition_else_int' />" +
                        "<attribute name='donau_condition_operand1_int' />" +
                        "<attribute name='donau_condition_operand2_int' />" +
                        "<attribute name='donau_condition_operator_opt' />" +
                        "<attribute name='donau_condition_then_int' />" +
                        "<attribute name='donau_regex_bit' />" +
                        "<attribute name='donau_regex_group_int' />" +
                        "<attribute name='donau_regex_str' />" +
                        "<filter>" +
                            "<condition attribute='donau_datevqueryid' operator='eq' value='" + queryId.ToString() + "' />" +
                            "<condition attribute='donau_parent_datevattributeid' operator='null' />" +
                        "</filter>" +
                    "</entity>" +
                "</fetch>";

            // This request is not paged, so only the first page of attribute rows that the service
            // returns is read.
            var datevAttributes = tools.ServiceContext.CrmOrganizationService.RetrieveMultiple(new FetchExpression(fetch));
            // Each optional column is copied only when the returned entity contains it; absent
            // columns leave the DatevAttribute defaults in place.
            foreach (var datevAttribute in datevAttributes.Entities)
            {
                var attribute = new DatevAttribute(datevAttribute.Id, tools);

                if (datevAttribute.Contains("donau_crm_attribute_name_str"))
                {
                    attribute.CrmAttributeName = (string)datevAttribute["donau_crm_attribute_name_str"];
                }

                if (datevAttribute.Contains("donau_datevqueryid"))
                {
                    attribute.DatevQueryId = ((EntityReference)datevAttribute["donau_datevqueryid"]).Id;
                }

                if (datevAttribute.Contains("donau_formula_str"))
                {
                    attribute.Formula = (string)datevAttribute["donau_formula_str"];
                }

                if (datevAttribute.Contains("donau_calculation_bit"))
                {
                    attribute.IsCalculation = (bool)datevAttribute["donau_calculation_bit"];
                }

                if (datevAttribute.Contains("donau_string_format_bit"))
                {
                    attribute.IsStringFormat = (bool)datevAttribute["donau_string_format_bit"];
                }

                if (datevAttribute.Contains("donau_condition_bit"))
                {
                    attribute.IsCondition = (bool)datevAttribute["donau_condition_bit"];
                }

                if (datevAttribute.Contains("donau_regex_bit"))
                {
                    attribute.IsRegEx = (bool)datevAttribute["donau_regex_bit"];
                }

                if (datevAttribute.Contains("donau_regex_str"))
                {
                    attribute.RegularExpression = (string)datevAttribute["donau_regex_str"];
                }

                if (datevAttribute.Contains("donau_condition_else_int"))
                {
                    attribute.ElseIndex = (int)datevAttribute["donau_condition_else_int"];
                }

                if (datevAttribute.Contains("donau_condition_operand1_int"))
                {
                    attribute.Operand1Index = (int)datevAttribute["donau_condition_operand1_int"];
                }

                if (datevAttribute.Contains("donau_condition_operand2_int"))
                {
                    attribute.Operand2Index = (int)datevAttribute["donau_condition_operand2_int"];
                }

                if (datevAttribute.Contains("donau_condition_then_int"))
                {
                    attribute.ThenIndex = (int)datevAttribute["donau_condition_then_int"];
                }

                if (datevAttribute.Contains("donau_regex_group_int"))
                {
                    attribute.RegExGroup = (int)datevAttribute["donau_regex_group_int"];
                }

                if (datevAttribute.Contains("donau_pattern_str"))
                {
                    attribute.Pattern = (string)datevAttribute["donau_pattern_str"];
                }

                if (datevAttribute.Contains("donau_default_value_str"))
                {
                    attribute.DefaultValue = (string)datevAttribute["donau_default_value_str"];
                }

                if (datevAttribute.Contains("donau_condition_operator_opt"))
                {
                    // The stored option value is cast directly to ConditionOperator, so stored
                    // option values must match that enum's numeric values.
                    attribute.ConditionOperator = (ConditionOperator)((OptionSetValue)datevAttribute["donau_condition_operator_opt"]).Value;
                }

                // A row without an attribute type cannot be filed under any key and is skipped
                // entirely, even though its other fields were already read.
                if (datevAttribute.Contains("donau_datev_attribute_opt"))
                {
                    attribute.DatevAttributeType = (DatevAttributeType)((OptionSetValue)datevAttribute["donau_datev_attribute_opt"]).Value;
                }
                else
                {
                    // Skipped rows are never added to DatevAttributes, so they never contribute a
                    // value to any getter.
                    continue;
                }

                // Rows of the same type are appended in the order the service returned them, and
                // the typed getters take the first non-empty value in that order. Rows of type
                // CorrelationValue land behind the seeded correlation entry.
                List<DatevAttribute> datevAttributeList;
                if (this.DatevAttributes.TryGetValue(attribute.DatevAttributeType, out datevAttributeList))
                {
                    datevAttributeList.Add(attribute);
                }
                else
                {
                    this.DatevAttributes.Add(attribute.DatevAttributeType, new List<DatevAttribute> { attribute });
                }
            }

            // The caller's fetch XML must be a single well-formed element; XElement.Parse throws
            // on anything else before any record is retrieved.
            var fetchXmlElement = XElement.Parse(fetchXml);

            var pagingCookieAttribute = fetchXmlElement.Attribute("paging-cookie");
            var pageAttribute = fetchXmlElement.Attribute("page");

            // Paging attributes are added only when absent, so a caller-supplied page or cookie is
            // kept as the starting point of the loop.
            if (!disablePaging)
            {
                if (pagingCookieAttribute == null)
                {
                    // An empty cookie on the first request asks for page one without a position
                    // marker; later requests replace it with the cookie the service returned.
                    pagingCookieAttribute = new XAttribute("paging-cookie", string.Empty);
                    fetchXmlElement.Add(pagingCookieAttribute);
                }

                if (pageAttribute == null)
                {
                    pageAttribute = new XAttribute("page", 1);
                    fetchXmlElement.Add(pageAttribute);
                }
            }

            // The counter starts at 1 regardless of any page attribute already in the fetch XML,
            // so the second request always asks for page 2.
            var page = 1;
            // The timestamp is taken once, before the first request, and every protocol record
            // written later carries this same time.
            this._dataRetrievedOn = DateTime.Now;

            this.CrmResults = new EntityCollection();

            EntityCollection entityCollection;
            // Do/while so at least one request is always sent; with paging disabled the first page
            // is the whole result.
            do
            {
                entityCollection = tools.ServiceContext.CrmOrganizationService.RetrieveMultiple(new FetchExpression(fetchXmlElement.ToString()));
                // Results of every page are appended in retrieval order into a single collection.
                this.CrmResults.Entities.AddRange(entityCollection.Entities);

                if (disablePaging)
                {
                    break;
                }

                // The cookie and page number must both advance before the next request, otherwise
                // the service returns the same page again and the loop would not end while
                // MoreRecords stays true. Example: after page 1 returns MoreRecords, the next
                // request carries the returned cookie and page="2".
                pagingCookieAttribute.Value = entityCollection.PagingCookie ?? string.Empty;
                page++;
                pageAttribute.Value = page.ToString();
            }
            while (entityCollection.MoreRecords);
            tools.Trace("DatevQuery.ctor - End");
        }

        /// <summary>
        /// Writes the protokoll.
        /// </summary>
        public void WriteProtokoll()
        {
            // When protocol writing is off, nothing is queued and ProtokollRecords stays as it
            // was.
            if (!this.WriteProtocol)
            {
                return;
            }

            // One protocol entity is queued per retrieved record; the entities are only built here
            // and are not sent by this method.
            foreach (var record in this.CrmResults.Entities)
            {
                // The record id is the fallback whenever no protocol field is configured or the
                // record lacks that field.
                var protocolValue = record.Id.ToString();

                if (!string.IsNullOrWhiteSpace(this.ProtocolFieldName) && record.Contains(this.ProtocolFieldName))
                {
                    // The field value is logged through ToString, so reference or option-set
                    // values appear in their object string form rather than as a name.
                    protocolValue = record[this.ProtocolFieldName].ToString();
                }

                // Calling this method twice queues every record twice, because the queue is never
                // cleared.
                this.ProtokollRecords.Enqueue(
                    new Entity("donau_datevprotocol")
                    {
                        ["donau_name"] = string.Format("DATEV Export - {0} - {1:s}", this.QueryName, this._dataRetrievedOn),
                        ["donau_entitaetsname_str"] = record.LogicalName,
                        ["donau_entitaetsid_str"] = protocolValue
                    });
            }
        }

        /// <summary>
        /// Gets the text value for all DatevAttributes of the given DatevAttributeType.
        /// Note: First non empty value of all DatevAttributes will be returned.
        /// </summary>
        /// <param name="attributeType">Type of the attribute.</param>
        /// <param name="record">The record.</param>
        /// <returns>Text value of a DatevAttribute.</returns>
        public string GetTextValue(DatevAttributeType attributeType, Entity record)
        {
            List<DatevAttribute> attributes;
            // An attribute type with no configured rows returns null rather than throwing.
            if (!this.DatevAttributes.TryGetValue(attributeType, out attributes))
            {
                return null;
            }

            // Every row is tried in list order and whitespace-only results are skipped, so a blank
            // value from an earlier row falls through to the next one.
            return attributes
                   .Select(datevAttribute => datevAttribute.GetTextValue(record))
                   .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Gets the date time value for all DatevAttributes of the given DatevAttributeType.
        /// Note: First non empty value of all DatevAttributes will be returned.
        /// </summary>
        /// <param name="attributeType">Type of the attribute.</param>
        /// <param name="record">The record.</param>
        /// <returns>Date time value of a DatevAttribute.</returns>
        public DateTime? GetDateTimeValue(DatevAttributeType attributeType, Entity record)
        {
            List<DatevAttribute> attributes;

            // Unlike the text getter, only null counts as empty here, so any non-null value of the
            // first row that yields one wins.
            return !this.DatevAttributes.TryGetValue(attributeType, out attributes)
                   ? null
                   : attributes
                   .Select(datevAttribute => datevAttribute.GetDateTimeValue(record))
                   .FirstOrDefault(value => value != null);
        }

        /// <summary>
        /// Gets the number value for all DatevAttributes of the given DatevAttributeType.
        /// Note: First non empty value of all DatevAttributes will be returned.
        /// </summary>
        /// <param name="attributeType">Type of the attribute.</param>
        /// <param name="record">The record.</param>
        /// <returns>Number value of a DatevAttribute.</returns>
        public decimal? GetNumberValue(DatevAttributeType attributeType, Entity record)
        {
            List<DatevAttribute> attributes;

            return !this.DatevAttributes.TryGetValue(attributeType, out attributes)
                   ? null
                   : attributes
                   .Select(datevAttribute => datevAttribute.GetNumberValue(record))
                   .FirstOrDefault(value => value != null);
        }

        /// <summary>
        /// Gets the boolean value for all DatevAttributes of the given DatevAttributeType.
        /// Note: First non empty value of all DatevAttributes will be returned.
        /// </summary>
        /// <param name="attributeType">Type of the attribute.</param>
        /// <param name="record">The record.</param>
        /// <returns>Boolean value of a DatevAttribute.</returns>
        public bool? GetBooleanValue(DatevAttributeType attributeType, Entity record)
        {
            List<DatevAttribute> attributes;

            return !this.DatevAttributes.TryGetValue(attributeType, out attributes)
                   ? null
                   : attributes
                   .Select(datevAttribute => datevAttribute.GetBooleanValue(record))
                   .FirstOrDefault(value => value != null);
        }

        /// <summary>
        /// Gets the value for all DatevAttributes of the given DatevAttributeType.
        /// Note: First non empty value of all DatevAttributes will be returned.
        /// </summary>
        /// <param name="attributeType">Type of the attribute.</param>
        /// <param name="record">The record.</param>
        /// <returns>Object value of a DatevAttribute.</returns>
        public object GetValue(DatevAttributeType attributeType, Entity record)
        {
            List<DatevAttribute> attributes;

            // An empty string returned by a row counts as a value here and stops the search,
            // unlike in GetTextValue.
            return !this.DatevAttributes.TryGetValue(attributeType, out attributes)
                   ? null
                   : attributes
                   .Select(datevAttribute => datevAttribute.GetValue(record))
                   .FirstOrDefault(value => value != null);
        }
    }
}
