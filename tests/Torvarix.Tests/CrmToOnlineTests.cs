/*
 * Tests plug-in steps that carry values between pipeline stages and parent contexts: occurrence
 * ids of a recurring appointment series, the close date and stamps of an opportunity close
 * request, and the modification stamps of a marker record. The stage-10 steps put values into
 * SharedVariables and take the marker off the target's RelatedEntities; the stage-20 steps read
 * them from their own or a parent context and write them to the target. In each test that changes
 * the unsecure configuration, an unknown value makes the step leave things as they are. Tests edit
 * the scenario JSON, including nested parentContext objects, before each run.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using PluginHost;
using Xunit;

namespace Torvarix.Tests
{
    public class CrmToOnlineTests
    {
        /// <summary>
        /// Id of the second occurrence in the stored list.
        /// </summary>
        static readonly Guid Second = new Guid("6f1c7a10-1111-4000-8000-000000000002");

        [Fact]
        public void CreateRecurringAppointment10_StoresOccurrenceIdsAndDropsTheMarker()
        {
            var result = Scenario.Run("009-createrecurringappointment10.json");

            // Entries are id and start joined by a comma, separated by semicolons, with starts in
            // round-trip UTC form.
            Assert.Equal(
                "6f1c7a10-1111-4000-8000-000000000001,2026-01-05T09:00:00.0000000Z;6f1c7a10-1111-4000-8000-000000000002,2026-01-12T09:00:00.0000000Z",
                result.Context.SharedVariables["donau_AppointmentIds"]);
            // The marker record is taken off the target once its ids are stored.
            Assert.Empty(result.Target().RelatedEntities);
        }

        [Fact]
        public void CreateAppointment20_TakesTheIdStoredForItsDate()
        {
            var result = Scenario.Run("009-createappointment20.json");

            // The target's id and its activityid both take the id stored for its start date.
            Assert.Equal(Second, result.Target().Id);
            Assert.Equal(Second, result.Target()["activityid"]);
        }

        [Fact]
        public void RecurringSeries_HandsIdsToEachOccurrenceThroughTheParentContext()
        {
            var series = Scenario.Run("009-createrecurringappointment10.json");
            var occurrence = Scenario.Load("009-createappointment20.json");
            // The series' pipeline is the parent of each occurrence's create, one level further up.
            occurrence["parentContext"] = new JsonObject
            {
                ["parentContext"] = new JsonObject { ["sharedVariables"] = new JsonObject { ["donau_AppointmentIds"] = (string)series.Context.SharedVariables["donau_AppointmentIds"] } },
            };
            // Same day as the first stored start but a later time still matches, so starts are
            // compared by date only.
            occurrence.TargetAttributes()["scheduledstart"] = new JsonObject { ["date"] = "2026-01-05T15:30:00Z" };
            Assert.Equal(new Guid("6f1c7a10-1111-4000-8000-000000000001"), Scenario.Run(occurrence).Target().Id);

            // A day with no stored entry leaves the id empty and sets no activityid.
            occurrence.TargetAttributes()["scheduledstart"] = new JsonObject { ["date"] = "2026-01-06T09:00:00Z" };
            var unmatched = Scenario.Run(occurrence);
            Assert.Equal(Guid.Empty, unmatched.Target().Id);
            Assert.False(unmatched.Target().Contains("activityid"));
        }

        [Fact]
        public void CreateRecurringAppointment10_WithoutMarkerStoresNothing()
        {
            var scenario = Scenario.Load("009-createrecurringappointment10.json");
            // A random unsecure configuration matches no marker.
            scenario["unsecureConfiguration"] = Guid.NewGuid().ToString();

            var result = Scenario.Run(scenario);

            Assert.False(result.Context.SharedVariables.Contains("donau_AppointmentIds"));
            // The related record stays on the target because nothing was taken from it.
            Assert.Single(result.Target().RelatedEntities);
        }

        [Fact]
        public void CreateClose20_CopiesCloseDateAndStampsFromTheParentRequest()
        {
            var result = Scenario.Run("010-createclose20.json");

            var target = result.Target();
            Assert.Equal(new DateTime(2025, 11, 30, 0, 0, 0, DateTimeKind.Utc), target["actualend"]);
            // Modifiedon and createdby come from the parent request; modifiedby is not set.
            Assert.Equal(new DateTime(2025, 12, 1, 10, 0, 0, DateTimeKind.Utc), target["modifiedon"]);
            Assert.Equal(new Guid("11111111-2222-4333-8444-555555555555"), ((EntityReference)target["createdby"]).Id);
            Assert.False(target.Contains("modifiedby"));
        }

        [Fact]
        public void CreateClose20_WalksUpToTheNearestContextWithTheParameter()
        {
            var scenario = Scenario.Load("010-createclose20.json");
            var request = scenario["parentContext"].AsObject();
            // Inserts a Create context between the step and the request, so the parameter is now
            // found one level further up.
            scenario["parentContext"] = new JsonObject { ["message"] = "Create", ["parentContext"] = request.DeepClone() };
            Assert.Equal(new DateTime(2025, 11, 30, 0, 0, 0, DateTimeKind.Utc), Scenario.Run(scenario).Target()["actualend"]);

            // Giving the nearer context its own OpportunityClose parameter makes its date win over
            // the one further up.
            scenario["parentContext"]["inputParameters"] = new JsonObject
            {
                ["OpportunityClose"] = new JsonObject { ["entity"] = new JsonObject { ["logicalName"] = "opportunityclose", ["attributes"] = new JsonObject { ["actualend"] = new JsonObject { ["date"] = "2025-10-01T00:00:00Z" } } } },
            };
            Assert.Equal(new DateTime(2025, 10, 1, 0, 0, 0, DateTimeKind.Utc), Scenario.Run(scenario).Target()["actualend"]);

            // With QuoteClose configured, the OpportunityClose parameters above are not used and
            // no close date is copied.
            scenario["unsecureConfiguration"] = "QuoteClose";
            Assert.False(Scenario.Run(scenario).Target().Contains("actualend"));
        }

        [Fact]
        public void UpdateClose20_KeepsTheStoredModificationStamps()
        {
            var result = Scenario.Run("010-updateclose20.json");

            // The stored modification stamps are written onto the target.
            Assert.Equal(new DateTime(2025, 12, 1, 10, 0, 0, DateTimeKind.Utc), result.Target()["modifiedon"]);
            Assert.Equal(new Guid("11111111-2222-4333-8444-555555555555"), ((EntityReference)result.Target()["modifiedby"]).Id);
        }

        [Fact]
        public void UpdatePhase10_LiftsTheMarkerRecordIntoSharedVariables()
        {
            var result = Scenario.Run("011-updatephase10.json");

            // The marker is kept as a whole Entity, and the target as a reference to the same id.
            var marker = (Entity)result.Context.SharedVariables["donau_createdonEntity"];
            Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc), marker["modifiedon"]);
            Assert.Equal(result.Target().Id, ((EntityReference)result.Context.SharedVariables["donau_createdOnTarget"]).Id);
            Assert.Empty(result.Target().RelatedEntities);
        }

        [Fact]
        public void UpdatePhase10_IgnoresRelatedRecordsOfOtherIds()
        {
            var scenario = Scenario.Load("011-updatephase10.json");
            // An unknown id in the configuration matches no related record.
            scenario["unsecureConfiguration"] = Guid.NewGuid().ToString();

            var result = Scenario.Run(scenario);

            // Nothing at all is put into SharedVariables.
            Assert.Empty(result.Context.SharedVariables);
            Assert.Single(result.Target().RelatedEntities);
        }

        [Fact]
        public void UpdatePhase20_WritesTheMarkerStampsAndDropsState()
        {
            var result = Scenario.Run("011-updatephase20.json");

            var target = result.Target();
            Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc), target["modifiedon"]);
            // State and user columns are removed from the target.
            Assert.False(target.Contains("statecode"));
            Assert.False(target.Contains("systemuserid"));
        }

        [Fact]
        public void UpdatePhase20_TakesTheMarkerFromItsOwnContextToo()
        {
            var scenario = Scenario.Load("011-updatephase20.json");
            // Moves the shared variables from the parent into the step's own context and empties
            // the parent's.
            scenario["sharedVariables"] = scenario["parentContext"]["sharedVariables"].DeepClone();
            scenario["parentContext"]["sharedVariables"] = new JsonObject();

            Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc), Scenario.Run(scenario).Target()["modifiedon"]);
        }

        [Fact]
        public void UpdatePhase20_WithoutMarkerKeepsStoredStampsOfListedEntitiesOnly()
        {
            var scenario = Scenario.Load("011-updatephase20.json");
            // Empties the parent's shared variables, so no marker is found in any context.
            scenario["parentContext"]["sharedVariables"] = new JsonObject();
            // A stored account with its own modifiedon, which the step is expected to copy.
            scenario["records"] = new JsonArray(JsonNode.Parse("""
                { "logicalName": "account", "id": "3e5f7a9b-1c2d-4e3f-8a9b-0c1d2e3f4a5b",
                  "attributes": { "modifiedon": { "date": "2023-03-03T03:03:03Z" } } }
                """));

            var listed = Scenario.Run(scenario).Target();
            Assert.Equal(new DateTime(2023, 3, 3, 3, 3, 3, DateTimeKind.Utc), listed["modifiedon"]);
            // Unlike the marker case, statecode stays on the target.
            Assert.True(listed.Contains("statecode"));

            // With contact configured, account is not a listed entity, so its stored stamp is not
            // copied.
            scenario["unsecureConfiguration"] = "contact";
            Assert.False(Scenario.Run(scenario).Target().Contains("modifiedon"));
        }
    }
}
