// The host example: plays the CRM server's part for one plug-in on a JSON scenario, with
// FakeXrmEasy as the organization. It seeds the records, builds the execution context,
// runs the plug-in and prints the parameters and the organization's records as JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace PluginHost
{
    /// <summary>
    /// What Run hands back: the organization and the plug-in context as they are after execution,
    /// the error text or null on success, and the JSON that Main prints.
    /// </summary>
    public class HostResult
    {
        public IXrmFakedContext Organization;
        public XrmFakedPluginExecutionContext Context;
        public string Error;
        public JsonObject Output;
    }

    public static class Host
    {
        /// <summary>
        /// Exit codes are 2 for wrong usage, 1 when the plug-in failed and 0 otherwise; the JSON is
        /// printed before the error, so stdout carries it in both cases.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PluginHost scenario.json");
                return 2;
            }

            var result = Run(File.ReadAllText(args[0]));
            // The relaxed encoder leaves non-ASCII text such as umlauts unescaped in the printed
            // JSON.
            Console.WriteLine(result.Output.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            if (result.Error == null)
            {
                return 0;
            }

            Console.Error.WriteLine(result.Error);
            return 1;
        }

        /// <summary>
        /// Runs in a fixed order: build the fake organization with its middleware, seed records and
        /// metadata, fill the context and images, run the plug-in, then dump the rows of every
        /// collected entity. The scenario keys messages, steps, records, metadata, preImages and
        /// postImages are all optional and default to empty.
        /// </summary>
        public static HostResult Run(string scenarioJson)
        {
            var scenario = JsonNode.Parse(scenarioJson).AsObject();
            // Collects every entity name seeded or written during the run, so the dump lists each
            // name once, sorted, including entities the plug-in only created.
            var entityNames = new SortedSet<string>();
            var messages = (JsonObject)scenario["messages"] ?? new JsonObject();
            var steps = (JsonArray)scenario["steps"] ?? new JsonArray();
            // The custom middleware comes before UseCrud and UseMessages, so it sees each request
            // first; a non-null answer from Answer means FakeXrmEasy never handles that request.
            var builder = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors()
                .Use(next => (organization, request) =>
                {
                    if (request is CreateRequest create)
                    {
                        entityNames.Add(create.Target.LogicalName);
                    }
                    // These requests write rows the dump should show, although no CreateRequest
                    // names their entity.
                    if (request.RequestName == "AddSolutionComponent")
                    {
                        entityNames.Add("solutioncomponent");
                    }
                    if (request.RequestName == "BulkDelete")
                    {
                        entityNames.Add("bulkdeleteoperation");
                    }
                    // A fetch query is read once, for the link defaults, the aliases and the steps.
                    var fetchXml = request.Parameters.TryGetValue("Query", out var query) && query is FetchExpression fetch ? System.Xml.Linq.XElement.Parse(fetch.Query) : null;
                    // Must run before next, since the rewritten Query on the same request is what
                    // FakeXrmEasy executes.
                    DefaultLinkFrom(request, fetchXml);
                    // The server takes the id of an update from the primary key attribute too.
                    if (request is UpdateRequest { Target: { Id: var id } updated } && id == Guid.Empty && updated.GetAttributeValue<Guid?>(updated.LogicalName + "id") is Guid key)
                    {
                        // For example, an Update of an account with an empty Id and accountid set
                        // takes that value as its Id.
                        updated.Id = key;
                    }
                    // The alias fix applies to scripted and FakeXrmEasy responses alike.
                    var response = AliasLinkedAttributes(request, fetchXml, Answer(organization, request, messages) ?? next(organization, request));
                    // Registered steps run after the core operation and receive its response, like
                    // post-operation steps.
                    RunSteps(organization, steps, request, fetchXml, response);
                    return response;
                })
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5);
            var organization = builder.Build();

            var records = ((JsonArray)scenario["records"] ?? new JsonArray()).Select(ToEntity).ToList();
            records.ForEach(record => entityNames.Add(record.LogicalName));
            // Seeded records without an id get a new one so Initialize receives unique keys; the
            // scenario cannot refer to such records by id.
            records.Where(record => record.Id == Guid.Empty).ToList().ForEach(record => record.Id = Guid.NewGuid());
            organization.Initialize(records);
            var metadata = ((JsonArray)scenario["metadata"] ?? new JsonArray()).Select(ToEntityMetadata).ToList();
            if (metadata.Count > 0)
            {
                organization.InitializeMetadata(metadata);
            }

            var context = organization.GetDefaultPluginContext();
            FillContext(context, scenario);
            // FillContext overrides the defaults only for keys the scenario sets; an absent mode
            // gives 0, and a userId sets both the user and the initiating user.
            context.Mode = (int?)scenario["mode"] ?? 0;
            if (scenario["userId"] != null)
            {
                context.UserId = context.InitiatingUserId = Guid.Parse((string)scenario["userId"]);
            }
            // PrimaryEntityId follows the Target input: the id of an Entity or EntityReference,
            // else Guid.Empty.
            context.PrimaryEntityId = context.InputParameters.TryGetValue("Target", out var target)
                ? (target as Entity)?.Id ?? (target as EntityReference)?.Id ?? Guid.Empty
                : Guid.Empty;
            // Images are stored under the scenario's keys, which are the names a plug-in asks for.
            foreach (var image in (JsonObject)scenario["preImages"] ?? new JsonObject())
            {
                context.PreEntityImages[image.Key] = ToEntity(image.Value);
            }
            foreach (var image in (JsonObject)scenario["postImages"] ?? new JsonObject())
            {
                context.PostEntityImages[image.Key] = ToEntity(image.Value);
            }

            // A post-operation RetrieveMultiple carries the result of the core operation.
            if (context.MessageName == "RetrieveMultiple" && context.Stage == 40 && !context.OutputParameters.Contains("BusinessEntityCollection"))
            {
                // Filled only when the scenario gives no BusinessEntityCollection; the Query input
                // must be a QueryBase or this cast throws.
                var query = (QueryBase)context.InputParameters["Query"];
                context.OutputParameters["BusinessEntityCollection"] = organization.GetOrganizationService().RetrieveMultiple(query);
            }

            // Created before execution so the organization and context are returned even when the
            // plug-in throws.
            var result = new HostResult { Organization = organization, Context = context };
            try
            {
                var plugin = CreatePlugin(scenario);
                // The trace goes where a server keeps its log, apart from the result.
                var output = Console.Out;
                // Restored in finally, so later output goes to stdout again even after an
                // exception.
                Console.SetOut(Console.Error);
                try
                {
                    organization.ExecutePluginWith(context, plugin);
                }
                finally
                {
                    Console.SetOut(output);
                }
            }
            catch (InvalidPluginExecutionException ex)
            {
                result.Error = ex.Message;
            }
            catch (Exception ex)
            {
                result.Error = "Unexpected exception from plug-in (Execute): " + ex.GetType().FullName + ": " + ex.Message;
            }

            var recordsOut = new JsonObject();
            // Queried after the run, so creates, updates and deletes by the plug-in show; an
            // entity left without rows prints as an empty array.
            foreach (var name in entityNames)
            {
                recordsOut[name] = new JsonArray(organization.CreateQuery(name).ToList().Select(FromEntity).ToArray());
            }
            // Output parameters include whatever the plug-in set, next to those from the scenario.
            result.Output = new JsonObject
            {
                ["inputParameters"] = FromParameters(context.InputParameters),
                ["outputParameters"] = FromParameters(context.OutputParameters),
                ["sharedVariables"] = FromParameters(context.SharedVariables),
                ["records"] = recordsOut,
            };
            return result;
        }

        /// <summary>
        /// Answers the messages FakeXrmEasy does not run: RetrieveAllEntities from the seeded
        /// metadata, and any message the scenario gives a response for under "messages".
        /// </summary>
        static OrganizationResponse Answer(IXrmFakedContext organization, OrganizationRequest request, JsonObject messages)
        {
            // The checks run in order, so a scripted response under messages takes precedence over
            // the built-in answers for ExecuteMultiple, BulkDelete, RetrieveEntity and solution
            // components.
            if (messages[request.RequestName] is JsonObject results)
            {
                // The response type is found by name, first in the Xrm.Sdk assembly and then in
                // Crm.Sdk, so a plug-in can cast to the typed response; an unknown name gives a
                // plain OrganizationResponse.
                var responseType = typeof(RetrieveAllEntitiesResponse).Assembly.GetType("Microsoft.Xrm.Sdk.Messages." + request.RequestName + "Response")
                    ?? typeof(Microsoft.Crm.Sdk.Messages.WhoAmIResponse).Assembly.GetType("Microsoft.Crm.Sdk.Messages." + request.RequestName + "Response");
                var response = responseType != null ? (OrganizationResponse)Activator.CreateInstance(responseType) : new OrganizationResponse();
                response.ResponseName = request.RequestName;
                foreach (var result in results)
                {
                    // A value written as an object whose single key is base64 becomes a byte
                    // array; every other value goes through ToValue.
                    response.Results[result.Key] = result.Value is JsonObject { Count: 1 } typed && typed.ContainsKey("base64")
                        ? Convert.FromBase64String((string)typed["base64"])
                        : ToValue(result.Value);
                }
                return response;
            }

            // Each inner request goes through the organization service, and so through this
            // middleware again, steps included. Responses are kept only with ReturnResponses, but
            // faults always are. Without ContinueOnError the loop stops at the first fault: three
            // requests whose second throws give a fault at index 1, and the third never runs.
            if (request is ExecuteMultipleRequest multiple)
            {
                var items = new ExecuteMultipleResponseItemCollection();
                var service = organization.GetOrganizationService();
                for (var index = 0; index < multiple.Requests.Count; index++)
                {
                    try
                    {
                        var itemResponse = service.Execute(multiple.Requests[index]);
                        if (multiple.Settings.ReturnResponses)
                        {
                            items.Add(new ExecuteMultipleResponseItem { RequestIndex = index, Response = itemResponse });
                        }
                    }
                    catch (Exception ex)
                    {
                        items.Add(new ExecuteMultipleResponseItem { RequestIndex = index, Fault = new OrganizationServiceFault { Message = ex.Message } });
                        if (!multiple.Settings.ContinueOnError)
                        {
                            break;
                        }
                    }
                }
                var response = new ExecuteMultipleResponse();
                response.Results["Responses"] = items;
                response.Results["IsFaulted"] = items.Any(item => item.Fault != null);
                return response;
            }

            // The server keeps a submitted bulk delete as a bulkdeleteoperation row.
            if (request.RequestName == "BulkDelete")
            {
                // isrecurring is true exactly when a non-empty RecurrencePattern was sent;
                // StartDateTime becomes nextrun.
                var job = new Entity("bulkdeleteoperation", Guid.NewGuid())
                {
                    ["name"] = request["JobName"],
                    ["isrecurring"] = !string.IsNullOrEmpty((string)request["RecurrencePattern"]),
                    ["recurrencepattern"] = request["RecurrencePattern"],
                    ["nextrun"] = request["StartDateTime"],
                };
                organization.AddEntity(job);
                var response = new OrganizationResponse { ResponseName = request.RequestName };
                response.Results["JobId"] = job.Id;
                return response;
            }

            if (request is RetrieveEntityRequest retrieveEntity)
            {
                var response = new RetrieveEntityResponse();
                // Matches by logical name, or by MetadataId when one is given; First throws when
                // no seeded metadata matches.
                response.Results["EntityMetadata"] = organization.CreateMetadataQuery()
                    .First(item => item.LogicalName == retrieveEntity.LogicalName || (retrieveEntity.MetadataId != Guid.Empty && item.MetadataId == retrieveEntity.MetadataId));
                return response;
            }

            // A solution component is a row of solutioncomponent, in the solution of the unique name.
            if (request.RequestName == "AddSolutionComponent" || request.RequestName == "RemoveSolutionComponent")
            {
                // First throws when no solution has the given unique name.
                var solutionId = organization.CreateQuery("solution").First(solution => (string)solution["uniquename"] == (string)request["SolutionUniqueName"]).Id;
                var components = organization.CreateQuery("solutioncomponent").ToList()
                    .Where(component => component.GetAttributeValue<EntityReference>("solutionid")?.Id == solutionId && component.GetAttributeValue<Guid>("objectid") == (Guid)request["ComponentId"]).ToList();
                // Remove deletes every matching row. A repeated Add finds the existing row and
                // returns its id, so repeating an Add does not create a second row.
                if (request.RequestName == "RemoveSolutionComponent")
                {
                    components.ForEach(component => organization.DeleteEntity(component.ToEntityReference()));
                    return new OrganizationResponse { ResponseName = request.RequestName };
                }
                var added = components.FirstOrDefault() ?? new Entity("solutioncomponent", Guid.NewGuid())
                {
                    ["solutionid"] = new EntityReference("solution", solutionId),
                    ["objectid"] = (Guid)request["ComponentId"],
                    ["componenttype"] = new OptionSetValue((int)request["ComponentType"]),
                };
                if (components.Count == 0)
                {
                    organization.AddEntity(added);
                }
                var addResponse = new OrganizationResponse { ResponseName = request.RequestName };
                addResponse.Results["id"] = added.Id;
                return addResponse;
            }

            if (request is RetrieveAllEntitiesRequest)
            {
                var response = new RetrieveAllEntitiesResponse();
                response.Results["EntityMetadata"] = organization.CreateMetadataQuery().ToArray();
                return response;
            }

            // Null lets the middleware pass the request on to FakeXrmEasy.
            return null;
        }

        /// <summary>
        /// The server joins a link-entity without "from" on the primary key of the linked entity;
        /// FakeXrmEasy needs it written out.
        /// </summary>
        static void DefaultLinkFrom(OrganizationRequest request, System.Xml.Linq.XElement query)
        {
            // query is the fetch parsed from this same request, so it is non-null here. For
            // example, a link-entity named contact without from gets from="contactid"; the Query
            // is replaced only when a link changed.
            if (request is RetrieveMultipleRequest { Query: FetchExpression } retrieve)
            {
                var links = query.Descendants("link-entity").Where(link => link.Attribute("from") == null).ToList();
                links.ForEach(link => link.SetAttributeValue("from", (string)link.Attribute("name") + "id"));
                if (links.Count > 0)
                {
                    retrieve.Query = new FetchExpression(query.ToString());
                }
            }
        }

        /// <summary>
        /// The server returns an attribute of a link-entity that has an alias of its own under that
        /// alias, and the row's primary key; FakeXrmEasy keeps the link's name and leaves the key
        /// out, so the host mends both.
        /// </summary>
        static OrganizationResponse AliasLinkedAttributes(OrganizationRequest request, System.Xml.Linq.XElement fetchXml, OrganizationResponse response)
        {
            // Each aliased attribute of a link-entity is listed as (entity, attribute, alias); a
            // QueryExpression gives an empty list, and only the primary key is added.
            if (request is RetrieveMultipleRequest && response is RetrieveMultipleResponse retrieved)
            {
                var aliased = (fetchXml?.Descendants("link-entity") ?? Enumerable.Empty<System.Xml.Linq.XElement>())
                    .SelectMany(link => link.Elements("attribute").Where(attribute => attribute.Attribute("alias") != null)
                        .Select(attribute => (Entity: (string)link.Attribute("name"), Name: (string)attribute.Attribute("name"), Alias: (string)attribute.Attribute("alias"))))
                    .ToList();
                foreach (var record in retrieved.EntityCollection.Entities)
                {
                    // The server returns the primary key of each row, asked for or not.
                    if (record.Id != Guid.Empty && !record.Contains(record.LogicalName + "id"))
                    {
                        record[record.LogicalName + "id"] = record.Id;
                    }
                    foreach (var (entity, name, alias) in aliased)
                    {
                        // The value is found as an AliasedValue of that entity and attribute under
                        // any other key and moved to the alias. Only the first such key moves per
                        // alias, and a row whose value already sits under the alias is left as it
                        // is.
                        var key = record.Attributes.FirstOrDefault(item => item.Key != alias && item.Value is AliasedValue value && value.EntityLogicalName == entity && value.AttributeLogicalName == name).Key;
                        if (key != null)
                        {
                            record[alias] = record[key];
                            record.Attributes.Remove(key);
                        }
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Maps the scenario's attribute type names to metadata classes; a type not listed here
        /// throws KeyNotFoundException when the metadata is built.
        /// </summary>
        static readonly Dictionary<string, Func<AttributeMetadata>> AttributeTypes = new Dictionary<string, Func<AttributeMetadata>>
        {
            ["String"] = () => new StringAttributeMetadata(),
            ["Memo"] = () => new MemoAttributeMetadata(),
            ["Picklist"] = () => new PicklistAttributeMetadata(),
            ["State"] = () => new StateAttributeMetadata(),
            ["Status"] = () => new StatusAttributeMetadata(),
            ["Integer"] = () => new IntegerAttributeMetadata(),
            ["Decimal"] = () => new DecimalAttributeMetadata(),
            ["Double"] = () => new DoubleAttributeMetadata(),
            ["Money"] = () => new MoneyAttributeMetadata(),
            ["Boolean"] = () => new BooleanAttributeMetadata(),
            ["DateTime"] = () => new DateTimeAttributeMetadata(),
            ["Lookup"] = () => new LookupAttributeMetadata(),
            ["Uniqueidentifier"] = () => new UniqueIdentifierAttributeMetadata(),
        };

        static EntityMetadata ToEntityMetadata(JsonNode node)
        {
            // Without metadataId a new one is made, so such an entity can only be found by logical
            // name; isCustomizable defaults to true.
            var metadata = new EntityMetadata
            {
                LogicalName = (string)node["logicalName"],
                MetadataId = node["metadataId"] != null ? Guid.Parse((string)node["metadataId"]) : Guid.NewGuid(),
                IsCustomizable = new BooleanManagedProperty((bool?)node["isCustomizable"] ?? true),
                DisplayName = ToLabel(node["displayName"]),
                Description = ToLabel(node["description"]),
            };
            // These properties are set by reflection through SetSealed; primaryIdAttribute
            // defaults to the logical name plus id, so account gives accountid.
            SetSealed(metadata, nameof(EntityMetadata.ObjectTypeCode), (int?)node["objectTypeCode"]);
            SetSealed(metadata, nameof(EntityMetadata.PrimaryIdAttribute), (string)node["primaryIdAttribute"] ?? metadata.LogicalName + "id");
            // The primary key is an attribute of every entity.
            var attributes = ((JsonArray)node["attributes"] ?? new JsonArray()).Prepend(new JsonObject { ["logicalName"] = metadata.PrimaryIdAttribute, ["type"] = "Uniqueidentifier" })
                .GroupBy(attribute => (string)attribute["logicalName"]).Select(group => group.Last()).Select(attribute =>
            {
                var attributeMetadata = AttributeTypes[(string)attribute["type"]]();
                attributeMetadata.LogicalName = (string)attribute["logicalName"];
                attributeMetadata.DisplayName = ToLabel(attribute["displayName"]);
                // Each attribute carries its entity's logical name.
                SetSealed(attributeMetadata, nameof(AttributeMetadata.EntityLogicalName), metadata.LogicalName);
                return attributeMetadata;
            }).ToArray();
            SetSealed(metadata, nameof(EntityMetadata.Attributes), attributes);
            return metadata;
        }

        static void SetSealed(object target, string property, object value)
        {
            // A property name that does not exist makes GetProperty return null, and this call
            // then throws.
            target.GetType().GetProperty(property).SetValue(target, value);
        }

        /// <summary>A label from {"1033": "text", …}; the first language is the user's.</summary>
        static Label ToLabel(JsonNode node)
        {
            if (node == null)
            {
                return null;
            }
            // Keys must be integer LCIDs or int.Parse throws; an empty object gives a Label whose
            // user label is null.
            var labels = node.AsObject().Select(item => new LocalizedLabel((string)item.Value, int.Parse(item.Key))).ToArray();
            return new Label(labels.FirstOrDefault(), labels);
        }

        /// <summary>The plug-in of a scenario or step, with its configuration where it takes one.</summary>
        static IPlugin CreatePlugin(JsonNode registration)
        {
            // With throwOnError set, an unknown type name throws here; a type outside the host's
            // own assembly and the core library needs an assembly-qualified name.
            var type = Type.GetType((string)registration["plugin"], true);
            // A (string, string) constructor receives the unsecure and then the secure
            // configuration, null where a key is absent; otherwise the parameterless constructor
            // is used.
            var withConfiguration = type.GetConstructor(new[] { typeof(string), typeof(string) });
            return withConfiguration != null
                ? (IPlugin)withConfiguration.Invoke(new object[] { (string)registration["unsecureConfiguration"], (string)registration["secureConfiguration"] })
                : (IPlugin)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Runs the post-operation steps the scenario registers ("steps": plugin, message,
        /// primaryEntity) on a request a plug-in sends, as the server's pipeline does.
        /// </summary>
        static void RunSteps(IXrmFakedContext organization, JsonArray steps, OrganizationRequest request, System.Xml.Linq.XElement fetchXml, OrganizationResponse response)
        {
            // The primary entity comes from the Query (a QueryExpression's entity or the fetch's
            // entity element), otherwise from the Target. A step without primaryEntity matches
            // only requests where neither gives a name.
            var entityName = (request.Parameters.TryGetValue("Query", out var query) ? (query as QueryExpression)?.EntityName ?? (string)fetchXml?.Element("entity")?.Attribute("name") : null)
                ?? (request.Parameters.TryGetValue("Target", out var target) ? (target as Entity)?.LogicalName ?? (target as EntityReference)?.LogicalName : null);
            foreach (var step in steps.Where(step => (string)step["message"] == request.RequestName && (string)step["primaryEntity"] == entityName))
            {
                // Each step gets a fresh post-operation context at depth 2 that shares the
                // request's parameter objects instead of copying them.
                var context = organization.GetDefaultPluginContext();
                context.MessageName = request.RequestName;
                context.Stage = 40;
                context.PrimaryEntityName = entityName;
                context.Depth = 2;
                foreach (var parameter in request.Parameters)
                {
                    context.InputParameters[parameter.Key] = parameter.Value;
                }
                foreach (var result in response.Results)
                {
                    // The pipeline names the result of a RetrieveMultiple BusinessEntityCollection.
                    context.OutputParameters[result.Key == "EntityCollection" ? "BusinessEntityCollection" : result.Key] = result.Value;
                }
                // Requests the step plug-in sends pass through the same middleware, so they can
                // trigger further steps.
                organization.ExecutePluginWith(context, CreatePlugin(step));
            }
        }

        /// <summary>
        /// Only keys the scenario sets override the defaults. A parentContext object is filled the
        /// same way, recursively, into a context with its own empty collections and the child's
        /// user and organization ids.
        /// </summary>
        static void FillContext(XrmFakedPluginExecutionContext context, JsonObject scenario)
        {
            context.MessageName = (string)scenario["message"] ?? context.MessageName;
            context.Stage = (int?)scenario["stage"] ?? context.Stage;
            context.PrimaryEntityName = (string)scenario["primaryEntity"] ?? context.PrimaryEntityName;
            FillParameters(context.InputParameters, scenario["inputParameters"]);
            FillParameters(context.OutputParameters, scenario["outputParameters"]);
            FillParameters(context.SharedVariables, scenario["sharedVariables"]);
            if (scenario["parentContext"] is JsonObject parent)
            {
                var parentContext = new XrmFakedPluginExecutionContext
                {
                    InputParameters = new ParameterCollection(),
                    OutputParameters = new ParameterCollection(),
                    SharedVariables = new ParameterCollection(),
                    PreEntityImages = new EntityImageCollection(),
                    PostEntityImages = new EntityImageCollection(),
                    UserId = context.UserId,
                    InitiatingUserId = context.InitiatingUserId,
                    OrganizationId = context.OrganizationId,
                    OrganizationName = context.OrganizationName,
                };
                FillContext(parentContext, parent);
                context.ParentContext = parentContext;
            }
        }

        static void FillParameters(ParameterCollection parameters, JsonNode values)
        {
            // A missing or null node adds nothing.
            foreach (var value in (JsonObject)values ?? new JsonObject())
            {
                parameters[value.Key] = ToValue(value.Value);
            }
        }

        public static Entity ToEntity(JsonNode node)
        {
            // ToEntity and FromEntity share one shape: logicalName, an optional id, attributes,
            // and related keyed by relationship schema name. Without an id the entity keeps
            // Guid.Empty.
            var entity = new Entity((string)node["logicalName"]);
            if (node["id"] != null)
            {
                entity.Id = Guid.Parse((string)node["id"]);
            }
            foreach (var attribute in (JsonObject)node["attributes"] ?? new JsonObject())
            {
                entity[attribute.Key] = ToValue(attribute.Value);
            }
            foreach (var related in (JsonObject)node["related"] ?? new JsonObject())
            {
                entity.RelatedEntities[new Relationship(related.Key)] = new EntityCollection(((JsonArray)related.Value).Select(ToEntity).ToList());
            }
            return entity;
        }

        public static object ToValue(JsonNode node)
        {
            // Bare JSON strings, numbers and booleans map directly. Any other value must be an
            // object with exactly one key naming its kind, or Single throws; a JSON array fails at
            // AsObject.
            switch (node)
            {
                case null:
                    return null;
                case JsonValue value when value.GetValueKind() == JsonValueKind.String:
                    return (string)value;
                case JsonValue value when value.GetValueKind() == JsonValueKind.Number:
                    // A number that fits an int becomes an int, and any other becomes a double: 5
                    // gives 5, while 5.5 and 3000000000 give doubles.
                    return value.TryGetValue<int>(out var whole) ? whole : (object)(double)value;
                case JsonValue value:
                    return (bool)value;
            }

            var (kind, inner) = node.AsObject().Single();
            switch (kind)
            {
                case "option": return new OptionSetValue((int)inner);
                case "money": return new Money((decimal)inner);
                // Decimals are written as strings so their digits survive, and dates are read as
                // UTC.
                case "decimal": return decimal.Parse((string)inner, CultureInfo.InvariantCulture);
                case "double": return (double)inner;
                case "date": return DateTime.Parse((string)inner, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case "guid": return Guid.Parse((string)inner);
                case "ref": return new EntityReference((string)inner["entity"], Guid.Parse((string)inner["id"])) { Name = (string)inner["name"] };
                case "entity": return ToEntity(inner);
                case "entities": return new EntityCollection(((JsonArray)inner).Select(ToEntity).ToList());
                case "fetch": return new FetchExpression((string)inner);
                case "query":
                    // Conditions are arrays of attribute, operator name and values, for example
                    // ["statecode", "Equal", {"option": 0}]; the operator name must match the
                    // SDK's ConditionOperator.
                    var query = new QueryExpression((string)inner["entity"]) { ColumnSet = new ColumnSet(((JsonArray)inner["columns"]).Select(column => (string)column).ToArray()) };
                    foreach (var condition in (JsonArray)inner["conditions"] ?? new JsonArray())
                    {
                        query.Criteria.AddCondition((string)condition[0], Enum.Parse<ConditionOperator>((string)condition[1]), ((JsonArray)condition).Skip(2).Select(ToValue).ToArray());
                    }
                    return query;
                case "queryByAttribute":
                    // Returns all columns; attributes are given as [name, value] pairs.
                    var byAttribute = new QueryByAttribute((string)inner["entity"]) { ColumnSet = new ColumnSet(true) };
                    foreach (var pair in (JsonArray)inner["attributes"])
                    {
                        byAttribute.AddAttributeValue((string)pair[0], ToValue(pair[1]));
                    }
                    return byAttribute;
                default: throw new ArgumentException("Unknown value kind: " + kind);
            }
        }

        static JsonObject FromParameters(ParameterCollection parameters)
        {
            var json = new JsonObject();
            foreach (var parameter in parameters)
            {
                json[parameter.Key] = FromValue(parameter.Value);
            }
            return json;
        }

        public static JsonNode FromEntity(Entity entity)
        {
            // The id is always written, with Guid.Empty as all zeros, and related is written only
            // when there is any.
            var attributes = new JsonObject();
            foreach (var attribute in entity.Attributes)
            {
                attributes[attribute.Key] = FromValue(attribute.Value);
            }
            var json = new JsonObject { ["logicalName"] = entity.LogicalName, ["id"] = entity.Id.ToString(), ["attributes"] = attributes };
            if (entity.RelatedEntities.Count > 0)
            {
                var related = new JsonObject();
                foreach (var relationship in entity.RelatedEntities)
                {
                    related[relationship.Key.SchemaName] = new JsonArray(relationship.Value.Entities.Select(FromEntity).ToArray());
                }
                json["related"] = related;
            }
            return json;
        }

        public static JsonNode FromValue(object value)
        {
            // The inverse of ToValue for the types it lists, so {"option": 3} round-trips to
            // OptionSetValue(3). Doubles are wrapped in a double object. Any other type, such as
            // long or QueryByAttribute, becomes its ToString text, which ToValue reads back only
            // as a string.
            switch (value)
            {
                case null: return null;
                case string text: return text;
                case int number: return number;
                case bool flag: return flag;
                case OptionSetValue option: return new JsonObject { ["option"] = option.Value };
                case Money money: return new JsonObject { ["money"] = money.Value };
                case decimal number: return new JsonObject { ["decimal"] = number.ToString(CultureInfo.InvariantCulture) };
                case double number: return new JsonObject { ["double"] = number };
                // Dates are written in UTC to the second, dropping fractions; ToUniversalTime
                // treats a DateTime of unspecified kind as local.
                case DateTime date: return new JsonObject { ["date"] = date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) };
                case Guid id: return new JsonObject { ["guid"] = id.ToString() };
                case EntityReference reference:
                    var json = new JsonObject { ["entity"] = reference.LogicalName, ["id"] = reference.Id.ToString() };
                    if (reference.Name != null)
                    {
                        json["name"] = reference.Name;
                    }
                    return new JsonObject { ["ref"] = json };
                case Entity entity: return new JsonObject { ["entity"] = FromEntity(entity) };
                case EntityCollection collection: return new JsonObject { ["entities"] = new JsonArray(collection.Entities.Select(FromEntity).ToArray()) };
                case FetchExpression fetch: return new JsonObject { ["fetch"] = fetch.Query };
                case QueryExpression query:
                    // Only the top-level conditions of Criteria are written; nested filters and
                    // link-entities are left out.
                    var conditions = query.Criteria.Conditions.Select(condition => (JsonNode)new JsonArray(new[] { condition.AttributeName, condition.Operator.ToString() }.Select(text => (JsonNode)text).Concat(condition.Values.Select(FromValue)).ToArray()));
                    return new JsonObject { ["query"] = new JsonObject { ["entity"] = query.EntityName, ["columns"] = new JsonArray(query.ColumnSet.Columns.Select(column => (JsonNode)column).ToArray()), ["conditions"] = new JsonArray(conditions.ToArray()) } };
                default: return value.ToString();
            }
        }
    }
}
