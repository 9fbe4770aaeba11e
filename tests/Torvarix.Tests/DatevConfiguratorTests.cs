/*
 * Tests the newer configurator, scenarios numbered 006, by running JSON scenarios through the
 * plug-in host and reading the result output parameter, written records and the Base64 trace note.
 * Result and TraceFile read a HostResult, while Setting builds a configuration row that tests put
 * into a loaded scenario before running it. Several tests run one loaded scenario more than once
 * and edit its JSON between runs, so each later run sees all earlier edits.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using PluginHost;
using Xunit;

namespace Torvarix.Tests
{
    public class DatevConfiguratorTests
    {
        /// <summary>
        /// Null means the plug-in set no result at all, which tests keep apart from the empty
        /// string that an unknown method or a blank key gives.
        /// </summary>
        static string Result(HostResult result) => result.Context.OutputParameters.TryGetValue("result", out var value) ? (string)value : null;

        /// <summary>
        /// Single throws unless exactly one note is named TraceFile.txt; its documentbody is Base64
        /// and decodes as UTF-8 text.
        /// </summary>
        static string TraceFile(HostResult result) =>
            Encoding.UTF8.GetString(Convert.FromBase64String((string)result.Records("annotation").Single(note => (string)note["filename"] == "TraceFile.txt")["documentbody"]));

        /// <summary>
        /// The $$ raw string keeps single braces as JSON and fills in only {{name}} and {{value}};
        /// the row is active and has the same application option as the licence key row used below.
        /// </summary>
        static JsonNode Setting(string name, int value) => JsonNode.Parse($$"""
            { "logicalName": "donau_configuration", "attributes": { "statecode": { "option": 0 }, "donau_application_opt": { "option": 946410001 },
              "donau_name": "{{name}}", "donau_datatype_opt": { "option": 946410001 }, "donau_value_int": {{value}} } }
            """);

        [Fact]
        public void Test_AnswersSuccessfulAndLogsTheTrace()
        {
            var result = Scenario.Run("006-test.json");

            Assert.Equal("Successful", Result(result));
            var log = Assert.Single(result.Records("donau_eventlog"));
            Assert.Equal(946410001, log.GetAttributeValue<OptionSetValue>("donau_source_opt").Value);
            // The quoted "method" key must appear in the trace; the tracing-category test below
            // shows that a setting can leave it out.
            Assert.Contains("\"method\"", TraceFile(result));

            // Without its event-log record the trace note stands alone and tells why.
            var failed = Scenario.Run(Scenario.Load("006-test.json").WithFailingEventLog());
            // A failing event log write does not change the method's answer.
            Assert.Equal("Successful", Result(failed));
            var alone = Assert.Single(failed.Records("annotation"));
            Assert.False(alone.Contains("objectid"));
            Assert.Contains("MissingPlugin", (string)alone["notetext"]);
        }

        [Fact]
        public void GetVersion_GivesTheInstalledSolutionVersion()
        {
            var scenario = Scenario.Load("006-getversion.json");
            Assert.Equal("4.2.1", Result(Scenario.Run(scenario)));

            // A version of major and minor only has build 0.
            scenario["records"][0]["attributes"]["version"] = "4.2";
            Assert.Equal("4.2.0", Result(Scenario.Run(scenario)));
        }

        [Fact]
        public void GetCrmVersion_GivesTheServerVersion()
        {
            Assert.Equal("9.2.24031", Result(Scenario.Run("006-getcrmversion.json")));
        }

        [Fact]
        public void GetLicenceInfo_AnswersFromTheStoredKey()
        {
            var scenario = Scenario.Load("006-getlicenceinfo.json");
            // The first run uses the scenario's own records, which give no usable key; the runs
            // below replace them with a single licence key row.
            Assert.Equal("<error>LicenceKeyMissing</error>", Result(Scenario.Run(scenario)));

            var row = JsonNode.Parse("""{ "logicalName": "donau_configuration", "attributes": { "statecode": { "option": 0 }, "donau_name": "LicenceKey", "donau_application_opt": { "option": 946410001 }, "donau_value_str": "  " } }""");
            scenario["records"] = new JsonArray(row);
            // A key made only of spaces counts as missing, the same as having no row.
            Assert.Equal("<error>LicenceKeyMissing</error>", Result(Scenario.Run(scenario)));

            row["attributes"]["donau_value_str"] = "PGxpY2VuY2UvPg==";
            // A non-blank key is read and fails to decrypt, and the exception reaches the call's
            // error text.
            Assert.Contains("CryptographicException", Scenario.Run(scenario).Error);
        }

        [Fact]
        public void ImportLicence_FailsOnTheWithheldAppKeyOrAnswersNothingWithoutKey()
        {
            var scenario = Scenario.Load("006-importlicence.json");
            var result = Scenario.Run(scenario);
            Assert.Contains("CryptographicException", result.Error);
            // Besides the thrown error, the failure leaves an event log record behind.
            Assert.Contains(result.Records("donau_eventlog"), log => log.GetAttributeValue<OptionSetValue>("donau_entrytype").Value == 946410000);

            scenario["inputParameters"]["licencekey"] = " ";
            // A blank licencekey input gives an empty result instead of an exception.
            Assert.Equal(string.Empty, Result(Scenario.Run(scenario)));
        }

        [Fact]
        public void CreateLicenceRequest_BuildsTheRequestForTheDefaultVersion()
        {
            var request = XElement.Parse(Result(Scenario.Run("006-createlicencerequest.json")));

            Assert.Equal("DatevInterface", request.Name.LocalName);
            // Here the request carries version 0.0.0, where the 007 scenario gives the installed
            // 4.0.0.
            Assert.Equal("0.0.0", request.Element("version").Value);
            Assert.Equal("4b7e1f2a-3c5d-4e6f-8a9b-1c2d3e4f5a6b", request.Element("organizationid").Value);
            Assert.Equal("Enterprise", request.Element("type").Value);
        }

        [Fact]
        public void CreateDemoRecord_CreatesTheInterfaceQueryAndMappings()
        {
            var result = Scenario.Run("006-createdemorecord.json");

            // Demo creation must finish without an error before its records are inspected.
            Assert.Null(result.Error);
            var datevInterface = Assert.Single(result.Records("donau_datevinterface"));
            Assert.Equal(946410221, datevInterface.GetAttributeValue<OptionSetValue>("donau_exporttype_opt").Value);
            var query = Assert.Single(result.Records("donau_datevquery"));
            // The query points at the interface created in the same run, matched by record id.
            Assert.Equal(datevInterface.Id, query.GetAttributeValue<EntityReference>("donau_datevinterfaceid").Id);
            Assert.Equal(946450000, query.GetAttributeValue<OptionSetValue>("donau_query_type_opt").Value);
            // The export type is set on the interface and not on the query.
            Assert.False(query.Contains("donau_exporttype_opt"));
            var mappings = result.Records("donau_datevattribute");
            // Picks the single mapping whose field option equals the given number; mappings
            // without that option yield null through ?. and are skipped.
            Entity Mapping(int field) => mappings.Single(mapping => mapping.GetAttributeValue<OptionSetValue>("donau_datev_attribute_opt")?.Value == field);
            Assert.Equal("datedelivered", Mapping(946450009)["donau_crm_attribute_name_str"]);
            Assert.Equal("10001", Mapping(946450006)["donau_default_value_str"]);
            Assert.Equal("Detail.extendedamount", Mapping(946450001)["donau_crm_attribute_name_str"]);
            // Three mappings name the 946450013 mapping as their parent.
            Assert.Equal(3, mappings.Count(mapping => mapping.GetAttributeValue<EntityReference>("donau_parent_datevattributeid")?.Id == Mapping(946450013).Id));
        }

        [Fact]
        public void CreateDemoRecord_RecordsExportThroughTheDatevInterface()
        {
            // Collects the records the demo run wrote for every entity whose logical name starts
            // with donau_datev, keyed by logical name.
            var made = Scenario.Run("006-createdemorecord.json").Output["records"].AsObject().Where(entity => entity.Key.StartsWith("donau_datev")).ToDictionary();
            var scenario = Scenario.Load("006-demo-export.json");
            // Drops the export scenario's own rows of those entities and adds the demo rows
            // instead; DeepClone is needed because a JsonNode can have only one parent.
            scenario["records"] = new JsonArray(scenario["records"].AsArray().Where(record => !made.ContainsKey((string)record["logicalName"])).Concat(made.Values.SelectMany(rows => rows.AsArray())).Select(record => record.DeepClone()).ToArray());
            // The export record must point at the demo interface's id, which is known only after
            // the first run.
            scenario["records"].AsArray().Single(record => (string)record["logicalName"] == "donau_datev_export")["attributes"]["donau_datevinterfaceid"]["ref"]["id"] = (string)made["donau_datevinterface"][0]["id"];
            var result = Scenario.Run(scenario);

            // All three source rows are counted on the export record.
            Assert.Equal(3, result.Records("donau_datev_export").Single()["donau_record_count_int"]);
            var note = result.Records("annotation").Single(annotation => ((string)annotation["filename"]).StartsWith("EXTF_Buchungsstapel_"));
            // The file is Windows-1252 text: index 0 is the header, 1 the column names, then one
            // line per booking; splitting on '\n' alone can leave a '\r' at line ends, which
            // StartsWith does not see.
            var lines = CodePagesEncodingProvider.Instance.GetEncoding(1252).GetString(Convert.FromBase64String((string)note["documentbody"])).Split('\n');
            Assert.StartsWith("1200,00;\"S\";\"EUR\";;;\"\";10001;0;\"\";0512;\"RE-2025-0\";\"\";;\"Beratung RE-2025-0-01\";", lines[2]);
            Assert.StartsWith("150,00;\"H\";", lines[4]);
        }

        [Fact]
        public void UpdateCleanup_KeepsTheNewestPluginAndRemovesTheOldEntry()
        {
            var result = Scenario.Run("006-updatecleanup.json");

            Assert.Null(result.Error);
            var assembly = Assert.Single(result.Records("pluginassembly"));
            // Besides keeping minor version 2, the remaining assembly must still bear the
            // plug-in's name.
            Assert.Equal("Torvarix.Crm.DatevInterface.Plugin", assembly["name"]);
            Assert.Equal(2, assembly["minor"]);
            Assert.Equal("export 6.2", Assert.Single(result.Records("sdkmessageprocessingstep"))["name"]);
            Assert.Equal("image 4", Assert.Single(result.Records("sdkmessageprocessingstepimage"))["name"]);
        }

        [Fact]
        public void Method_UnknownGivesAnEmptyResultAndMissingFails()
        {
            var scenario = Scenario.Load("006-test.json");
            scenario["inputParameters"]["method"] = "NOSUCHMETHOD";
            // An unknown method name is not an error; the result is the empty string.
            Assert.Equal(string.Empty, Result(Scenario.Run(scenario)));

            // With no inputs at all the call fails with KeyNotFoundException and still writes an
            // event log entry.
            scenario["inputParameters"] = new JsonObject();
            var missing = Scenario.Run(scenario);
            Assert.Contains("KeyNotFoundException", missing.Error);
            Assert.Contains(missing.Records("donau_eventlog"), log => log.GetAttributeValue<OptionSetValue>("donau_entrytype").Value == 946410000);
        }

        [Fact]
        public void Trigger_OnlyTheMainOperationOfTheMessageRuns()
        {
            var scenario = Scenario.Load("006-test.json");
            // Stage 40 is the Dataverse post-operation stage; the configurator does nothing there
            // and sets no result.
            scenario["stage"] = 40;
            Assert.Null(Result(Scenario.Run(scenario)));

            // Stage 30, the main operation, on another message also leaves the result unset, so
            // both stage and message must match.
            scenario["stage"] = 30;
            scenario["message"] = "donau_api_other";
            Assert.Null(Result(Scenario.Run(scenario)));
        }

        [Fact]
        public void Configuration_LogLevelAndTracingCategoriesAreRead()
        {
            var scenario = Scenario.Load("006-test.json");
            // LogLevel 2 keeps the successful call out of the event log.
            scenario["records"] = new JsonArray(Setting("LogLevel", 2));
            Assert.Empty(Scenario.Run(scenario).Records("donau_eventlog"));

            // TracingCategories 4 keeps the quoted "Start" entry in the trace but drops the quoted
            // "method" key.
            scenario["records"] = new JsonArray(Setting("TracingCategories", 4));
            var trace = TraceFile(Scenario.Run(scenario));
            Assert.Contains("\"Start\"", trace);
            Assert.DoesNotContain("\"method\"", trace);
        }
    }
}
