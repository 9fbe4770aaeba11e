/*
 * Wraps query results from the Xrm SDK into records keyed by attribute name. FetchResultCollection
 * builds one FetchResult per Entity, and each FetchResult turns every attribute into a ResultField
 * holding the raw value, the formatted text, the source entity and attribute names and, for money,
 * a currency id. Values read through linked entities arrive as AliasedValue and are unwrapped, so
 * the field names the linked entity and attribute rather than the outer entity. Records can be
 * looked up by name, merged without overwriting fields they already hold, compared by content and
 * rendered as text for tracing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Microsoft.Xrm.Sdk;


namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    /// <summary>
    /// helper-class for a single resulfield
    /// </summary>
    public class ResultField
    {
        public Object Value { get; set; }
        public String FormatedValue { get; set; }
        public String EntityName { get; set; }
        public String AttributeName { get; set; }
        public Guid TransactionCurrencyId { get; set; }



        /// <summary>
        /// Prefers the formatted text; without it an EntityReference prints as logical name, " - "
        /// and id, and a null value prints as [null].
        /// </summary>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(FormatedValue))
                return FormatedValue;

            var entityReference = Value as EntityReference;
            if (entityReference != null)
                return entityReference.LogicalName + " - " + entityReference.Id;

            return Value == null ? "[null]" : Value.ToString();
        }



        public override Boolean Equals(Object obj)
        {
            var field = obj as ResultField;
            return field != null && Equals(field);
        }



        /// <summary>
        /// Only Value and FormatedValue take part, so two fields from different entities or
        /// attributes that hold the same value and text are equal.
        /// </summary>
        public Boolean Equals(ResultField other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Object.Equals(other.Value, Value)
                && Object.Equals(other.FormatedValue, FormatedValue);
        }



        /// <summary>
        /// Hashes the same two properties that Equals compares, so equal fields hash alike;
        /// unchecked lets the multiply by 397 wrap on overflow instead of throwing in a checked
        /// build.
        /// </summary>
        public override Int32 GetHashCode()
        {
            unchecked
            {
                return ((Value != null ? Value.GetHashCode() : 0) * 397) ^
                       (FormatedValue != null ? FormatedValue.GetHashCode() : 0);
            }
        }
    }



    /// <summary>
    /// helperclass for a single result-record
    /// </summary>
    public class FetchResult
    {
        /// <summary>
        /// Key = logical attributeName
        /// Value = the attribute value
        /// </summary>
        protected Dictionary<string, ResultField> _content = new Dictionary<string, ResultField>();



        public FetchResult(string resultName, ResultField resultField)
        {
            _content.Add(resultName, resultField);
        }



        /// <summary>
        /// Each attribute of the entity becomes one field stored under its original key, so aliased
        /// keys such as member.amount keep their dotted form as the lookup name.
        /// </summary>
        public FetchResult(Entity result)
        {
            if (result == null)
                throw new ArgumentNullException("result");


            foreach (var attribute in result.Attributes)
            {
                var resultField = new ResultField
                {
                    EntityName = result.LogicalName,
                    AttributeName = attribute.Key
                };


                //check if the value is an aliased-value for example get-values from linked entities
                var linkedResult = attribute.Value as AliasedValue;
                // An aliased value is unwrapped, and the field then reports the linked entity and
                // attribute instead of the outer entity and the alias key.
                if (linkedResult != null)
                {
                    resultField.Value = linkedResult.Value;
                    resultField.EntityName = linkedResult.EntityLogicalName;
                    resultField.AttributeName = linkedResult.AttributeLogicalName;


                    //if the record is a money format, the id of the transactioncurrency of the main-entity will be selected
                    if (linkedResult.Value is Money)
                    {
                        //the result test are convert from a string (ex. member.transactioncurrency) into target.transactioncurrency
                        string targetEntity = attribute.Key.Split('.').First();
                        // For the key member.amount the prefix is member, so the currency is read
                        // from the aliased column member.transactioncurrencyid, whose inner value
                        // is cast to EntityReference.
                        if (result.Contains(targetEntity + ".transactioncurrencyid"))
                            resultField.TransactionCurrencyId = ((EntityReference)((AliasedValue)result[targetEntity + ".transactioncurrencyid"]).Value).Id;
                    }
                }
                else
                {
                    //simple value access
                    resultField.Value = attribute.Value;
                }


                if (result.FormattedValues.ContainsKey(attribute.Key))
                    resultField.FormatedValue = result.FormattedValues[attribute.Key];


                // Whenever the record itself carries transactioncurrencyid, every money field
                // takes that currency id, aliased ones included, replacing an id set from the
                // linked entity above.
                if (resultField.Value is Money && result.Contains("transactioncurrencyid"))
                    resultField.TransactionCurrencyId = ((EntityReference)result["transactioncurrencyid"]).Id;


                _content.Add(attribute.Key, resultField);
            }
        }



        public int Count
        {
            get { return _content.Count; }
        }



        /// <summary>
        /// A missing name throws the exception built by Tools.CreateException with code 5013 and
        /// the requested name, rather than returning null.
        /// </summary>
        public Torvarix.Crm.BingMapsInterface.PlugIn.Types.ResultField this[string fieldName]
        {
            get
            {
                if (_content.ContainsKey(fieldName) == false)
                    throw Tools.CreateException(5013, "Attribute not found in FetchResult", new Dictionary<string, object> { { "AttributeName", fieldName } });

                return _content[fieldName];
            }
        }



        public Boolean Contains(string fieldName)
        {
            return _content.ContainsKey(fieldName);
        }



        /// <summary>
        /// Returns a new record and leaves both inputs unchanged. Fields already present here win;
        /// only keys missing here are copied from the other result. The dictionary is new, but the
        /// ResultField objects are shared with both inputs.
        /// </summary>
        public FetchResult Merge(FetchResult result)
        {
            var merged = (FetchResult)MemberwiseClone();
            merged._content = new Dictionary<string, ResultField>(_content);

            //merge all attributes of the new result into the old result if nessesary
            var missingAttributes = result._content.Where(attribute => merged._content.ContainsKey(attribute.Key) == false);
            foreach (var attribute in missingAttributes)
                merged._content.Add(attribute.Key, attribute.Value);

            return merged;
        }



        public override string ToString()
        {
            var result = new StringBuilder();
            foreach (var attribute in _content)
            {
                // The documentbody value is replaced by its length, taken by casting the value to
                // string, to keep the text short.
                if (attribute.Key == "documentbody")
                {
                    var length = "n/a";
                    if (attribute.Value != null)
                        length = ((string)attribute.Value.Value).Length.ToString(CultureInfo.InvariantCulture);
                    result.AppendLine(attribute.Key + ": ...(" + length + ")");
                }
                else
                {
                    result.AppendLine(attribute.Key + ": " + (attribute.Value != null ? attribute.Value.ToString() : "[null]"));
                }
            }
            return result.ToString();
        }



        /// <summary>
        /// Equal when both hold the same number of keys and every key here exists in the other with
        /// a field that is equal by ResultField.Equals; together these two checks require identical
        /// key sets.
        /// </summary>
        public bool Equals(FetchResult other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            //compare the length of the dictionary
            if (Count != other.Count)
                return false;

            //compare Key and Value of each entry of the dictionary
            return _content.All(field => other.Contains(field.Key) && other[field.Key].Equals(field.Value));
        }



        /// <summary>
        /// Built from the field names, which results that are equal by Equals share.
        /// </summary>
        public override int GetHashCode()
        {
            if (_content == null)
                return 0;
            // XOR over the key hashes does not depend on dictionary order, and results that are
            // equal by Equals have the same keys, so they hash alike.
            return _content.Keys.Aggregate(0, (hash, key) => hash ^ key.GetHashCode());
        }



        public override bool Equals(object obj)
        {
            var other = obj as FetchResult;
            return other != null && Equals(other);
        }
    }



    /// <summary>
    /// Collectionclass for a group from FetchResult
    /// </summary>
    public class FetchResultCollection : System.Collections.ObjectModel.Collection<FetchResult>
    {
        public FetchResultCollection(FetchResult singleResult)
        {
            if (singleResult != null)
                Add(singleResult);
        }



        /// <summary>
        /// A null collection, a null entity list or an empty list leaves the collection empty.
        /// </summary>
        public FetchResultCollection(EntityCollection result)
        {
            if (result == null || result.Entities == null || result.Entities.Count == 0)
                return;

            foreach (var entity in result.Entities)
                //here a new fetchresult() is sent to the add-method
                Add(new FetchResult(entity));
        }



        public FetchResultCollection()
        { }



        public void AppendResults(EntityCollection results)
        {
            if (results == null || results.Entities == null || results.Entities.Count == 0)
                return;

            foreach (var entity in results.Entities)
                Add(new FetchResult(entity));
        }



        public void AddRange(IEnumerable<FetchResult> results)
        {
            foreach (var entry in results)
                Add(entry);
        }



        /// <summary>
        /// Each record's text already ends with a newline, so AppendLine leaves a blank line
        /// between records.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            foreach (var result in this)
                sb.AppendLine(result.ToString());

            return sb.ToString();
        }
    }
}
