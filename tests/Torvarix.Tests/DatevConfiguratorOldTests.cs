/*
 * Runs the older configurator scenarios, numbered 007, through the test host and checks each
 * method's answer, error text or written records. Each test either runs a named JSON scenario, or
 * loads one, edits the JSON in place and runs it again, then reads the outcome through Answer,
 * Error or Records. The class belongs to the LicenseServer collection, so xUnit never runs it in
 * parallel with other test classes of that collection.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Torvarix.Tests
{
    [Collection("LicenseServer")]
    public class DatevConfiguratorOldTests
    {
        [Fact]
        public void Test_AnswersSuccessful()
        {
            Assert.Equal("Successful", Scenario.Run("007-test.json").Answer());
        }

        [Fact]
        public void GetVersion_GivesTheInstalledSolutionVersion()
        {
            // Loaded rather than run by name, so the same JSON can be edited and run a second time
            // within this test.
            var scenario = Scenario.Load("007-getversion.json");
            Assert.Equal("4.0.0", Scenario.Run(scenario).Answer());

            // A version of major and minor only has build 0.
            scenario["records"][0]["attributes"]["version"] = "4.1";
            Assert.Equal("4.1.0", Scenario.Run(scenario).Answer());
        }

        [Fact]
        public void GetCrmVersion_GivesTheServerVersion()
        {
            Assert.Equal("9.2.24031", Scenario.Run("007-getcrmversion.json").Answer());
        }

        [Fact]
        public void GetEntityList_LeavesOutForbiddenEntities()
        {
            // Reads the logicalName attribute of every entity element in the XML answer; a missing
            // attribute casts to null instead of throwing.
            var names = XElement.Parse(Scenario.Run("007-getentitylist.json").Answer()).Elements("entity").Select(entity => (string)entity.Attribute("logicalName")).ToList();

            Assert.Contains("invoice", names);
            Assert.DoesNotContain("workflow", names);
        }

        [Fact]
        public void GetLicenceInfo_WithoutKeyIsMissing()
        {
            // Without a stored key the answer is an error element rather than an exception, so it
            // arrives through Answer() and not through Error.
            Assert.Equal("<error>LicenceKeyMissing</error>", Scenario.Run("007-getlicenceinfo.json").Answer());
        }

        [Fact]
        public void ImportLicence_FailsOnTheWithheldAppKey()
        {
            Assert.Contains("CryptographicException", Scenario.Run("007-importlicence.json").Error);
        }

        [Fact]
        public void CreateLicenceRequest_CarriesTheInstalledVersion()
        {
            // The licence request is an XML answer; a missing child element would make Value throw
            // a NullReferenceException rather than fail an Equal.
            var request = XElement.Parse(Scenario.Run("007-createlicencerequest.json").Answer());

            Assert.Equal("4.0.0", request.Element("version").Value);
            Assert.Equal("Contoso Ltd", request.Element("orgname").Value);
            Assert.Equal("Enterprise", request.Element("type").Value);
        }

        [Fact]
        public void CreateDemoRecord_CreatesTheDemoInterface()
        {
            var record = Assert.Single(Scenario.Run("007-createdemorecord.json").Records("donau_datevinterface"));

            Assert.Equal(1234567, record["donau_beraternummer_int"]);
            Assert.Contains("FROM Invoice", (string)record["donau_select_str"]);
        }

        [Fact]
        public void UpdateCleanup_KeepsTheNewestPlugin()
        {
            var result = Scenario.Run("007-updatecleanup.json");

            Assert.Null(result.Error);
            // Of the plugin assemblies in the scenario only the one with minor version 2 remains,
            // and with it a single step and a single image.
            Assert.Equal(2, Assert.Single(result.Records("pluginassembly"))["minor"]);
            Assert.Equal("export 6.2", Assert.Single(result.Records("sdkmessageprocessingstep"))["name"]);
            Assert.Equal("image 4", Assert.Single(result.Records("sdkmessageprocessingstepimage"))["name"]);
        }

        [Fact]
        public void RequestLicense_IsRefusedByTheLicenceServer()
        {
            var result = Scenario.Run("007-requestlicense.json");

            // The whole plug-in error text is compared, including the refusal message that the
            // licence server sent back.
            Assert.Equal("Unexpected exception from plug-in (Execute): System.ServiceModel.FaultException: Licence request refused: this licence server grants no licences.", result.Error);
            // A refused request writes no donau_configuration record.
            Assert.Empty(result.Records("donau_configuration"));
        }

        [Fact]
        public void CheckForUpdate_ListsTheFittingVersionsWithTheirChangeLog()
        {
            var answer = XElement.Parse(Scenario.Run("007-checkforupdate.json").Answer());

            // Versions are listed newest first, and the change log joins each version's name, a
            // blank line, its notes and another blank line in that same order.
            Assert.Equal(new[] { "4.1.2", "4.0.0" }, answer.Element("versions").Elements("version").Select(version => (string)version.Attribute("name")));
            Assert.Equal("4.1.2\n\nBugfixes:\nPaging of large queries.\n\n4.0.0\n\nFeatures:\nCustom API for the export.\nOnline export of invoices.\n\n", answer.Element("changelog").Value);
        }

        [Fact]
        public void GetCurrentVersion_IsTheNewestThatFitsTheCrmVersion()
        {
            Assert.Equal("4.1.2", Scenario.Run("007-getcurrentversion.json").Answer());
        }

        [Fact]
        public void GetUpdateSolution_ReturnsThePackageOrNothing()
        {
            var scenario = Scenario.Load("007-getupdatesolution.json");
            // The answer is the package as Base64; decoded as UTF-8 it must contain the package's
            // description text.
            var package = Encoding.UTF8.GetString(Convert.FromBase64String(Scenario.Run(scenario).Answer()));
            Assert.Contains("DATEV interface 4.1.2, Online", package);

            // Asking the same scenario for 4.0.0 gives no package, and the answer is null rather
            // than an empty string.
            Assert.Null(Scenario.Run(scenario.WithMethod("GETUPDATESOLUTION", "<version>4.0.0</version>")).Answer());
        }

        [Fact]
        public void VersionSelection_FollowsTheCrmVersionAndTheInstalledVersion()
        {
            var scenario = Scenario.Load("007-checkforupdate.json");
            scenario["messages"]["RetrieveVersion"]["Version"] = "9.0.1.0";
            var older = XElement.Parse(Scenario.Run(scenario).Answer());
            Assert.Equal(new[] { "4.0.0" }, older.Element("versions").Elements("version").Select(version => (string)version.Attribute("name")));

            scenario["messages"]["RetrieveVersion"]["Version"] = "9.2.1.0";
            // With a fitting server but 4.1.2 already installed, the older 4.0.0 drops out and
            // only 4.1.2 stays in the list.
            scenario["records"].AsArray().Single(record => (string)record["logicalName"] == "solution")["attributes"]["version"] = "4.1.2.0";
            var current = XElement.Parse(Scenario.Run(scenario).Answer());
            Assert.Equal(new[] { "4.1.2" }, current.Element("versions").Elements("version").Select(version => (string)version.Attribute("name")));

            var latest = Scenario.Load("007-getcurrentversion.json");
            latest["messages"]["RetrieveVersion"]["Version"] = "10.0.0.0";
            Assert.Null(Scenario.Run(latest).Answer());
        }

        [Fact]
        public void Request_OtherComponentsAndQueriesAreLeftAlone()
        {
            Assert.Null(Scenario.Run("007-othercomponent.json").Answer());
            // Every ordinary query built from the test scenario must pass through without an
            // answer.
            Assert.All(Scenario.Load("007-test.json").WithOrdinaryQueries(), ordinary => Assert.Null(Scenario.Run(ordinary).Answer()));

            var scenario = Scenario.Load("007-test.json");
            scenario["outputParameters"] = JsonNode.Parse("""{ "BusinessEntityCollection": { "entities": [] } }""");
            // A query on donau_automation whose Equal condition holds an execute element naming
            // this component and method TEST runs that method, just as the direct call does.
            scenario["inputParameters"]["Query"] = JsonNode.Parse("""
                { "query": { "entity": "donau_configuration", "columns": [ "donau_automation" ],
                  "conditions": [ [ "donau_automation", "Equal", "<execute component='Torvarix.Crm.DatevInterface.Configurator' method='TEST'/>" ] ] } }
                """);
            Assert.Equal("Successful", Scenario.Run(scenario).Answer());

            // A FetchXML query that does not select donau_automation is left alone.
            scenario["inputParameters"]["Query"] = new JsonObject { ["fetch"] = "<fetch><entity name='donau_configuration'><attribute name='donau_name' /></entity></fetch>" };
            Assert.Null(Scenario.Run(scenario).Answer());

            // Selecting donau_automation in FetchXML without any execute condition does not pass
            // through; the call fails with an ArgumentException.
            scenario["inputParameters"]["Query"] = new JsonObject { ["fetch"] = "<fetch><entity name='donau_configuration'><attribute name='donau_automation' /></entity></fetch>" };
            Assert.Equal("Unexpected exception from plug-in (Execute): System.ArgumentException: Parameter fehlen.", Scenario.Run(scenario).Error);
        }
    }
}
