using System;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Xrm.Sdk;
using PluginHost;
using Xunit;

namespace Torvarix.Tests
{
    /// <summary>Loads the sample scenarios of example/scenarios and runs them through the host example.</summary>
    public static class Scenario
    {
        static readonly string Folder = FindFolder();

        static string FindFolder()
        {
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
            {
                var folder = Path.Combine(directory.FullName, "example", "scenarios");
                if (Directory.Exists(folder))
                {
                    return folder;
                }
            }
            throw new DirectoryNotFoundException("example/scenarios");
        }

        public static JsonObject Load(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, name))).AsObject();

        public static HostResult Run(JsonObject scenario) => Host.Run(scenario.ToJsonString());

        public static HostResult Run(string name) => Run(Load(name));

        /// <summary>The target entity, from a run without error.</summary>
        public static Entity Target(this HostResult result)
        {
            Assert.Null(result.Error);
            return (Entity)result.Context.InputParameters["Target"];
        }

        /// <summary>The scenario with a step on the event-log create whose plug-in fails to load, so that create fails.</summary>
        public static JsonObject WithFailingEventLog(this JsonObject scenario)
        {
            scenario["steps"] = JsonNode.Parse("""[ { "plugin": "Torvarix.Tests.MissingPlugin, Torvarix.Tests", "message": "Create", "primaryEntity": "donau_eventlog" } ]""");
            return scenario;
        }

        /// <summary>The attributes of the scenario's target entity, to change before a run.</summary>
        public static JsonObject TargetAttributes(this JsonObject scenario) => scenario["inputParameters"]["Target"]["entity"]["attributes"].AsObject();
    }
}
