/*
 * Runs configurator requests through the host and checks the text the plug-in returns in
 * donau_automation of its first row. The scenario files carry the request in a fetch condition;
 * WithMethod, WithOrdinaryQueries and the other Configurator helpers rewrite it. Answer asserts
 * that the run raised no error before reading the row, so tests that expect a failure read
 * result.Error directly. The cases cover version and metadata answers, licence handling, and the
 * queries the plug-in leaves unanswered.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Torvarix.Tests
{
    public class CrmToOnlineConfiguratorTests
    {
        [Fact]
        public void Test_AnswersSuccessful()
        {
            Assert.Equal("Successful", Scenario.Run("005-test.json").Answer());
        }

        [Fact]
        public void GetCrmVersion_GivesTheServerVersion()
        {
            Assert.Equal("9.2.24031", Scenario.Run("005-getcrmversion.json").Answer());
        }

        [Fact]
        public void GetVersion_GivesTheSolutionVersionOrTheDefault()
        {
            var scenario = Scenario.Load("005-getversion.json");
            Assert.Equal("2.1.3", Scenario.Run(scenario).Answer());

            // A version of major and minor only has build 0.
            scenario["records"][0]["attributes"]["version"] = "2.1";
            Assert.Equal("2.1.0", Scenario.Run(scenario).Answer());

            scenario["records"][0]["attributes"]["uniquename"] = "othersolution";
            // With another uniquename the solution is not found, so the default 0.0.0 is returned.
            Assert.Equal("0.0.0", Scenario.Run(scenario).Answer());
        }

        [Fact]
        public void GetEntityList_ListsCustomizableAllowedEntitiesInTheUsersLanguage()
        {
            var list = XElement.Parse(Scenario.Run("005-getentitylist.json").Answer());

            // Only account and contact are listed, in this order.
            Assert.Equal(new[] { "account", "contact" }, list.Elements("entity").Select(entity => (string)entity.Attribute("logicalName")));
            // Display name and description come from the German labels, the user's language in
            // this scenario.
            Assert.Equal("Firma", (string)list.Element("entity").Attribute("displayName"));
            Assert.Equal("Unternehmen, das einen Kunden darstellt.", list.Element("entity").Value);
        }

        [Fact]
        public void GetLicenceInfo_WithoutStoredKeyIsMissing()
        {
            Assert.Equal("<error>LicenceKeyMissing</error>", Scenario.Run("005-getlicenceinfo.json").Answer());
        }

        [Fact]
        public void GetLicenceInfo_StoredKeyIsCheckedWithTheWithheldAppKey()
        {
            var scenario = Scenario.Load("005-getlicenceinfo.json");
            var row = JsonNode.Parse("""{ "logicalName": "donau_configuration", "attributes": { "donau_name": "LicenceKey", "donau_application_opt": { "option": 946410018 }, "donau_value_str": " " } }""");
            scenario["records"] = new JsonArray(row);
            // A value of one space counts as missing, like no row at all.
            Assert.Equal("<error>LicenceKeyMissing</error>", Scenario.Run(scenario).Answer());

            row["attributes"]["donau_value_str"] = "PGxpY2VuY2UvPg==";
            var result = Scenario.Run(scenario);
            // A non-blank key reaches the check, which throws; Scenario.Run reports the exception
            // in Error instead of rethrowing it.
            Assert.Contains("CryptographicException", result.Error);
        }

        [Fact]
        public void ImportLicence_FailsOnTheWithheldAppKey()
        {
            var result = Scenario.Run("005-importlicence.json");

            Assert.Contains("CryptographicException", result.Error);
            // The failed import stores no configuration row.
            Assert.Empty(result.Organization.CreateQuery("donau_configuration").ToList());
        }

        [Fact]
        public void ImportLicence_WithoutKeyElementAnswersNothing()
        {
            // The body holds <other/> in place of the key element.
            var scenario = Scenario.Load("005-importlicence.json").WithMethod("IMPORTLICENCE", "<other/>");

            // Answer gives null here, and it also asserts the run had no error.
            Assert.Null(Scenario.Run(scenario).Answer());
        }

        [Fact]
        public void CreateLicenceRequest_WithoutSolutionUsesTheDefaultVersion()
        {
            // Times before and after the run are both accepted, so the test still passes if the
            // day changes during the run.
            var before = DateTime.Now;
            var result = Scenario.Run("005-createlicencerequest.json");

            var request = XElement.Parse(result.Answer());
            Assert.Equal("CrmToOnline", request.Name.LocalName);
            Assert.Equal("Contoso Ltd", request.Element("orgname").Value);
            Assert.Equal("4b7e1f2a-3c5d-4e6f-8a9b-1c2d3e4f5a6b", request.Element("organizationid").Value);
            // No solution record is present, so the request carries the default version.
            Assert.Equal("0.0.0", request.Element("version").Value);
            // The expiration date is 30 days ahead, in yyyy-MM-dd form.
            Assert.Contains(request.Element("expirationdate").Value, new[] { before, DateTime.Now }.Select(now => $"{now.AddDays(30):yyyy-MM-dd}"));
            Assert.Equal("Enterprise", request.Element("type").Value);
        }

        [Fact]
        public void Request_InQueryExpressionFormIsAnswered()
        {
            var scenario = Scenario.Load("005-test.json");
            // Puts the Execute element into a QueryExpression condition on donau_automation
            // instead of a fetch.
            scenario["inputParameters"]["Query"] = JsonNode.Parse("""
                { "query": { "entity": "donau_configuration", "columns": [ "donau_automation" ],
                  "conditions": [ [ "donau_automation", "Equal", "<Execute component=\"Torvarix.Crm.CrmToOnline.Configurator\" method=\"test\"/>" ] ] } }
                """);
            scenario["outputParameters"] = JsonNode.Parse("""{ "BusinessEntityCollection": { "entities": [] } }""");

            Assert.Equal("Successful", Scenario.Run(scenario).Answer());
        }

        [Fact]
        public void Request_OtherComponentsAndOtherQueriesAreLeftAlone()
        {
            Assert.Null(Scenario.Run("005-othercomponent.json").Answer());
            // A known component with an unknown method gets no answer.
            Assert.Null(Scenario.Run(Scenario.Load("005-test.json").WithMethod("UNKNOWN")).Answer());
            // The three ordinary queries from WithOrdinaryQueries must each get no answer.
            Assert.All(Scenario.Load("005-test.json").WithOrdinaryQueries(), ordinary => Assert.Null(Scenario.Run(ordinary).Answer()));

            var scenario = Scenario.Load("005-test.json");
            // A query with columns but no conditions returns no rows and no error.
            scenario["inputParameters"]["Query"] = JsonNode.Parse("""{ "query": { "entity": "donau_configuration", "columns": [ "donau_name", "donau_automation" ] } }""");
            scenario["outputParameters"] = JsonNode.Parse("""{ "BusinessEntityCollection": { "entities": [] } }""");
            var result = Scenario.Run(scenario);
            Assert.Null(result.Error);
            Assert.Empty(((EntityCollection)result.Context.OutputParameters["BusinessEntityCollection"]).Entities);
        }

        [Fact]
        public void Request_WithoutConditionValueFails()
        {
            var scenario = Scenario.Load("005-test.json");
            scenario["inputParameters"]["Query"] = new JsonObject { ["fetch"] = "<fetch><entity name='donau_configuration'><attribute name='donau_automation' /></entity></fetch>" };

            // A fetch without any condition makes the plug-in throw an ArgumentException, which
            // the host wraps in this message.
            Assert.Equal("Unexpected exception from plug-in (Execute): System.ArgumentException: Parameter fehlen.", Scenario.Run(scenario).Error);
        }
    }
}
