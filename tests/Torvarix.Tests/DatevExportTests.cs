/*
 * Runs export scenarios numbered 008 and reads the exported text files back out of the notes
 * attached to the export record. File decodes such a note from Windows-1252 and splits it into
 * lines, Export fetches the single export record, and Mapping finds a mapping row in a loaded
 * scenario so a test can change it before running. The files checked here have a header line and a
 * line of column names, followed by one line per exported row, with fields split by semicolons and
 * texts in quotes.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using PluginHost;
using Xunit;

namespace Torvarix.Tests
{
    public class DatevExportTests
    {
        /// <summary>
        /// Windows-1252 is not built into .NET Core; taking it from
        /// CodePagesEncodingProvider.Instance works without registering the provider.
        /// </summary>
        static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252);

        /// <summary>The lines of the exported file whose name starts with the prefix, read from its note.</summary>
        static string[] File(HostResult result, string prefix)
        {
            // Only notes on a donau_datev_export record count, which leaves out the trace note;
            // Single fails if the prefix matches no note or several.
            var note = result.Records("annotation").Single(annotation => ((string)annotation["filename"]).StartsWith(prefix) && annotation.GetAttributeValue<EntityReference>("objectid").LogicalName == "donau_datev_export");
            // "\r\n" comes before "\n", so a CRLF ending is taken as one separator, and removing
            // empty entries drops the blank piece after the final line break.
            return Ansi.GetString(Convert.FromBase64String((string)note["documentbody"])).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        static Entity Export(HostResult result) => result.Records("donau_datev_export").Single();

        /// <summary>
        /// Returns the live JsonObject, so the caller's edits go into the scenario that runs next;
        /// rows with no donau_datev_attribute_opt give null and are skipped.
        /// </summary>
        static JsonObject Mapping(JsonObject scenario, int field) =>
            scenario["records"].AsArray().Select(record => record.AsObject())
                .Single(record => (string)record["logicalName"] == "donau_datevattribute" && (int?)record["attributes"]["donau_datev_attribute_opt"]?["option"] == field);

        [Fact]
        public void Buchungsstapel_IsExportedAsNoteAndEmail()
        {
            var result = Scenario.Run("008-buchungsstapel.json");

            Assert.Null(result.Error);
            var lines = File(result, "EXTF_Buchungsstapel_2025-12_");
            // Five lines: header, column names and three bookings.
            Assert.Equal(5, lines.Length);
            var header = lines[0].Split(';');
            // Header fields are checked by position; index 8 holds the creator's name and the last
            // field the period label.
            Assert.Equal(new[] { "\"EXTF\"", "510", "21", "\"Buchungsstapel\"", "7" }, header.Take(5));
            Assert.Equal(new[] { "1234567", "12345", "20250101", "4", "20251201", "20251231", "\"DATEV Export\"", "\"AA\"", "1", "0", "0" }, header.Skip(10).Take(11));
            Assert.Equal("\"Anna Admin\"", header[8]);
            Assert.Equal("\"2025-12\"", header.Last());
            Assert.StartsWith("Umsatz (ohne Soll-/Haben - Kennzeichen);Soll-/Haben-Kennzeichen;WKZ Umsatz;", lines[1]);
            // Amounts use a decimal comma and two decimals, and the S or H mark of the Soll-/Haben
            // column follows the amount.
            Assert.StartsWith("1200,00;\"S\";\"EUR\";;;\"\";10001;8400;\"\";0512;\"RE-2025-0\";\"\";;\"Beratung 1\";", lines[2]);
            Assert.StartsWith("80,50;\"S\";", lines[3]);
            // The credit note is written as 150,00 on the H side, not as a negative amount.
            Assert.StartsWith("150,00;\"H\";\"EUR\";;;\"\";10001;8400;\"\";1812;\"GS-2025-0\";\"\";;\"Gutschrift 1\";", lines[4]);
            var export = Export(result);
            Assert.Equal(3, export["donau_record_count_int"]);
            // After success the export is set to statecode 1 with statuscode 2.
            Assert.Equal(2, export.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal(1, export.GetAttributeValue<OptionSetValue>("statecode").Value);
            var email = Assert.Single(result.Records("email"));
            // The mail subject joins the period label with the start and end dates, and the
            // attachment has the same file name prefix as the note.
            Assert.Equal("DATEV 2025-12 01.12.2025 - 31.12.2025", email["subject"]);
            Assert.Equal("Export by AA", email["description"]);
            Assert.StartsWith("EXTF_Buchungsstapel_2025-12_", (string)Assert.Single(result.Records("activitymimeattachment"))["filename"]);
            Assert.Equal(3, result.Records("donau_datevprotocol").Length);
            // One protocol record is written per exported row, each pointing back at this export.
            Assert.All(result.Records("donau_datevprotocol"), protocol => Assert.Equal(export.Id, protocol.GetAttributeValue<EntityReference>("donau_datev_exportid").Id));
        }

        [Fact]
        public void GpStamm_ExportsTheAccountsAsMasterData()
        {
            var result = Scenario.Run("008-gp-stamm.json");

            Assert.Null(result.Error);
            var lines = File(result, "EXTF_GP_Stamm_2025-12_");
            Assert.Contains("\"Debitoren/Kreditoren\"", lines[0]);
            var fabrikam = lines[2].Split(';');
            Assert.Equal(new[] { "10001", "\"Fabrikam GmbH\"" }, fabrikam.Take(2));
            Assert.Equal("\"2\"", fabrikam[6]);
            Assert.Equal(new[] { "\"Hauptstraße 5\"", "\"\"", "\"80331\"", "\"München\"" }, fabrikam.Skip(15).Take(4));
            Assert.StartsWith("10002;\"Tailspin Toys AG\";", lines[3]);
            // Two accounts give two data lines and a record count of 2.
            Assert.Equal(2, Export(result)["donau_record_count_int"]);

            // A quote inside a text is doubled, so the field does not end early.
            var scenario = Scenario.Load("008-gp-stamm.json");
            scenario["records"].AsArray().Single(record => (string)record["attributes"]["name"] == "Fabrikam GmbH")["attributes"]["name"] = "Fabrikam \"Nord\" GmbH";
            Assert.StartsWith("10001;\"Fabrikam \"\"Nord\"\" GmbH\";", File(Scenario.Run(scenario), "EXTF_GP_Stamm_")[2]);
        }

        [Fact]
        public void SkBeschrift_ExportsTheAccountLabels()
        {
            var lines = File(Scenario.Run("008-skbeschrift.json"), "EXTF_SKBeschrift_2025-12_");

            // Skipping the header leaves the column names and one line per account, each tagged
            // with the same language id.
            Assert.Equal(new[] { "Konto;Kontenbeschriftung;Sprach-ID", "10001;\"Fabrikam GmbH\";\"de-DE\"", "10002;\"Tailspin Toys AG\";\"de-DE\"" }, lines.Skip(1));
        }

        [Fact]
        public void KtoNotiz_ExportsTheAccountNotes()
        {
            var lines = File(Scenario.Run("008-ktonotiz.json"), "EXTF_KtoNotiz_2025-12_");

            // Skipping header and column names leaves one line per account; an account without a
            // note still gets a line, with empty quoted texts.
            Assert.Equal(new[] { "10001;\"Zahlt per Lastschrift.\";\"\"", "10002;\"\";\"\"" }, lines.Skip(2));
        }

        [Fact]
        public void MissingStartDate_FailsTheCall()
        {
            var result = Scenario.Run("008-missing-start.json");

            // A missing start date fails the whole call with that message, and the export record
            // is given no statuscode.
            Assert.Equal("Missing Parameter", result.Error);
            Assert.False(Export(result).Contains("statuscode"));
        }

        [Fact]
        public void MissingAdviserNumber_FailsTheExportRecord()
        {
            var result = Scenario.Run("008-missing-adviser.json");

            // A missing adviser number does not fail the call; the export record is marked failed
            // instead and its message names the missing column.
            Assert.Null(result.Error);
            var export = Export(result);
            Assert.Equal(946410001, export.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Contains("donau_beraternummer_int", (string)export["donau_error_message_str"]);
            // No export file is written then, so the trace note is the only annotation.
            Assert.Equal("TraceFile.txt", Assert.Single(result.Records("annotation"))["filename"]);
        }

        [Fact]
        public void Query_WithoutRowsEndsWithNothingToExport()
        {
            var scenario = Scenario.Load("008-buchungsstapel.json");
            // Moving the end date forward until no booking falls in range leaves the query without
            // rows.
            scenario["records"].AsArray().Single(record => (string)record["logicalName"] == "donau_datev_export")["attributes"]["donau_end_dat"] = new JsonObject { ["date"] = "2025-12-02T00:00:00Z" };

            var export = Export(Scenario.Run(scenario));

            Assert.Equal("Keine Datensätze zu Exportieren.", export["donau_error_message_str"]);
        }

        [Fact]
        public void Query_IsReadPageByPage()
        {
            var scenario = Scenario.Load("008-buchungsstapel.json");
            var query = scenario["records"].AsArray().Single(record => (string)record["logicalName"] == "donau_datevquery");
            // count='1' makes every page a single row, so all three rows only arrive if the export
            // goes on fetching further pages.
            query["attributes"]["donau_fetchxml_str"] = ((string)query["attributes"]["donau_fetchxml_str"]).Replace("<fetch>", "<fetch count='1'>");

            var result = Scenario.Run(scenario);

            Assert.Equal(3, Export(result)["donau_record_count_int"]);
            // Paging must neither repeat nor drop rows: still three bookings and five lines.
            Assert.Equal(5, File(result, "EXTF_Buchungsstapel").Length);
        }

        [Fact]
        public void Mapping_DefaultRegexComposedFormulaAndCondition()
        {
            var scenario = Scenario.Load("008-buchungsstapel.json");
            // The account number only has a default, Belegfeld 1 keeps nine characters, the text
            // joins name and line number (all seen in the plain export); the amount becomes a
            // formula, and the text a NotNull condition on the line number that gives the name
            // (now component 2), with no first operand.
            var amount = Mapping(scenario, 946450001);
            // With calculation on, {0} and {1} in the formula are filled from child mappings
            // ordered by donau_index_int, here the amount itself and the fixed 1.19.
            amount["attributes"]["donau_calculation_bit"] = true;
            amount["attributes"]["donau_formula_str"] = "{0}*{1}";
            var id = (string)amount["id"];
            scenario["records"].AsArray().Add(JsonNode.Parse($$"""{ "logicalName": "donau_datevattribute", "attributes": { "donau_parent_datevattributeid": { "ref": { "entity": "donau_datevattribute", "id": "{{id}}" } }, "donau_index_int": 0, "donau_crm_attribute_name_str": "Detail.extendedamount" } }"""));
            scenario["records"].AsArray().Add(JsonNode.Parse($$"""{ "logicalName": "donau_datevattribute", "attributes": { "donau_parent_datevattributeid": { "ref": { "entity": "donau_datevattribute", "id": "{{id}}" } }, "donau_index_int": 1, "donau_default_value_str": "1.19" } }"""));
            var text = Mapping(scenario, 946450013)["attributes"].AsObject();
            text["donau_string_format_bit"] = false;
            text["donau_condition_bit"] = true;
            text["donau_condition_operator_opt"] = JsonNode.Parse("""{ "option": 946410012 }""");
            text["donau_condition_operand2_int"] = 1;
            text["donau_condition_then_int"] = 2;
            scenario["records"].AsArray().Single(record => (string)record["id"] == "6a7b8c9d-0000-4000-8000-000000000009")["attributes"]["donau_index_int"] = 2;

            var lines = File(Scenario.Run(scenario), "EXTF_Buchungsstapel");

            // Trace: 1200 * 1.19 = 1428,00, 80,50 * 1.19 = 95,795 written as 95,80, and 150 * 1.19
            // = 178,50.
            Assert.StartsWith("1428,00;\"S\";", lines[2]);
            // The condition gives the name alone, so the text no longer carries the line number.
            Assert.Contains(";\"Beratung\";", lines[2]);
            Assert.StartsWith("95,80;\"S\";", lines[3]);
            Assert.StartsWith("178,50;\"H\";", lines[4]);
        }
    }
}
