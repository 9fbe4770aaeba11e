/*
 * Tests that run the Word configurator through the sample scenarios and check its answers and the
 * records it leaves behind. Each test loads a JSON scenario through Scenario, runs it in the
 * plug-in host, and checks the answer, the error text or the records of one entity after the run.
 * Several tests edit a loaded scenario and run it again. Every Load parses the file anew, so these
 * edits never reach other tests.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Torvarix.Tests
{
    public class WordConfiguratorTests
    {
        /// <summary>
        /// These are the metaDataId values that the solution listing must give, in this order. The
        /// finish step must keep a solution component for Account.
        /// </summary>
        const string Account = "70816501-edb9-4740-a16c-6a5efbc05d84";
        const string Contact = "608861bc-50a4-4c5f-a02c-21fe1943e2cf";

        [Fact]
        public void Test_AnswersSuccessfulAndLogsTheTrace()
        {
            var result = Scenario.Run("002-test.json");

            Assert.Equal("Successful", result.Answer());
            // Assert.Single fails on zero records and on more than one, so exactly one trace entry
            // must be written.
            var log = Assert.Single(result.Records("donau_eventlog"));
            Assert.Equal(946410000, log.GetAttributeValue<OptionSetValue>("donau_source_opt").Value);
            Assert.Equal(946410002, log.GetAttributeValue<OptionSetValue>("donau_entrytype").Value);
            Assert.StartsWith("TraceLog - Torvarix.Crm.WordInterface.Configurator,", log.GetAttributeValue<string>("donau_name"));
            var note = Assert.Single(result.Records("annotation"));
            Assert.Equal("TraceFile.txt", note["filename"]);
            // The trace note hangs on the event-log record through objectid, so the two records
            // must belong together.
            Assert.Equal(log.Id, note.GetAttributeValue<EntityReference>("objectid").Id);
            // The note body is base64; decoded as UTF-8 it must hold the quoted word Start.
            Assert.Contains("\"Start\"", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)note["documentbody"])));

            // Without its event-log record the trace note stands alone and tells why.
            var failed = Scenario.Run(Scenario.Load("002-test.json").WithFailingEventLog());
            // A failing event-log create does not change the answer; the failure shows only in the
            // note that follows.
            Assert.Equal("Successful", failed.Answer());
            var alone = Assert.Single(failed.Records("annotation"));
            // With no objectid the note is attached to nothing, and its notetext names the plug-in
            // that failed to load.
            Assert.False(alone.Contains("objectid"));
            Assert.Contains("MissingPlugin", (string)alone["notetext"]);
        }

        [Fact]
        public void GetVersion_GivesTheInstalledSolutionVersion()
        {
            var scenario = Scenario.Load("002-getversion.json");
            Assert.Equal("3.4.5", Scenario.Run(scenario).Answer());

            // A version of major and minor only has build 0.
            scenario["records"][0]["attributes"]["version"] = "3.4";
            // A two-part version such as 3.4 is answered as 3.4.0, with build 0 added.
            Assert.Equal("3.4.0", Scenario.Run(scenario).Answer());
        }

        [Fact]
        public void GetCrmVersion_GivesTheServerVersion()
        {
            Assert.Equal("9.2.24031", Scenario.Run("002-getcrmversion.json").Answer());
        }

        [Fact]
        public void GetLicenceInfo_AnswersFromTheStoredKey()
        {
            var scenario = Scenario.Load("002-getlicenceinfo.json");
            Assert.Equal("<error>LicenceKeyMissing</error>", Scenario.Run(scenario).Answer());

            var row = JsonNode.Parse("""{ "logicalName": "donau_configuration", "attributes": { "statecode": { "option": 0 }, "donau_name": "LicenceKey", "donau_application_opt": { "option": 946410000 }, "donau_value_str": "" } }""");
            // A configuration row whose value string is empty gives the same error as having no
            // row at all.
            scenario["records"] = new JsonArray(row);
            Assert.Equal("<error>LicenceKeyMissing</error>", Scenario.Run(scenario).Answer());

            row["attributes"]["donau_value_str"] = "PGxpY2VuY2UvPg==";
            // A non-empty value gets past the missing-key check and then fails to decrypt; this
            // shows up in Error, not as an answer.
            Assert.Contains("CryptographicException", Scenario.Run(scenario).Error);
        }

        [Fact]
        public void ImportLicence_FailsOnTheWithheldAppKeyAndLogsTheError()
        {
            var result = Scenario.Run("002-importlicence.json");

            Assert.Contains("CryptographicException", result.Error);
            // Among the event-log records there must be at least one with this entry type, and no
            // configuration record may be written.
            Assert.Contains(result.Records("donau_eventlog"), log => log.GetAttributeValue<OptionSetValue>("donau_entrytype").Value == 946410000);
            Assert.Empty(result.Records("donau_configuration"));
        }

        [Fact]
        public void CreateLicenceRequest_BuildsTheRequestForTheDefaultVersion()
        {
            // The time is taken before the run and again after it, and the expiry date may match
            // either. Example: a run from 23:59:59 on 1 March to 00:00:01 on 2 March accepts both
            // 31 March and 1 April.
            var before = DateTime.Now;
            var request = XElement.Parse(Scenario.Run("002-createlicencerequest.json").Answer());

            Assert.Equal("WordInterface", request.Name.LocalName);
            Assert.Equal("Contoso Ltd", request.Element("orgname").Value);
            // With no installed version in the scenario, the request carries 0.0.0.
            Assert.Equal("0.0.0", request.Element("version").Value);
            Assert.Contains(request.Element("expirationdate").Value, new[] { before, DateTime.Now }.Select(now => $"{now.AddDays(30):yyyy-MM-dd}"));
            Assert.Equal("Enterprise", request.Element("type").Value);
        }

        [Fact]
        public void GetEntityList_LeavesOutForbiddenAndNotCustomizableEntities()
        {
            var list = XElement.Parse(Scenario.Run("002-getentitylist.json").Answer());
            var names = list.Elements("entity").Select(entity => (string)entity.Attribute("logicalName")).ToList();

            Assert.Contains("account", names);
            Assert.Contains("quote", names);
            Assert.DoesNotContain("annotation", names);
            Assert.DoesNotContain("systemuser", names);
            // The display name comes from the scenario's label for quote, not from its logical
            // name.
            Assert.Equal("Angebot", (string)list.Elements("entity").Single(entity => (string)entity.Attribute("logicalName") == "quote").Attribute("displayName"));
        }

        [Fact]
        public void GetWordButtons_CreatesPublisherAndSolutionWhenMissing()
        {
            var result = Scenario.Run("002-getwordbuttons.json");

            // With no solution present, the answer is an empty list, and a publisher and a
            // solution linked to it are created.
            Assert.Equal("<entitylist />", result.Answer());
            var solution = Assert.Single(result.Records("solution"));
            Assert.Equal("cwicustomizations", solution["uniquename"]);
            Assert.Equal(Assert.Single(result.Records("publisher")).Id, solution.GetAttributeValue<EntityReference>("publisherid").Id);
        }

        [Fact]
        public void GetWordButtons_ListsTheEntitiesOfTheSolution()
        {
            // The finish scenario is reused with its method switched, so the listing reads a
            // solution that already holds entities.
            var scenario = Scenario.Load("002-updatewordbuttonsfinish.json").WithMethod("GETWORDBUTTONS");

            var list = XElement.Parse(Scenario.Run(scenario).Answer());

            // Assert.Equal compares the sequences element by element, so the order of the entities
            // counts too.
            Assert.Equal(new[] { Account, Contact }, list.Elements("entity").Select(entity => (string)entity.Attribute("metaDataId")));
        }

        [Fact]
        public void UpdateWordButtonsPrepare_AddsTheEntityAndItsRibbonButton()
        {
            var result = Scenario.Run("002-updatewordbuttonsprepare.json");

            // Two solution components must exist after the prepare step.
            Assert.Equal(2, result.Records("solutioncomponent").Length);
            // The answer is a base64 zip archive, and its entries must appear in exactly this
            // order.
            using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(result.Answer())));
            Assert.Equal(new[] { "solution.xml", "customizations.xml", "[Content_Types].xml" }, zip.Entries.Select(entry => entry.FullName));
            var customizations = XElement.Load(zip.GetEntry("customizations.xml").Open());
            // Single throws if an entity name is missing or appears twice in customizations.xml.
            XElement Ribbon(string name) => customizations.Descendants("Entity").Single(entity => entity.Element("Name").Value == name).Element("RibbonDiffXml");
            // Quote gets a custom action whose Id starts with the form prefix, two enable rules,
            // command definitions and three labels.
            Assert.Contains(Ribbon("Quote").Element("CustomActions").Elements("CustomAction"), action => ((string)action.Attribute("Id")).StartsWith("cwipub.Form.quote."));
            Assert.Equal(2, Ribbon("Quote").Element("RuleDefinitions").Element("EnableRules").Elements("EnableRule").Count());
            Assert.NotEmpty(Ribbon("Quote").Element("CommandDefinitions").Elements());
            Assert.Equal(3, Ribbon("Quote").Element("LocLabels").Elements("LocLabel").Count());
            // Account keeps an empty CustomActions element, while Contact's RibbonDiffXml has no
            // children at all.
            Assert.Empty(Ribbon("Account").Element("CustomActions").Elements());
            Assert.Empty(Ribbon("Contact").Elements());
        }

        [Fact]
        public void UpdateWordButtonsFinish_RemovesEntitiesNoLongerListed()
        {
            var result = Scenario.Run("002-updatewordbuttonsfinish.json");

            Assert.Null(result.Error);
            // After the finish step, only the component whose objectid is the Account metadata id
            // is left.
            var component = Assert.Single(result.Records("solutioncomponent"));
            Assert.Equal(new Guid(Account), component["objectid"]);
        }

        [Fact]
        public void CreateDemoTemplate_CreatesBothTemplatesWithTheirDocuments()
        {
            var result = Scenario.Run("002-createdemotemplate.json");

            Assert.Null(result.Error);
            var templates = result.Records("donau_wordtemplate");
            // The names are sorted before comparing, so the order in which the templates were
            // created does not matter.
            Assert.Equal(new[] { "Mustervorlage Angebot", "Mustervorlage Firma" }, templates.Select(template => (string)template["donau_name"]).OrderBy(name => name));
            foreach (var template in templates)
            {
                // The ?. allows for annotations with no objectid. Single then needs exactly one
                // note per template.
                var note = result.Records("annotation").Single(annotation => annotation.GetAttributeValue<EntityReference>("objectid")?.Id == template.Id);
                using var docx = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)note["documentbody"])));
                var body = XElement.Load(docx.GetEntry("word/document.xml").Open());
                // body.Value joins all text in document.xml, so the whole document text must equal
                // the template name.
                Assert.Equal(template["donau_name"], body.Value);
                Assert.EndsWith(".docx", (string)note["filename"]);
            }
        }

        [Fact]
        public void BulkDeleteJob_IsCreatedAndRemoved()
        {
            var created = Scenario.Run("002-createbulkdeletejob.json");
            var job = Assert.Single(created.Records("bulkdeleteoperation"));
            Assert.Equal("Crm Word Interface - Temp Annotations", job["name"]);
            // The job must recur daily under this fixed name.
            Assert.Equal("FREQ=DAILY;", job["recurrencepattern"]);

            var removed = Scenario.Run("002-removebulkdeletejob.json");
            // Removing the job leaves an unrelated job with another name in place.
            Assert.Equal("Other job", Assert.Single(removed.Records("bulkdeleteoperation"))["name"]);
        }

        [Fact]
        public void UpdateCleanup_KeepsTheNewestAssemblyOnly()
        {
            var result = Scenario.Run("002-updatecleanup.json");

            Assert.Null(result.Error);
            var assembly = Assert.Single(result.Records("pluginassembly"));
            // Only the assembly with minor version 3 remains, with one step and one image left
            // after the cleanup.
            Assert.Equal(3, assembly["minor"]);
            Assert.Equal("step 2", Assert.Single(result.Records("sdkmessageprocessingstep"))["name"]);
            Assert.Single(result.Records("sdkmessageprocessingstepimage"));
        }

        [Fact]
        public void OtherComponent_IsLeftAloneButTraced()
        {
            var result = Scenario.Run("002-othercomponent.json");

            // A component other than the configurator gets no answer, but one trace entry is still
            // written.
            Assert.Null(result.Answer());
            Assert.Single(result.Records("donau_eventlog"));
        }

        [Fact]
        public void Trigger_NeedsPostOperationRetrieveMultipleOfConfiguration()
        {
            var scenario = Scenario.Load("002-test.json");
            // Each variant starts from an empty BusinessEntityCollection in the output parameters.
            scenario["outputParameters"] = JsonNode.Parse("""{ "BusinessEntityCollection": { "entities": [] } }""");
            scenario["stage"] = 20;
            var early = Scenario.Run(scenario);
            // At stage 20 the configurator neither answers nor writes an event log.
            Assert.Null(early.Answer());
            Assert.Empty(early.Records("donau_eventlog"));

            scenario["stage"] = 40;
            scenario["primaryEntity"] = "account";
            // Stage 40 on a primary entity other than the configuration entity also gives no
            // answer.
            Assert.Null(Scenario.Run(scenario).Answer());
        }

        [Fact]
        public void Request_IsReadFromQueryExpressionOrFetch()
        {
            var scenario = Scenario.Load("002-test.json");
            scenario["outputParameters"] = JsonNode.Parse("""{ "BusinessEntityCollection": { "entities": [] } }""");
            // This query expression has a single Equal condition on donau_automation. Its
            // upper-case EXECUTE and lower-case method name are still accepted.
            scenario["inputParameters"]["Query"] = JsonNode.Parse("""
                { "query": { "entity": "donau_configuration", "columns": [ "donau_automation" ],
                  "conditions": [ [ "donau_automation", "Equal", "<EXECUTE component='Torvarix.Crm.WordInterface.Configurator' method='test'/>" ] ] } }
                """);
            Assert.Equal("Successful", Scenario.Run(scenario).Answer());

            // A fetch with any other attribute or condition is no configurator request.
            scenario["inputParameters"]["Query"] = new JsonObject { ["fetch"] = "<fetch><entity name='donau_configuration'><attribute name='donau_automation' /><filter><condition attribute='donau_automation' operator='eq' value='&lt;execute component=\"Torvarix.Crm.WordInterface.Configurator\" method=\"TEST\"/&gt;' /><condition attribute='statecode' operator='eq' value='0' /></filter></entity></fetch>" };
            // The extra statecode condition makes the fetch no configurator request, so nothing is
            // answered or logged.
            var other = Scenario.Run(scenario);
            Assert.Null(other.Answer());
            Assert.Empty(other.Records("donau_eventlog"));

            // A request without a method is accepted but answers nothing.
            var noMethod = Scenario.Load("002-test.json");
            // The method attribute is taken out of the scenario's own fetch, which must therefore
            // contain method='TEST' for the edit to have an effect.
            noMethod["inputParameters"]["Query"]["fetch"] = ((string)noMethod["inputParameters"]["Query"]["fetch"]).Replace(" method='TEST'", "");
            Assert.Null(Scenario.Run(noMethod).Answer());
        }
    }
}
