/*
 * Checks the answers and errors of the Bing Maps configurator by running scenarios from JSON
 * files. Most tests run a named file as it stands. The others load the file as an editable JSON
 * tree, change its records or input parameters, and run the edited tree. List answers come back as
 * XML and are read with XElement.Parse, directly or through Codes.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Xunit;

namespace Torvarix.Tests
{
    /// <summary>
    /// Being in the xUnit collection LicenseServer, these tests share any fixture defined for that
    /// collection and do not run in parallel with other classes in it.
    /// </summary>
    [Collection("LicenseServer")]
    public class BingMapsConfiguratorTests
    {
        /// <summary>
        /// Takes the text of each entity child of the root, in document order, so an answer of
        /// &lt;list&gt;&lt;entity&gt;1&lt;/entity&gt;&lt;entity&gt;4&lt;/entity&gt;&lt;/list&gt;
        /// gives { "1", "4" }; a null or malformed answer throws instead.
        /// </summary>
        static string[] Codes(string answer) => XElement.Parse(answer).Elements("entity").Select(entity => entity.Value).ToArray();

        [Fact]
        public void Test_AnswersSuccessful()
        {
            Assert.Equal("Successful", Scenario.Run("003-test.json").Answer());
        }

        [Fact]
        public void GetBingNavbars_ListsTheEntitiesThatShowTheMap()
        {
            // The order matters, since Assert.Equal compares the arrays element by element.
            Assert.Equal(new[] { "1", "4" }, Codes(Scenario.Run("003-getbingnavbars.json").Answer()));
        }

        [Fact]
        public void GetBingNavbars_TakesFormsAndStepsEachOnce()
        {
            var scenario = Scenario.Load("003-getbingnavbars.json");
            var records = scenario["records"].AsArray();
            // A second main form with the map, by type code, and no steps at all.
            records.Add(JsonNode.Parse("""{ "logicalName": "systemform", "attributes": { "objecttypecode": "2", "type": { "option": 2 }, "formxml": "<form><Url>donau_/bingmaps/map.htm</Url></form>" } }"""));
            records.Add(JsonNode.Parse("""{ "logicalName": "systemform", "attributes": { "objecttypecode": "account", "type": { "option": 2 }, "formxml": "<form><Url>donau_/bingmaps/map.htm</Url></form>" } }"""));
            // ToList copies the matching steps first, because removing from records while the
            // Where still enumerates it would change the array during enumeration.
            foreach (var step in records.Where(record => (string)record["logicalName"] == "sdkmessageprocessingstep").ToList())
            {
                records.Remove(step);
            }

            // Code 4, listed by the unedited scenario, is absent once the steps are gone, and 2 is
            // added; each code appears only once, although the account form adds a second form
            // that shows the map.
            Assert.Equal(new[] { "1", "2" }, Codes(Scenario.Run(scenario).Answer()));
        }

        [Fact]
        public void GetEntityList_ListsCustomizableEntities()
        {
            var list = XElement.Parse(Scenario.Run("003-getentitylist.json").Answer());

            // Single throws unless exactly one entity has the logical name account, so a duplicate
            // or missing entry fails the test before the display name is compared.
            Assert.Equal("Firma", (string)list.Elements("entity").Single(entity => (string)entity.Attribute("logicalName") == "account").Attribute("displayName"));
        }

        [Fact]
        public void GetLicenceInfo_WithoutKeyIsMissing()
        {
            Assert.Equal("<error>LicenceKeyMissing</error>", Scenario.Run("003-getlicenceinfo.json").Answer());
        }

        [Fact]
        public void ImportLicence_FailsOnTheWithheldAppKey()
        {
            // The assertion only looks for the exception name in the error text, not for any
            // answer.
            Assert.Contains("CryptographicException", Scenario.Run("003-importlicence.json").Error);
        }

        [Fact]
        public void GetUpdateSolution_ReturnsThePackage()
        {
            // The answer is the package in base64. It is decoded to bytes and read as UTF-8 text,
            // so the test can search it for its marker line.
            var package = Encoding.UTF8.GetString(Convert.FromBase64String(Scenario.Run("003-getupdatesolution.json").Answer()));

            Assert.Contains("Bing Maps interface 2.5.0, Online", package);
        }

        [Fact]
        public void GetCurrentVersion_FollowsTheGivenCrmVersion()
        {
            var scenario = Scenario.Load("003-getcurrentversion.json");
            Assert.Equal("2.5.0", Scenario.Run(scenario).Answer());

            // Without a CRM version the code assumes 5.0.0, for which no version fits.
            Assert.Null(Scenario.Run(scenario.WithMethod("GETCURRENTVERSION")).Answer());
        }

        [Fact]
        public void GetVersion_GivesTheInstalledSolutionVersion()
        {
            var scenario = Scenario.Load("003-getversion.json");
            Assert.Equal("2.4.1", Scenario.Run(scenario).Answer());

            // A version of major and minor only has build 0.
            scenario["records"][0]["attributes"]["version"] = "2.4";
            Assert.Equal("2.4.0", Scenario.Run(scenario).Answer());
        }

        [Fact]
        public void GetCrmVersion_GivesTheServerVersion()
        {
            Assert.Equal("9.2.24031", Scenario.Run("003-getcrmversion.json").Answer());
        }

        [Fact]
        public void CheckForUpdate_ListsTheNewerVersion()
        {
            var answer = XElement.Parse(Scenario.Run("003-checkforupdate.json").Answer());

            Assert.Equal("2.5.0", (string)answer.Element("versions").Element("version").Attribute("name"));
            // The changelog starts with the version, a blank line and then the Features heading,
            // separated by line feeds alone.
            Assert.StartsWith("2.5.0\n\nFeatures:\nArea search on the map.", answer.Element("changelog").Value);
        }

        [Fact]
        public void CreateLicenceRequest_CarriesTheInstalledVersion()
        {
            var request = XElement.Parse(Scenario.Run("003-createlicencerequest.json").Answer());

            Assert.Equal("BingMapsInterface", request.Name.LocalName);
            Assert.Equal("2.4.1", request.Element("version").Value);
            Assert.Equal("Enterprise", request.Element("type").Value);
        }

        [Fact]
        public void RequestLicense_IsRefused()
        {
            // The fault raised by the licence server's GetLicense reaches the scenario's error
            // text, together with its exception type name.
            Assert.Contains("FaultException: Licence request refused", Scenario.Run("003-requestlicense.json").Error);
        }

        [Fact]
        public void Request_OtherComponentOrNoMethodIsNotAnswered()
        {
            Assert.Null(Scenario.Run("003-othercomponent.json").Answer());
            Assert.Null(Scenario.Run("003-nomethod.json").Answer());
            // Every ordinary query variant of the test scenario must also give no answer.
            Assert.All(Scenario.Load("003-test.json").WithOrdinaryQueries(), ordinary => Assert.Null(Scenario.Run(ordinary).Answer()));

            var scenario = Scenario.Load("003-test.json");
            // The query becomes a fetch whose donau_automation condition holds an escaped Execute
            // element calling TEST, next to a statecode condition; this form is expected to get no
            // answer either.
            scenario["inputParameters"]["Query"] = new JsonObject { ["fetch"] = "<fetch><entity name='donau_configuration'><attribute name='donau_automation' /><filter><condition attribute='donau_automation' operator='eq' value='&lt;Execute component=\"Torvarix.Crm.BingMapsInterface.Configurator\" method=\"TEST\"/&gt;' /><condition attribute='statecode' operator='eq' value='0' /></filter></entity></fetch>" };
            Assert.Null(Scenario.Run(scenario).Answer());
        }
    }
}
