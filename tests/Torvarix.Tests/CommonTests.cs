/*
 * Runs two common plug-in scenarios: one fills donau_displayfield_str of a configuration record
 * from the value field its data type picks, and the other names an event log entry from its code
 * and message. Each test loads the scenario JSON, edits the target attributes and reads the
 * changed target after the run. The cases cover every data type, unknown and missing types, the
 * date format and the length caps.
 */
using System;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Torvarix.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Configuration_ShowsThePickedValueFromThePreImage()
        {
            var result = Scenario.Run("001-configuration.json");

            Assert.Equal("12.50", result.Target()["donau_displayfield_str"]);
        }

        [Theory]
        [InlineData(946410000, "donau_value_str", "\"  two\\r\\nlines \"", "twolines")]
        [InlineData(946410001, "donau_value_int", "42", "42")]
        [InlineData(946410002, "donau_value_dbl", "{\"double\": 2.5}", "2.5")]
        [InlineData(946410004, "donau_value_bit", "true", "True")]
        [InlineData(946410006, "donau_value_lookup_id_str", "\"Account A\"", "Account A")]
        [InlineData(946410099, "donau_value_str", "\"ignored\"", "")]
        public void Configuration_EachDataTypePicksItsOwnField(int dataType, string field, string value, string expected)
        {
            var scenario = Scenario.Load("001-configuration.json");
            scenario.TargetAttributes()["donau_datatype_opt"] = new JsonObject { ["option"] = dataType };
            // The value is parsed as JSON, so it lands as a string, number, bool or, for
            // {"double": ...}, the scenario's double form.
            scenario.TargetAttributes()[field] = JsonNode.Parse(value);

            Assert.Equal(expected, Scenario.Run(scenario).Target()["donau_displayfield_str"]);
        }

        [Fact]
        public void Configuration_DateIsShownAndLongTextIsCut()
        {
            var scenario = Scenario.Load("001-configuration.json");
            scenario.TargetAttributes()["donau_datatype_opt"] = new JsonObject { ["option"] = 946410005 };
            scenario.TargetAttributes()["donau_value_dat"] = new JsonObject { ["date"] = "2026-01-31T10:00:00Z" };
            var date = (string)Scenario.Run(scenario).Target()["donau_displayfield_str"];
            // The expected text uses the same parameterless ToString, so it follows the current
            // culture's format.
            Assert.Equal(new DateTime(2026, 1, 31, 10, 0, 0, DateTimeKind.Utc).ToString(), date);

            scenario.TargetAttributes()["donau_datatype_opt"] = new JsonObject { ["option"] = 946410000 };
            scenario.TargetAttributes()["donau_value_str"] = new string('x', 250);
            var text = (string)Scenario.Run(scenario).Target()["donau_displayfield_str"];
            // 250 characters become 197 plus three dots, 200 in all.
            Assert.Equal(new string('x', 197) + "...", text);
        }

        [Fact]
        public void Configuration_WithoutDataTypeLeavesTheTextAlone()
        {
            var scenario = Scenario.Load("001-configuration.json");
            scenario.TargetAttributes().Remove("donau_datatype_opt");

            // Without a data type the display field is not written at all, not even as empty text.
            Assert.False(Scenario.Run(scenario).Target().Contains("donau_displayfield_str"));
        }

        [Fact]
        public void EventLog_NamesTheEntryFromCodeAndMessage()
        {
            var result = Scenario.Run("001-eventlog.json");

            // The name joins code and message with " - ".
            Assert.Equal("5013 - Configuration could not be loaded.", result.Target()["donau_name"]);
        }

        [Fact]
        public void EventLog_EntryType946410002LeavesOutTheCode()
        {
            var scenario = Scenario.Load("001-eventlog.json");
            scenario.TargetAttributes()["donau_entrytype"] = new JsonObject { ["option"] = 946410002 };

            // With entry type option 946410002 the name is the message alone.
            Assert.Equal("Configuration could not be loaded.", Scenario.Run(scenario).Target()["donau_name"]);
        }

        [Fact]
        public void EventLog_NameIsCappedAt200Characters()
        {
            var scenario = Scenario.Load("001-eventlog.json");
            scenario.TargetAttributes()["donau_message_str"] = new string('m', 300);

            var name = (string)Scenario.Run(scenario).Target()["donau_name"];

            // With 300 m's, "5013 - " takes 7 characters, so 190 m's and the closing "..." fill
            // the 200.
            Assert.Equal(200, name.Length);
            Assert.StartsWith("5013 - mmm", name);
            Assert.EndsWith("m...", name);
        }
    }
}
