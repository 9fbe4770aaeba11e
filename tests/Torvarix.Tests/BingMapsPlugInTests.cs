/*
 * Runs Bing Maps plug-in scenarios through the plug-in host and checks their JSON answers, the
 * records left in the organization and the event log codes written. Every test is in the BingMaps
 * collection, so the fixture's local geocoding server is running and its address is set in the
 * environment before any scenario geocodes. Each test loads a scenario as JSON, edits it in place
 * and runs it with Scenario.Run. The helpers below read the answer from the first returned row,
 * find accounts by id and list logged error codes. Several tests build a second run from the
 * output or input of the first.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using PluginHost;
using Xunit;

namespace Torvarix.Tests
{
    /// <summary>
    /// Joining the collection shares one fixture across these tests; without it TORVARIX_BING_MAPS
    /// would not point at a running server.
    /// </summary>
    [Collection("BingMaps")]
    public class BingMapsPlugInTests
    {
        /// <summary>
        /// Account() looks this id up with Single, so a scenario without exactly one account of
        /// this id fails the test.
        /// </summary>
        const string Fabrikam = "8c9d0e1f-0000-4000-8000-000000000001";

        /// <summary>The JSON answer in donau_value_str of the first returned row.</summary>
        static JsonNode Answer(HostResult result)
        {
            // The cast fails if the output parameter holds anything but an EntityCollection, and
            // First below throws when the plug-in returned no row.
            var rows = (EntityCollection)result.Context.OutputParameters["BusinessEntityCollection"];
            return JsonNode.Parse(rows.Entities.First().GetAttributeValue<string>("donau_value_str"));
        }

        /// <summary>
        /// Single throws unless exactly one account has the id, so a test fails at once instead of
        /// reading the wrong record.
        /// </summary>
        static Entity Account(HostResult result, string id) => result.Records("account").Single(account => account.Id == new Guid(id));

        /// <summary>
        /// The explicit int cast throws for a log row without an error code; the codes keep the
        /// order in which the organization returns the rows.
        /// </summary>
        static int[] Logged(HostResult result) => result.Records("donau_eventlog").Select(log => (int)log["donau_errorcode_int"]).ToArray();

        /// <summary>
        /// Reads the scenario JSON, unlike the two-argument Records extension, which reads a run's
        /// organization.
        /// </summary>
        static JsonArray Records(JsonObject scenario) => scenario["records"].AsArray();

        /// <summary>A created step runs its plug-in type: both its handler and its type refer to it.</summary>
        static void RunsThePluginType(Entity step)
        {
            // A step whose handler or type pointed at any other entity would fail one of these two
            // checks.
            Assert.Equal("plugintype", step.GetAttributeValue<EntityReference>("plugintypeid").LogicalName);
            Assert.Equal("plugintype", step.GetAttributeValue<EntityReference>("eventhandler").LogicalName);
        }

        [Fact]
        public void AreaExecute_WithoutEnterpriseLicenceAnswersNoFullVersion()
        {
            var result = Scenario.Run("004-areaexecute.json");

            var answer = Answer(result);
            Assert.False((bool)answer["fullversion"]);
            Assert.False((bool)answer["error"]);
            // Array equality compares position by position, so the three codes must be logged in
            // exactly this sequence and no others.
            Assert.Equal(new[] { 2102, 2109, 2103 }, Logged(result));
            // Every log row must carry entry type option 946410001, not only the first.
            Assert.All(result.Records("donau_eventlog"), log => Assert.Equal(946410001, log.GetAttributeValue<OptionSetValue>("donau_entrytype").Value));
        }

        [Fact]
        public void AreaExecute_StoredKeyThatFailsTheCheckIsRefused()
        {
            var scenario = Scenario.Load("004-areaexecute.json");
            // Adds a LicenceKey configuration row whose stored value the test expects the licence
            // check to reject.
            Records(scenario).Add(JsonNode.Parse("""{ "logicalName": "donau_configuration", "attributes": { "donau_application_opt": { "option": 946410004 }, "donau_datatype_opt": { "option": 946410000 }, "donau_name": "LicenceKey", "donau_value_str": "PGxpY2VuY2UvPg==" } }"""));

            var result = Scenario.Run(scenario);

            Assert.False((bool)Answer(result)["fullversion"]);
            // Contains rather than Equal: codes 2104 and 2106 must be logged, in any order and
            // alongside other codes.
            Assert.Contains(2104, Logged(result));
            Assert.Contains(2106, Logged(result));
        }

        [Fact]
        public void UpdateBingId_SetsTheKeyAndItsRowsLoadInTheNextCall()
        {
            var result = Scenario.Run("004-updatebingid.json");

            Assert.Null(result.Error);
            // The organization record takes the Bing Maps key from the request, and one
            // configuration row is created.
            Assert.Equal("AkTestKey-0123456789", result.Records("organization").Single()["bingmapsapikey"]);
            var config = result.Records("donau_configuration").Single();
            Assert.Equal("Bing Maps Config", config["donau_name"]);
            Assert.Equal(946410000, config.GetAttributeValue<OptionSetValue>("donau_datatype_opt").Value);

            // The configuration rows this call created are loaded by the next one.
            var next = Scenario.Load("004-areaexecute.json");
            // Flattens the run's output records, grouped by entity name, into one records array;
            // DeepClone is needed because a JsonNode that already has a parent cannot be added to
            // another array.
            next["records"] = new JsonArray(result.Output["records"].AsObject().SelectMany(entity => entity.Value.AsArray().Select(record => record.DeepClone())).ToArray());
            Assert.Null(Scenario.Run(next).Error);
        }

        [Fact]
        public void UpdateNavbars_CreatesStepsOfListedEntitiesAndDeletesOthers()
        {
            var result = Scenario.Run("004-updatenavbars.json");

            Assert.Null(result.Error);
            // Names are sorted so the check below does not depend on the order in which the
            // organization returns steps.
            var steps = result.Records("sdkmessageprocessingstep").Select(step => (string)step["name"]).OrderBy(name => name);
            // Two listed entities times Create and Update give these four steps.
            Assert.Equal(new[] { "BingMapsPlugin.BingMaps: Create of 1", "BingMapsPlugin.BingMaps: Create of 4", "BingMapsPlugin.BingMaps: Update of 1", "BingMapsPlugin.BingMaps: Update of 4" }, steps);
            // One image named Image per step, four in all.
            Assert.Equal(4, result.Records("sdkmessageprocessingstepimage").Count(image => (string)image["name"] == "Image"));
            Assert.All(result.Records("sdkmessageprocessingstep"), RunsThePluginType);
        }

        [Fact]
        public void UpdateEntityData_CreatesTheLockStepAndSendsThePageRequests()
        {
            var result = Scenario.Run("004-updateentitydata.json");

            // Assert.Single both returns the step and fails if the call created none or several.
            var step = Assert.Single(result.Records("sdkmessageprocessingstep"));
            // Stage 20 is the pre-operation stage of the event pipeline, so the step runs before
            // the update is saved.
            Assert.Equal(20, step.GetAttributeValue<OptionSetValue>("stage").Value);
            // The step only fires when a latitude or longitude column is part of the update.
            Assert.Equal("address1_latitude,address1_longitude", step["filteringattributes"]);
            RunsThePluginType(step);
            Assert.Equal("PreImage", Assert.Single(result.Records("sdkmessageprocessingstepimage"))["name"]);

            // With the plug-in registered on the page requests, they geocode the accounts.
            var scenario = Scenario.Load("004-updateentitydata.json");
            // The registration names the plug-in's type and assembly and ties it to
            // RetrieveMultiple of donau_configuration.
            scenario["steps"] = JsonNode.Parse("""[ { "plugin": "Torvarix.Crm.BingMapsInterface.PlugIn.PlugIn, Torvarix.Crm.BingMapsInterface.PlugIn", "message": "RetrieveMultiple", "primaryEntity": "donau_configuration" } ]""");
            foreach (var account in Records(scenario).Where(record => (string)record["logicalName"] == "account"))
            {
                // Without a stored latitude every account still needs coordinates, so the run has
                // something to geocode.
                account["attributes"].AsObject().Remove("address1_latitude");
            }
            // A key must be on the organization record; the nokey scenario further down shows the
            // error answer given without one.
            Records(scenario).Single(record => (string)record["logicalName"] == "organization")["attributes"]["bingmapsapikey"] = "AkTestKey";
            var geocoded = Scenario.Run(scenario);
            // Only the account ending in 0003 is checked; it must have gained latitude 52.517.
            Assert.Equal(52.517, Account(geocoded, "8c9d0e1f-0000-4000-8000-000000000003")["address1_latitude"]);
        }

        [Fact]
        public void Request_IsReadFromQueryExpressionAndOnlyKnownOnesAreAnswered()
        {
            var scenario = Scenario.Load("004-updatebingid.json");
            // Sends the request as a QueryExpression whose donau_name condition carries the
            // request XML, in place of the scenario file's fetch.
            scenario["inputParameters"]["Query"] = JsonNode.Parse("""
                { "query": { "entity": "donau_configuration", "columns": [ "donau_value_str" ],
                  "conditions": [ [ "donau_name", "Equal", "<cbirequest><requesttype>UpdateBingId</requesttype><bingid>FromQuery</bingid></cbirequest>" ] ] } }
                """);
            // Resets the output parameter to an empty collection before the run.
            scenario["outputParameters"] = JsonNode.Parse("""{ "BusinessEntityCollection": { "entities": [] } }""");
            // The key is taken from the bingid element inside the condition, which proves the
            // query form is read.
            Assert.Equal("FromQuery", Scenario.Run(scenario).Records("organization").Single()["bingmapsapikey"]);

            // WithMethod clears the request's child elements and sets a method attribute, so the
            // request no longer names its request type.
            var other = Scenario.Load("004-updatenavbars.json").WithMethod("GETVERSION");
            var result = Scenario.Run(other);
            // One processing step remains, unlike the four that the UpdateNavbars request leaves
            // in the test above.
            Assert.Single(result.Records("sdkmessageprocessingstep"));

            var notRequest = Scenario.Run("004-notarequest.json");
            Assert.Null(notRequest.Error);
            // A query that is not a request runs without error, returns no rows and logs nothing.
            Assert.Empty(((EntityCollection)notRequest.Context.OutputParameters["BusinessEntityCollection"]).Entities);
            Assert.Empty(notRequest.Records("donau_eventlog"));
        }

        [Fact]
        public void TraceLog_IsKeptPerExecution()
        {
            var categories = Torvarix.Crm.BingMapsInterface.PlugIn.Types.TracingCategories.Controllflow;
            // Init and Trace on the test thread use the same level and category.
            Torvarix.Crm.BingMapsInterface.PlugIn.TraceLog.Init(3, categories);
            Torvarix.Crm.BingMapsInterface.PlugIn.TraceLog.Trace("first execution", 3, categories);

            // A second execution starts on another thread while the first one still traces.
            var other = new System.Threading.Thread(() => Torvarix.Crm.BingMapsInterface.PlugIn.TraceLog.Init(3, categories));
            other.Start();
            // Join makes the assertion wait until the other thread's Init has finished.
            other.Join();

            // The trace written on the first thread must survive the other thread's Init.
            Assert.Contains("first execution", Torvarix.Crm.BingMapsInterface.PlugIn.TraceLog.GetTraceLog());
        }

        [Fact]
        public void Distance_IsTheGreatCircleInKilometres()
        {
            var helper = new Torvarix.Crm.BingMapsInterface.PlugIn.Helper();

            // The same point in both positions gives zero to six decimal places; the calls pass
            // both latitudes first, then both longitudes.
            Assert.Equal(0, helper.GetDistance(48.1374, 48.1374, 11.5755, 11.5755), 6);
            // Precision 1 means the distance must round to 503.7 at one decimal place.
            Assert.Equal(503.7, helper.GetDistance(48.1374, 52.5170, 11.5755, 13.3889), 1);
        }

        [Fact]
        public void CalculateLocation_AnswersAndWritesTheCoordinates()
        {
            var scenario = Scenario.Load("004-calculatelocation.json");
            var result = Scenario.Run(scenario);

            var answer = Answer(result);
            // The answer gives the coordinates as strings, while the account stores the latitude
            // as a double.
            Assert.Equal(new[] { "48.1374", "11.5755" }, new[] { (string)answer["latitude"], (string)answer["longitude"] });
            Assert.Equal(48.1374, Account(result, Fabrikam)["address1_latitude"]);

            // ReplaceRequest edits only the request text in the condition; with update set to no
            // the answer still comes back, but the account gains no latitude.
            var answerOnly = Scenario.Run(scenario.ReplaceRequest("<update>yes</update>", "<update>no</update>"));
            Assert.Equal("48.1374", (string)Answer(answerOnly)["latitude"]);
            Assert.False(Account(answerOnly, Fabrikam).Contains("address1_latitude"));
        }

        [Fact]
        public void CalculateLocation_UnknownAddressOrMissingKeyGiveErrorAnswers()
        {
            var unknown = Answer(Scenario.Run("004-calculatelocation-unknown.json"));
            Assert.True((bool)unknown["error"]);
            // The message quotes the whole address that was looked up.
            Assert.Equal("Adresse \"Marienplatz 1, 99999 Nirgendwo\" wurde nicht gefunden", (string)unknown["message"]);

            var noKey = Answer(Scenario.Run("004-calculatelocation-nokey.json"));
            Assert.Equal("Im System ist keine Bing ID hinterlegt", (string)noKey["message"]);
        }

        [Fact]
        public void RunLocationUpdate_GeocodesTheRecordsOfThePage()
        {
            var scenario = Scenario.Load("004-runlocationupdate.json");
            var result = Scenario.Run(scenario);
            // Ordering by id lets the three latitudes be compared position by position.
            Assert.Equal(new[] { 48.1374, 48.1551, 52.517 }, result.Records("account").OrderBy(account => account.Id).Select(account => (double)account["address1_latitude"]));

            // Asking for page 2 must succeed and leave every account without a latitude.
            var secondPage = Scenario.Run(scenario.ReplaceRequest("<page>1</page>", "<page>2</page>"));
            Assert.Null(secondPage.Error);
            Assert.All(secondPage.Records("account"), account => Assert.False(account.Contains("address1_latitude")));
        }

        [Fact]
        public void Address_IsBuiltFromTheConfiguredAttributes()
        {
            var scenario = Scenario.Load("004-runlocationupdate.json");
            // The ?. makes records without attributes yield null, so they never match the name.
            var config = Records(scenario).Single(record => (string)record["attributes"]?["donau_name"] == "Bing Maps Config");
            // Repoints the configured PostalCode and City to address2 attributes; each Replace
            // changes nothing unless the scenario's element text matches exactly.
            config["attributes"]["donau_value_str"] = ((string)config["attributes"]["donau_value_str"]).Replace("<PostalCode>address1_postalcode</PostalCode>", "<PostalCode>address2_postalcode</PostalCode>").Replace("<City>address1_city</City>", "<City>address2_city</City>");
            var fabrikam = Records(scenario).Single(record => (string)record["id"] == Fabrikam)["attributes"];
            fabrikam["address2_postalcode"] = "20095";
            fabrikam["address2_city"] = "Hamburg";
            // The two new attributes are declared as String columns in the account metadata.
            var metadata = scenario["metadata"].AsArray().Single(entity => (string)entity["logicalName"] == "account")["attributes"].AsArray();
            metadata.Add(JsonNode.Parse("""{ "logicalName": "address2_postalcode", "type": "String" }"""));
            metadata.Add(JsonNode.Parse("""{ "logicalName": "address2_city", "type": "String" }"""));

            var result = Scenario.Run(scenario);

            // 53.5511 is none of the latitudes the unchanged scenario gives above, so the address
            // was built from the address2 values.
            Assert.Equal(53.5511, Account(result, Fabrikam)["address1_latitude"]);
        }

        [Fact]
        public void Location_GeocodesTheChangedAddress()
        {
            var result = Scenario.Run("004-location.json");

            Assert.Null(result.Error);
            // Both coordinates of the changed address are written to the account.
            Assert.Equal(52.517, Account(result, Fabrikam)["address1_latitude"]);
            Assert.Equal(13.3889, Account(result, Fabrikam)["address1_longitude"]);
        }

        [Fact]
        public void LockModifiedOn_KeepsTheStampsOfCoordinateOnlyUpdates()
        {
            var scenario = Scenario.Load("004-lockmodifiedon.json");
            var target = Scenario.Run(scenario).Target();
            // The target carries the stored modification stamps, so a coordinate-only update keeps
            // them.
            Assert.Equal(new DateTime(2025, 6, 30, 8, 0, 0, DateTimeKind.Utc), target["modifiedon"]);
            Assert.Equal(new Guid("11111111-2222-4333-8444-555555555555"), target.GetAttributeValue<EntityReference>("modifiedby").Id);

            // Changing name makes the update more than coordinates, and then modifiedon is not set
            // on the target.
            scenario.TargetAttributes()["name"] = "Fabrikam AG";
            Assert.False(Scenario.Run(scenario).Target().Contains("modifiedon"));
        }
    }
}
