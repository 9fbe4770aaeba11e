using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    /// <summary>
    /// Represents a DATEV attribute and holds all required information for reading it's value from a CRM record
    /// </summary>
    public class DatevAttribute
    {
        /// <summary>
        /// value only required for editing and importing
        /// </summary>
        public Guid DatevQueryId { private get; set; }
        /// <summary>
        /// value only required for editing and importing
        /// </summary>
        public DatevAttributeType DatevAttributeType { get; set; }
        /// <summary>
        /// Contains the attributes that this DatevAttribute instance relies on.
        /// If it is a composite, it will also contain the attributes that a composite component relies on, and so on.
        /// This dictionary is the reason to put it into a separate .cs file.
        /// </summary>
        private readonly Dictionary<int, DatevAttribute> _components;

        private readonly Tools _tools;

        /// <summary>
        /// Name of the attribute in CRM that contains the value, that will be exported to DATEV.
        /// The name of the CRM attribute is saved as a string in the CRM entity.
        /// </summary>
        public string CrmAttributeName { private get; set; }

        /// <summary>
        /// a default value of the same type as specified in "DatevAttributeType"
        /// </summary>
        public string DefaultValue { private get; set; }

        /// <summary>
        /// creates a string from a composition of different CRM attributes and freetext if required
        /// </summary>
        public bool IsStringFormat { private get; set; }
        /// <summary>
        /// only required if "IsStringFormat" is true.
        /// The format pattern parameters need to use the index of the DatevAttributeComponent instead of an index.
        /// </summary>
        public string Pattern { private get; set; }

        /// <summary>
        /// uses a sourround attribute that doesn't need a name --> value can be calculated from a formula.
        /// </summary>
        public bool IsCalculation { private get; set; }
        /// <summary>
        /// string with a mathematical formula, that can contain several parameters. The index of the DatevAttributeComponent is used in the formula
        /// </summary>
        public string Formula { private get; set; }

        /// <summary>
        /// a attribute that can contain a Regular Expression
        /// </summary>
        public bool IsRegEx { private get; set; }
        /// <summary>
        /// string with a regular expression
        /// </summary>
        public string RegularExpression { private get; set; }
        /// <summary>
        /// <see cref="System.Text.RegularExpressions.Group"/>
        /// </summary>
        public int RegExGroup { private get; set; }

        /// <summary>
        /// attribute represents an excel if/else condition
        /// </summary>
        public bool IsCondition { private get; set; }
        /// <summary>
        /// left operand of the condition ("if left operand = right operand then..."), uses the index of a DatevAttributeComponent
        /// </summary>
        public int Operand1Index { private get; set; }
        /// <summary>
        /// right operand of the condition ("if left operand = right operand then..."), uses the index of a DatevAttributeComponent
        /// </summary>
        public int Operand2Index { private get; set; }
        /// <summary>
        /// the output value, if "IsCondition" is true and the result of the comparison is "true"
        /// </summary>
        public int ThenIndex { private get; set; }
        /// <summary>
        /// the output value, if "IsCondition" is true and the result of the comparison is "false"
        /// </summary>
        public int ElseIndex { private get; set; }
        /// <summary>
        /// comparison operator ("if left operand = right operand then...")
        /// </summary>
        public ConditionOperator ConditionOperator { private get; set; }
        /// <summary>
        /// Constructor of DatevAttribute class.
        /// </summary>
        /// <param name="attributeId">GUID of the current datev attribute.</param>
        /// <param name="tools">instance of Tools class.</param>
        public DatevAttribute(Guid attributeId, Tools tools)
        {
            _tools = tools;
            _components = new Dictionary<int, DatevAttribute>();

            // A Guid.Empty id gives a leaf with no components and skips the query. Every other id
            // costs one RetrieveMultiple, plus one for each component below it.
            if (attributeId == Guid.Empty) return;

            var fetchXml = $@"<fetch mapping='logical' version='1.0'>
                                <entity name='donau_datevattribute'>
                                <attribute name='donau_index_int' />
                                <attribute name='donau_crm_attribute_name_str' />
                                <attribute name='donau_datevqueryid' />
                                <attribute name='donau_calculation_bit' />
                                <attribute name='donau_default_value_str' />
                                <attribute name='donau_formula_str' />
                                <attribute name='donau_pattern_str' />
                                <attribute name='donau_string_format_bit' />
                                <attribute name='donau_condition_bit' />
                                <attribute name='donau_condition_else_int' />
                                <attribute name='donau_condition_operand1_int' />
                                <attribute name='donau_condition_operand2_int' />
                                <attribute name='donau_condition_operator_opt' />
                                <attribute name='donau_condition_then_int' />
                                <attribute name='donau_regex_bit' />
                                <attribute name='donau_regex_group_int' />
                                <attribute name='donau_regex_str' />
                                <filter>
                                    <condition attribute='donau_parent_datevattributeid' operator='eq' value='{attributeId}' />
                                </filter>
                                </entity>
                            </fetch>";

            //query all components that build this one
            var components = tools.ServiceContext.CrmOrganizationService.RetrieveMultiple(new FetchExpression(fetchXml));
            //loop and call the constructor again to retrieve the attributes of all components
            foreach (var component in components.Entities)
            {
                // Recursion builds the component's own sub-components before its properties are
                // set. The nesting depth of the stored tree is therefore the recursion depth.
                var comp = new DatevAttribute(component.Id, tools);
                if (component.Contains("donau_crm_attribute_name_str"))
                {
                    comp.CrmAttributeName = (string)component["donau_crm_attribute_name_str"];
                }
                if (component.Contains("donau_datevqueryid"))
                {
                    comp.DatevQueryId = ((EntityReference)component["donau_datevqueryid"]).Id;
                }

                if (component.Contains("donau_formula_str"))
                {
                    comp.Formula = (string)component["donau_formula_str"];
                }
                if (component.Contains("donau_calculation_bit"))
                {
                    comp.IsCalculation = (bool)component["donau_calculation_bit"];
                }

                if (component.Contains("donau_string_format_bit"))
                {
                    comp.IsStringFormat = (bool)component["donau_string_format_bit"];
                }

                if (component.Contains("donau_condition_bit"))
                {
                    comp.IsCondition = (bool)component["donau_condition_bit"];
                }
                if (component.Contains("donau_regex_bit"))
                {
                    comp.IsRegEx = (bool)component["donau_regex_bit"];
                }

                if (component.Contains("donau_regex_str"))
                {
                    comp.RegularExpression = (string)component["donau_regex_str"];
                }

                if (component.Contains("donau_condition_else_int"))
                {
                    comp.ElseIndex = (int)component["donau_condition_else_int"];
                }
                if (component.Contains("donau_condition_operand1_int"))
                {
                    comp.Operand1Index = (int)component["donau_condition_operand1_int"];
                }
                if (component.Contains("donau_condition_operand2_int"))
                {
                    comp.Operand2Index = (int)component["donau_condition_operand2_int"];
                }
                if (component.Contains("donau_condition_then_int"))
                {
                    comp.ThenIndex = (int)component["donau_condition_then_int"];
                }
                if (component.Contains("donau_regex_group_int"))
                {
                    comp.RegExGroup = (int)component["donau_regex_group_int"];
                }

                if (component.Contains("donau_pattern_str"))
                {
                    comp.Pattern = (string)component["donau_pattern_str"];
                }
                if (component.Contains("donau_default_value_str"))
                {
                    comp.DefaultValue = (string)component["donau_default_value_str"];
                }
                if (component.Contains("donau_condition_operator_opt"))
                {
                    // The option set's integer is cast straight onto ConditionOperator. Stored
                    // option values must match the enum's numbers.
                    comp.ConditionOperator = (ConditionOperator)((OptionSetValue)component["donau_condition_operator_opt"]).Value;
                }

                //insert the returned component into a list
                _components.Add((int)component["donau_index_int"], comp);
            }
        }

        /// <summary>
        /// Returns the raw stored value (reference, Money, option set, string, etc.) rather than
        /// text. The equality and null checks use it so that types can be compared. Condition and
        /// regex settings are not looked at here, only string format, calculation and the plain
        /// attribute, in that order.
        /// </summary>
        public object GetValue(Entity record)
        {
            if (IsStringFormat)
            {
                // Pattern placeholders are component indexes, so "{1}-{2}" joins the values of
                // components 1 and 2.
                return string.Format(Pattern, Tools.GenerateStringFormatParamsArray(_components, record));
            }
            else if (IsCalculation)
            {
                throw new NotImplementedException();
            }
            else if (string.IsNullOrWhiteSpace(CrmAttributeName) || !record.Contains(CrmAttributeName))
            {
                // Returns DefaultValue unchanged when there is no attribute name or the record
                // lacks the column. This may itself be null.
                return DefaultValue;
            }
            else
            {
                var value = record[CrmAttributeName];
                // Values from linked entities arrive wrapped in AliasedValue. The wrapper is
                // removed so callers see the underlying type.
                return value is AliasedValue alias ? alias.Value : value;
            }
        }

        /// <summary>
        /// Date resolution. Condition takes precedence over calculation, then string format, then
        /// the CRM attribute, with DefaultValue as the fallback text.
        /// </summary>
        public DateTime? GetDateTimeValue(Entity record)
        {
            if (IsCondition)
            {
                // Then and Operand2 must exist. Operand1 may be missing only for operators ordered
                // at or after Not in the enum (Not, Null, NotNull use only operand 2). Reordering
                // the enum changes this rule.
                if (!_components.ContainsKey(ThenIndex) || !_components.ContainsKey(Operand2Index) || (!_components.ContainsKey(Operand1Index) && ConditionOperator < ConditionOperator.Not))
                {
                    return null;
                }
                var condition = EvaluateCondition(_components.GetValueOrDefault(Operand1Index), _components[Operand2Index], record);
                // A null result (an operand that could not be evaluated) is treated like false and
                // goes to the else branch.
                if (condition.HasValue && condition.Value)
                {
                    return _components[ThenIndex].GetDateTimeValue(record);
                }
                // With no else component the result is null rather than a default date.
                return _components.TryGetValue(ElseIndex, out var ifFalse) ? ifFalse.GetDateTimeValue(record) : null;
            }
            else if (IsCalculation && !string.IsNullOrWhiteSpace(Formula))
            {
                throw new NotImplementedException();
            }
            else
            {
                var value = DefaultValue;
                if (IsStringFormat)
                {
                    value = string.Format(Pattern, Tools.GenerateStringFormatParamsArray(_components, record));
                }
                else if (!string.IsNullOrWhiteSpace(CrmAttributeName) && record.Contains(CrmAttributeName))
                {
                    var val = record[CrmAttributeName];
                    if (val is AliasedValue alias)
                    {
                        val = alias.Value;
                    }
                    // Non-string values become null here. Only a real DateTime is returned
                    // directly, and any other type falls through to a failed parse and null.
                    value = val as string;
                    if (value == null && val is DateTime t)
                    {
                        return t;
                    }
                }

                // TryParse uses the current culture, so the same text can parse differently on
                // servers with different regional settings.
                if (DateTime.TryParse(value, out var result))
                {
                    return result;
                }

                return null;
            }
        }

        /// <summary>
        /// Evaluate how the value of a DatevAttribute instance is calculated and returns its value.
        /// Depending on the type of the calculation, the method is called recursively.
        /// Finally it will return a string that can be saved in a DatevMasterDataModel instance.
        /// </summary>
        /// <param name="record">A record that contains the required values.</param>
        /// <returns>The value of a DatevAttribute instance by evaluating how it is calculated in CRM.</returns>
        public string GetTextValue(Entity record)
        {
            // The trace lines record the configuration being evaluated, so a wrong export value
            // can be traced back to its attribute setup.
            _tools.Trace("DatevAttribute.GetTextValue - Start");
            _tools.Trace($"DatevAttribute.GetTextValue - DatevQueryId: {DatevQueryId}");
            _tools.Trace($"DatevAttribute.GetTextValue - DatevAttributeType: {DatevAttributeType}");
            _tools.Trace("DatevAttribute.GetTextValue - DefaultValue: " + DefaultValue);

            // The branch order fixes precedence: string format, then calculation, then regex, then
            // condition, then the CRM attribute. An attribute with several flags set uses only the
            // first that applies.
            if (IsStringFormat)
            {
                var value = string.Format(Pattern, Tools.GenerateStringFormatParamsArray(_components, record));
                _tools.Trace("DatevAttribute.GetTextValue - End - StringFormat: " + value);
                return value;
            }
            if (IsCalculation && !string.IsNullOrWhiteSpace(Formula))
            {
                // Component values are substituted into the formula text before it is evaluated.
                // With component 1 = 10 and 2 = 2.5, "{1}*{2}" becomes "10*2.5".
                var result = Tools.EvaluateFormula(string.Format(Formula, Tools.GenerateStringFormatParamsArray(_components, record)));
                // Invariant culture keeps "." as the decimal separator, e.g. 25.5 gives "25.5" and
                // not "25,5".
                var value = result.ToString(CultureInfo.InvariantCulture);
                _tools.Trace("DatevAttribute.GetTextValue - End - IsCalculation: " + value);
                return value;
            }
            // A regex flag without a pattern is skipped, and evaluation falls through to the later
            // branches.
            if (IsRegEx && !string.IsNullOrWhiteSpace(RegularExpression))
            {
                var x = EvaluateRegEx(record);
                _tools.Trace("DatevAttribute.GetTextValue - End - IsRegEx: " + x);
                return x;
            }
            if (IsCondition)
            {
                // Same operand rule as in GetDateTimeValue: Operand1 is optional only for
                // operators at or after Not.
                if (!_components.ContainsKey(ThenIndex) || !_components.ContainsKey(Operand2Index) || (!_components.ContainsKey(Operand1Index) && ConditionOperator < ConditionOperator.Not))
                {
                    _tools.Trace("DatevAttribute.GetTextValue - End - Parameters missing: [null]");
                    return null;
                }
                var condition = EvaluateCondition(_components.GetValueOrDefault(Operand1Index), _components[Operand2Index], record);
                if (condition.HasValue && condition.Value)
                {
                    var value = _components[ThenIndex].GetTextValue(record);
                    _tools.Trace("DatevAttribute.GetTextValue - End - Condition True: " + value);
                    return value;
                }
                else
                {
                    // With no else component a false or undecidable condition yields null.
                    var value = _components.TryGetValue(ElseIndex, out var ifFalse) ? ifFalse.GetTextValue(record) : null;
                    _tools.Trace("DatevAttribute.GetTextValue - End - Condition False: " + value);
                    return value;
                }
            }
            // Whitespace-only names count as absent. The default is returned as stored, with no
            // formatting.
            if (string.IsNullOrWhiteSpace(CrmAttributeName) || !record.Contains(CrmAttributeName))
            {
                _tools.Trace("DatevAttribute.GetTextValue - End - no CRM Value: " + DefaultValue);
                return DefaultValue;
            }

            _tools.Trace("DatevAttribute.GetTextValue - CrmAttributeName: " + CrmAttributeName);

            // Whatever the column's type, the result is turned into text below.
            var val = record[CrmAttributeName];
            if (val is AliasedValue alias)
            {
                val = alias.Value;
            }
            if (val is string s)
            {
                _tools.Trace("DatevAttribute.GetTextValue - End: " + s);
                return s;
            }
            // The type name is only traced. The switch below does the conversion.
            var typeName = val.GetType().Name;
            _tools.Trace("DatevAttribute.GetTextValue - typeName: " + typeName);
            switch (val)
            {
                case EntityReference reference:
                    // A lookup is exported as its Name, not its id. Name is only filled when the
                    // query returned it, so it can be null.
                    var name = reference.Name;
                    _tools.Trace("DatevAttribute.GetTextValue - End: " + name);
                    return name;
                case Money money:
                    // The Money amount is written with invariant culture, e.g. 1234.50 gives
                    // "1234.50", without a currency symbol.
                    var amountText = money.Value.ToString(CultureInfo.InvariantCulture);
                    _tools.Trace("DatevAttribute.GetTextValue - End: " + amountText);
                    return amountText;
                case OptionSetValue optionSet:
                    // An option set is exported as its integer value, not its label.
                    var optionText = optionSet.Value.ToString(CultureInfo.InvariantCulture);
                    _tools.Trace("DatevAttribute.GetTextValue - End: " + optionText);
                    return optionText;
                default:
                    // All other types, such as dates, numbers and bools, use their own ToString,
                    // which depends on the current culture.
                    var text = val.ToString();
                    _tools.Trace("DatevAttribute.GetTextValue - End: " + text);
                    return text;
            }
        }

        /// <summary>
        /// Evaluates a regular expression of this attribute. It will use the first inner attribute value as an input value.
        /// If this does not exits, it will use the value of "CrmAttributeName" if it exits.
        /// Lastly, if "CrmAttributeName" does not exist or has no value, it will use the default name.
        /// </summary>
        /// <param name="record">Record of an entity.</param>
        /// <returns>The evaluated regular expression.</returns>
        private string EvaluateRegEx(Entity record)
        {
            //get the first inner attribute value as input value
            string inputValue = null;
            // The input comes from the first entry in the components dictionary's enumeration,
            // which is not sorted by index.
            if (_components.Any())
            {
                inputValue = _components.First().Value.GetTextValue(record);
            }
            //if it does not exist and this attribute has a name use it's value as input value
            if (string.IsNullOrWhiteSpace(inputValue))
            {
                // Only if the component gave empty or whitespace text does the attribute value or
                // default take over.
                if (string.IsNullOrWhiteSpace(CrmAttributeName) || !record.Contains(CrmAttributeName))
                {
                    //otherwise use the default value -> this might be empty
                    inputValue = DefaultValue;
                }
                else
                {
                    var value = record[CrmAttributeName];
                    // Only string values are used as input. A non-string column gives null input
                    // and so a null result.
                    inputValue = value is AliasedValue alias ? alias.Value as string : value as string;
                }
            }

            //if no input value was deterimined return null
            if (string.IsNullOrWhiteSpace(inputValue)) return null;

            //get the regex for this DatevAttribute
            var regex = new Regex(RegularExpression);
            //match the regex with the input value
            var match = regex.Match(inputValue);
            //if it was successful and the configured group was found
            if (match.Success && match.Groups.Count > RegExGroup)
            {
                //return the configured group string
                return match.Groups[RegExGroup].Value;
            }
            else
            {
                //otherwise return null
                return null;
            }
        }

        /// <summary>
        /// Evaluates a condition (if left operand = right operand then...).
        /// It determines the value of both operands and checks the validity of the condition.
        /// </summary>
        /// <param name="operand1Attribute">The left operand which is used in the condition. It is a DatevAttribute.</param>
        /// <param name="operand2Attribute">The right operand which is used in the condition. It is a DatevAttribute.</param>
        /// <param name="record">Record of an entity.</param>
        /// <returns>If the condition is true it returns true otherwise false.</returns>
        private bool? EvaluateCondition(DatevAttribute operand1Attribute, DatevAttribute operand2Attribute, Entity record)
        {
            // Operators without a case here produce null. The callers treat null as false.
            switch (ConditionOperator)
            {
                case ConditionOperator.Equal:
                case ConditionOperator.NotEqual:
                    {
                        //get operand values
                        var operand1Value = operand1Attribute.GetValue(record);
                        // Raw values are fetched so that references, option sets and Money can be
                        // compared by type, not by text.
                        var operand2Value = operand2Attribute.GetValue(record);

                        bool isEqual;
                        switch (operand1Value)
                        {
                            case EntityReference entityReference:
                                var guid = entityReference.Id;
                                //determine the second operand value
                                switch (operand2Value)
                                {
                                    //comparison of two references
                                    case EntityReference entityReference2:
                                        // References are equal when their ids match. The entity
                                        // name and logical name are ignored.
                                        isEqual = guid == entityReference2.Id;
                                        break;
                                    //comparison of a GUID and reference
                                    case Guid guid2:
                                        isEqual = guid == guid2;
                                        break;
                                    //assume it is a GUID as a string
                                    default:
                                        // Falls back to the text value, so a component that yields
                                        // a GUID string can be compared with a lookup. Unparsable
                                        // text counts as not equal.
                                        var guidString = operand2Attribute.GetTextValue(record);
                                        isEqual = Guid.TryParse(guidString, out var guid3) && guid == guid3;
                                        break;
                                }

                                break;
                            //comparison of an option set value and another value (hopefully it is a number)
                            case OptionSetValue optionSetValue:
                                // An option set is compared numerically. Operand 2 must resolve to
                                // a number, e.g. "100000001" matches option value 100000001.
                                var val = optionSetValue.Value;
                                var number = operand2Attribute.GetNumberValue(record);
                                isEqual = number.HasValue && number.Value == val;
                                break;
                            //comparison of Money and a number
                            case Money money:
                                var value = money.Value;
                                var number2 = operand2Attribute.GetNumberValue(record);
                                // Money is compared on its amount only, e.g. Money(10.00) equals a
                                // number value of 10.
                                isEqual = number2.HasValue && number2.Value == value;
                                break;
                            default:
                                //default: rely on the Equals implementation of both objects (if entities with same ID are involved it won't work)
                                isEqual = Equals(operand1Value, operand2Value);
                                break;
                        }
                        //evaluate the operator
                        return ConditionOperator == ConditionOperator.Equal ? isEqual : !isEqual;
                    }
                case ConditionOperator.Less:
                case ConditionOperator.LessOrEqual:
                case ConditionOperator.Greater:
                case ConditionOperator.GreaterOrEqual:
                    {
                        var operand1Value = operand1Attribute.GetNumberValue(record);
                        var operand2Value = operand2Attribute.GetNumberValue(record);

                        // If either side is not numeric the result is null, so the condition goes
                        // to its else branch.
                        if (!operand1Value.HasValue || !operand2Value.HasValue)
                        {
                            return null;
                        }

                        switch (ConditionOperator)
                        {
                            case ConditionOperator.Less:
                                // Both operands are already known to have values here, so the
                                // comparison alone decides.
                                return operand1Value.GetValueOrDefault() < operand2Value.GetValueOrDefault() && operand1Value.HasValue && operand2Value.HasValue;
                            case ConditionOperator.LessOrEqual:
                                return operand1Value.GetValueOrDefault() <= operand2Value.GetValueOrDefault() && operand1Value.HasValue && operand2Value.HasValue;
                            case ConditionOperator.Greater:
                                return operand1Value.GetValueOrDefault() > operand2Value.GetValueOrDefault() && operand1Value.HasValue && operand2Value.HasValue;
                            case ConditionOperator.GreaterOrEqual:
                                return operand1Value.GetValueOrDefault() >= operand2Value.GetValueOrDefault() && operand1Value.HasValue && operand2Value.HasValue;
                            default:
                                return null;
                        }
                    }
                case ConditionOperator.Like:
                    {
                        var operand1Value = operand1Attribute.GetTextValue(record);
                        var operand2Value = operand2Attribute.GetTextValue(record);

                        // Operand 2 is used as a regular expression and is not anchored. "AB"
                        // matches "XABY", while "^AB$" needs an exact match. Empty or whitespace
                        // operands give false.
                        return !string.IsNullOrWhiteSpace(operand1Value) && !string.IsNullOrWhiteSpace(operand2Value) && new Regex(operand2Value).IsMatch(operand1Value);
                    }
                case ConditionOperator.And:
                case ConditionOperator.Or:
                case ConditionOperator.Xor:
                    {
                        var operand1Value = operand1Attribute.GetBooleanValue(record);
                        var operand2Value = operand2Attribute.GetBooleanValue(record);

                        // A missing or unparsable boolean on either side gives null, not false.
                        if (!operand1Value.HasValue || !operand2Value.HasValue)
                        {
                            return null;
                        }

                        switch (ConditionOperator)
                        {
                            case ConditionOperator.And:
                                return operand1Value.Value && operand2Value.Value;
                            case ConditionOperator.Or:
                                return operand1Value.Value || operand2Value.Value;
                            case ConditionOperator.Xor:
                                // Xor is true when exactly one operand is true.
                                return operand1Value.Value ^ operand2Value.Value;
                            default:
                                return null;
                        }
                    }
                case ConditionOperator.Not:
                    {
                        // Not reads only operand 2, which is why Operand1 may be absent for it.
                        var operand = operand2Attribute.GetBooleanValue(record);
                        // A missing or unparsable value counts as false, so Not returns true for
                        // it.
                        return !operand.HasValue || !operand.Value;
                    }
                case ConditionOperator.Null:
                    {
                        var operand = operand2Attribute.GetValue(record);
                        // Null and NotNull test the raw value. An attribute whose DefaultValue is
                        // set never counts as null when the column is missing.
                        return operand == null;
                    }
                case ConditionOperator.NotNull:
                    {
                        var operand = operand2Attribute.GetValue(record);
                        return operand != null;
                    }
            }
            return null;
        }

        public decimal? GetNumberValue(Entity record)
        {
            _tools.Trace("DatevAttribute.GetNumberValue - Start");
            _tools.Trace($"DatevAttribute.GetNumberValue - DatevQueryId: {DatevQueryId}");
            _tools.Trace($"DatevAttribute.GetNumberValue - DatevAttributeType: {DatevAttributeType}");
            _tools.Trace("DatevAttribute.GetNumberValue - DefaultValue: " + DefaultValue);

            // Calculation takes precedence here, before condition, string format, regex and the
            // CRM attribute.
            if (IsCalculation && !string.IsNullOrWhiteSpace(Formula))
            {
                var value = Tools.EvaluateFormula(string.Format(Formula, Tools.GenerateStringFormatParamsArray(_components, record)));
                _tools.Trace($"DatevAttribute.GetNumberValue - End: {value}");
                return value;
            }

            if (IsCondition)
            {
                _tools.Trace("DatevAttribute.GetNumberValue - IsCondition");
                // Same operand rule as in the other getters: Operand1 is optional only for
                // operators at or after Not.
                if (!_components.ContainsKey(ThenIndex) || !_components.ContainsKey(Operand2Index) || (!_components.ContainsKey(Operand1Index) && ConditionOperator < ConditionOperator.Not))
                {
                    _tools.Trace("DatevAttribute.GetNumberValue - End - Parameters missing: [null]");
                    return null;
                }
                var condition = EvaluateCondition(_components.GetValueOrDefault(Operand1Index), _components[Operand2Index], record);
                if (condition.HasValue && condition.Value)
                {
                    var value = _components[ThenIndex].GetNumberValue(record);
                    _tools.Trace("DatevAttribute.GetNumberValue - End - Condition True: " + (value.HasValue ? value.ToString() : "[null]"));
                    return value;
                }
                else
                {
                    // With no else component, false or undecidable yields null.
                    var value = _components.ContainsKey(ElseIndex) ? _components[ElseIndex].GetNumberValue(record) : null;
                    _tools.Trace("DatevAttribute.GetNumberValue - End - Condition False: " + (value.HasValue ? value.ToString() : "[null]"));
                    return value;
                }
            }

            var text = DefaultValue;
            if (IsStringFormat)
            {
                _tools.Trace("DatevAttribute.GetNumberValue - IsStringFormat");
                text = string.Format(Pattern, Tools.GenerateStringFormatParamsArray(_components, record));
            }
            else if (IsRegEx && !string.IsNullOrWhiteSpace(RegularExpression))
            {
                _tools.Trace("DatevAttribute.GetNumberValue - IsRegEx");
                // A regex result is then parsed as a number. No match gives null.
                text = EvaluateRegEx(record);
            }
            else if (!string.IsNullOrWhiteSpace(CrmAttributeName) && record.Contains(CrmAttributeName))
            {
                _tools.Trace("DatevAttribute.GetNumberValue - Has Crm Value");
                _tools.Trace("DatevAttribute.GetNumberValue - CrmAttributeName: " + CrmAttributeName);

                var val = record[CrmAttributeName];
                if (val is AliasedValue alias)
                {
                    val = alias.Value;
                }
                if (!(val is string s))
                {
                    var typeName = val.GetType().Name;
                    _tools.Trace("DatevAttribute.GetNumberValue - typeName: " + typeName);
                    // The match uses the CLR type name, e.g. an int column reports "Int32".
                    switch (typeName)
                    {
                        case "int":
                        case "Int16":
                        case "Int32":
                        case "Int64":
                            // Integer types are widened to long and then to decimal, so no digits
                            // are lost.
                            var integerValue = Convert.ToInt64(val, CultureInfo.InvariantCulture);
                            _tools.Trace($"DatevAttribute.GetNumberValue - End: {integerValue}");
                            return integerValue;
                        case "Double":
                            // The cast from double throws OverflowException for NaN, infinity or
                            // values outside decimal's range.
                            var doubleValue = (decimal)(double)val;
                            _tools.Trace($"DatevAttribute.GetNumberValue - End: {doubleValue}");
                            return doubleValue;
                        case "Decimal":
                            var decimalValue = (decimal)val;
                            _tools.Trace($"DatevAttribute.GetNumberValue - End: {decimalValue}");
                            return decimalValue;
                        case "Money":
                            var moneyValue = ((Money)val).Value;
                            _tools.Trace($"DatevAttribute.GetNumberValue - End: {moneyValue}");
                            return moneyValue;
                        case "OptionSetValue":
                            var optionValue = ((OptionSetValue)val).Value;
                            _tools.Trace($"DatevAttribute.GetNumberValue - End: {optionValue}");
                            // An option set gives its integer value, like GetTextValue.
                            return optionValue;
                        default:
                            _tools.Trace("DatevAttribute.GetNumberValue - End: [null]");
                            // Any other type, e.g. a lookup, date or bool, cannot be a number and
                            // gives null without trying DefaultValue.
                            return null;
                    }
                }
                text = s;
            }
            // NumberStyles.Any with invariant culture accepts thousands separators, signs and
            // exponents, e.g. "1,234.50" gives 1234.50. A decimal comma such as "12,5" is read as
            // a group separator and gives 125.
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                _tools.Trace("DatevAttribute.GetNumberValue - End");
                return result;
            }
            _tools.Trace("DatevAttribute.GetNumberValue - Could not parse Value: " + text);
            _tools.Trace("DatevAttribute.GetNumberValue - End: [null]");
            return null;
        }

        public bool? GetBooleanValue(Entity record)
        {
            _tools.Trace("DatevAttribute.GetBooleanValue - Start");

            if (IsCalculation && !string.IsNullOrWhiteSpace(Formula))
            {
                // A formula is true only when its result is positive. 0 and negative results are
                // false.
                var value = Tools.EvaluateFormula(string.Format(Formula, Tools.GenerateStringFormatParamsArray(_components, record))) > 0;
                _tools.Trace($"DatevAttribute.GetBooleanValue - End: {value}");
                return value;
            }

            if (IsCondition)
            {
                _tools.Trace("DatevAttribute.GetBooleanValue - IsCondition");
                // Unlike the other getters, Then is not required here. A missing Then or Else
                // means the condition result itself is returned.
                if (!_components.ContainsKey(Operand2Index) || (!_components.ContainsKey(Operand1Index) && ConditionOperator < ConditionOperator.Not))
                {
                    _tools.Trace("DatevAttribute.GetBooleanValue - End - Parameters missing: [null]");
                    return null;
                }
                var condition = EvaluateCondition(_components.GetValueOrDefault(Operand1Index), _components[Operand2Index], record);
                if (condition.HasValue && condition.Value)
                {
                    // A true condition with no Then component returns true.
                    var value = _components.ContainsKey(ThenIndex) ? _components[ThenIndex].GetBooleanValue(record) : true;
                    _tools.Trace("DatevAttribute.GetBooleanValue - End - Condition True: " + (value.HasValue ? value.ToString() : "[null]"));
                    return value;
                }
                else
                {
                    // A false or undecidable condition with no Else component returns false, not
                    // null.
                    var value = _components.ContainsKey(ElseIndex) ? _components[ElseIndex].GetBooleanValue(record) : false;
                    _tools.Trace("DatevAttribute.GetBooleanValue - End - Condition False: " + (value.HasValue ? value.ToString() : "[null]"));
                    return value;
                }
            }

            var text = DefaultValue;
            if (IsStringFormat)
            {
                _tools.Trace("DatevAttribute.GetBooleanValue - IsStringFormat");
                text = string.Format(Pattern, Tools.GenerateStringFormatParamsArray(_components, record));
            }
            else if (!string.IsNullOrWhiteSpace(CrmAttributeName) && record.Contains(CrmAttributeName))
            {
                _tools.Trace("DatevAttribute.GetBooleanValue - Has Crm Value");
                _tools.Trace("DatevAttribute.GetBooleanValue - CrmAttributeName: " + CrmAttributeName);

                var val = record[CrmAttributeName];
                if (val is AliasedValue alias)
                {
                    val = alias.Value;
                }
                text = val as string;
                // A native bool is returned directly. Other non-string types become null and fail
                // the parse below.
                if (text == null && val is bool b)
                {
                    _tools.Trace($"DatevAttribute.GetBooleanValue - End: {b}");
                    return b;
                }
            }
            // bool.TryParse accepts only "true" or "false" in any letter case, with surrounding
            // whitespace allowed. "1", "yes" or "0" give null.
            if (bool.TryParse(text, out var result))
            {
                _tools.Trace($"DatevAttribute.GetBooleanValue - End: {result}");
                return result;
            }
            _tools.Trace("DatevAttribute.GetBooleanValue - Could not parse Value: " + text);
            _tools.Trace("DatevAttribute.GetBooleanValue - End: [null]");
            return null;
        }
    }
}
