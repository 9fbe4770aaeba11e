/*
 * Collects plugin services from the Dataverse service provider, keeps a tab-separated trace in
 * memory, and writes log records plus the trace as a file note through the system-context
 * organization service. The constructor resolves the services, and Init loads configuration to set
 * LogLevel, TraceLevel and TracingCategories and writes the trace header. Call Init before
 * anything else: until then the levels and categories are zero, so Trace records nothing and Log
 * writes nothing. Trace appends rows to the shared buffer. Log filters by entry type, then
 * WriteLog creates an event-log record and attaches the whole buffer to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.WordInterface.Configurator
{
    internal class PluginContext
    {
        #region Private Fields

        /// <summary>
        /// Written as the option value of the event record's source field, so log rows show which
        /// application produced them.
        /// </summary>
        private readonly int _applicationCode;
        /// <summary>
        /// Accumulates the header and one tab-separated row per accepted Trace call for the life of
        /// this instance; Init clears it, and every written log attaches its full content.
        /// </summary>
        private readonly StringBuilder _traceLog = new StringBuilder();

        #endregion Private Fields

        #region Constants

        /// <summary>
        /// Trace text longer than this is not stored in the record field; the note attachment then
        /// carries it.
        /// </summary>
        private const int TraceTextFieldLength = 50000;
        /// <summary>
        /// Cap on the record name; WriteLog keeps 197 characters plus "..." so the result is
        /// exactly this long.
        /// </summary>
        private const int EventLogNameLength = 200;

        #endregion Constants

        #region Constructors

        public PluginContext(IServiceProvider serviceProvider, int applicationCode)
        {
            ServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _applicationCode = applicationCode;

            // The execution context is read before the factory is used because its UserId selects
            // the identity of the user-context service.
            PluginExecutionContext = (IPluginExecutionContext) serviceProvider.GetService(typeof(IPluginExecutionContext));
            TracingService = (ITracingService) serviceProvider.GetService(typeof(ITracingService));
            var organizationServiceFactory = (IOrganizationServiceFactory) serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            OrganizationServiceUser = organizationServiceFactory.CreateOrganizationService(PluginExecutionContext.UserId);
            // Passing null yields a service that runs as the system user; all log and note writes
            // go through this one.
            OrganizationServiceSystem = organizationServiceFactory.CreateOrganizationService(null);

            Configuration = new Configuration(applicationCode);
        }

        #endregion Constructors

        #region Properties

        public int TraceLevel { get; private set; }

        public TracingCategories TracingCategories { get; private set; }

        public int LogLevel { get; private set; }

        public IOrganizationService OrganizationServiceUser { get; }

        public IOrganizationService OrganizationServiceSystem { get; }

        public ITracingService TracingService { get; }

        public IPluginExecutionContext PluginExecutionContext { get; }

        public IServiceProvider ServiceProvider { get; }

        public Configuration Configuration { get; }

        #endregion Properties

        #region Initialisierung

        public void Init()
        {
            // Configuration must be loaded first because the three lookups below read its Entries.
            Configuration.LoadConfiguration(OrganizationServiceSystem);

            LogLevel = 3;
            // Defaults apply when no entry matches; only an entry with this exact name and Integer
            // type counts, and the first match wins. For example, a TraceLevel entry of 4 also
            // makes CrmSerializer expand entity attributes.
            var logLevelConfig = Configuration.Entries.Where(item => item.Name == "LogLevel" && item.Type == ConfigurationValueType.Integer).ToList();
            if (logLevelConfig.Any())
                LogLevel = (int) logLevelConfig.First().Value;

            TraceLevel = 3;
            var traceLevelConfig = Configuration.Entries.Where(item => item.Name == "TraceLevel" && item.Type == ConfigurationValueType.Integer).ToList();
            if (traceLevelConfig.Any())
                TraceLevel = (int) traceLevelConfig.First().Value;

            TracingCategories = TracingCategories.All;
            var tracingCategoriesConfig = Configuration.Entries.Where(item => item.Name == "TracingCategories" && item.Type == ConfigurationValueType.Integer)
                .ToList();
            if (tracingCategoriesConfig.Any())
                TracingCategories = (TracingCategories) (int) tracingCategoriesConfig.First().Value;

            // Clearing first means calling Init twice leaves one header rather than two.
            _traceLog.Clear();
            _traceLog.AppendLine(CsvFormat('\t', '"',
                "Timestamp",
                "MemberName",
                "Message",
                "TraceLevel",
                "Categories",
                "Categorie Names",
                "Depth",
                "Data"));
            // Level 1 and the Parameters category, so this row appears unless the loaded
            // categories exclude Parameters.
            Trace("Config", 1, TracingCategories.Parameters, LogLevel, TraceLevel, TracingCategories);
            Trace("PluginExecutionContext", 1, TracingCategories.Parameters, PluginExecutionContext);
        }

        #endregion Initialisierung

        #region TracingService

        public void Trace(string message, int traceLevel, TracingCategories tracingCategories, params object[] data)
        {
            var memberName = string.Empty;
            var stackTrace = new StackTrace();
            // Frame 1 is the method that called Trace; its full type name and method name become
            // the MemberName column, and the frame count goes into the Depth column.
            if (stackTrace.FrameCount > 1)
            {
                var methodBase = stackTrace.GetFrame(1).GetMethod();
                memberName = methodBase.Name;
                if (methodBase.DeclaringType != null)
                {
                    memberName = methodBase.DeclaringType.FullName + "." + methodBase.Name;
                }
            }

            Trace(message, traceLevel, tracingCategories, memberName, stackTrace.FrameCount, data);
        }

        private void Trace(string message, int traceLevel, TracingCategories tracingCategories, string memberName, int depth, params object[] data)
        {
            // A message passes only if its level is at most the configured TraceLevel and the
            // configured categories contain every flag it carries; a message tagged with two
            // categories is dropped when either is switched off.
            if (traceLevel > TraceLevel) return;
            if (!TracingCategories.HasFlag(tracingCategories)) return;

            // The fixed columns match the header written by Init, and each data item adds one more
            // column in the serialized form.
            _traceLog.AppendLine(CsvFormat('\t', '"',
                new[]
                {
                    DateTime.Now.ToString("o"), memberName, message, traceLevel.ToString(), ((int) tracingCategories).ToString(), tracingCategories.ToString(), depth.ToString()
                }
                .Concat(data.Select(item => CrmSerializer(item)))
                .ToArray()));

            // Passing the whole array goes through the IEnumerable branch, so two items a and b
            // appear as "Object[]: a; b; ".
            TracingService.Trace($"{DateTime.Now:o} == {message} - {CrmSerializer(data)}");
        }

        #endregion TracingService

        #region Log

        public void Log(int errorCode, string message, string stackTrace, EventLogEntryType eventLogEntryType)
        {
            // Error (1), Warning (2) and Information (4) need LogLevel of at least 1, 2 and 3
            // respectively, because the threshold is log2 of the value plus one; the default 3
            // therefore writes all three, while 1 writes errors only.
            if (LogLevel < Math.Log((int) eventLogEntryType, 2) + 1) return;

            WriteLog(errorCode, message, stackTrace, _traceLog.ToString(), eventLogEntryType);
        }

        public void Log(int errorCode, string message, EventLogEntryType eventLogEntryType)
        {
            // The shorter overloads fill in error code 0 and an empty stack trace; only
            // Log(Exception) supplies a real one.
            Log(errorCode, message, string.Empty, eventLogEntryType);
        }

        public void Log(string message, EventLogEntryType eventLogEntryType)
        {
            Log(0, message, string.Empty, eventLogEntryType);
        }

        public void Log(string message)
        {
            Log(0, message, string.Empty, EventLogEntryType.Information);
        }

        public void Log(Exception exception)
        {
            var memberName = string.Empty;
            // Same caller lookup as the public Trace, so the row names the method that called Log
            // rather than this one.
            var stackTrace = new StackTrace();
            if (stackTrace.FrameCount > 1)
            {
                var methodBase = stackTrace.GetFrame(1).GetMethod();
                memberName = methodBase.Name;
                if (methodBase.DeclaringType != null)
                {
                    memberName = methodBase.DeclaringType.FullName + "." + methodBase.Name;
                }
            }

            // The exception is traced before the record is written, so its row is already inside
            // the trace attached to that record.
            Trace(exception.Message, 1, TracingCategories.Error, memberName, stackTrace.FrameCount, exception);

            var errorCode = 0;
            if (exception.Data.Contains("ErrorCode"))
            {
                // Only a boxed int under this key is used; any other value leaves the code at 0.
                if (exception.Data["ErrorCode"] is int errorCodeValue)
                    errorCode = errorCodeValue;
            }

            Log(errorCode, BuildExceptionMessage(exception), exception.StackTrace, EventLogEntryType.Error);
        }

        /// <summary>
        /// Builds the message recursively: each level's message, then its Data pairs one per line,
        /// then the inner exception's text under its own heading, down the whole inner chain.
        /// </summary>
        private static string BuildExceptionMessage(Exception exception)
        {
            var message = exception.Message;
            if (exception.Data.Count > 0)
            {
                message += "\n\nData:\n";
                message = exception.Data.Cast<System.Collections.DictionaryEntry>()
                    .Aggregate(message, (current, dictionaryEntry) => current + $"{dictionaryEntry.Key}: {dictionaryEntry.Value}\n");
            }

            if (exception.InnerException == null) return message;

            message += "\n\nInnerException:\n";
            message += BuildExceptionMessage(exception.InnerException);
            return message;
        }

        #endregion Log

        #region TraceLog

        public string GetTraceLog()
        {
            return _traceLog.ToString();
        }

        /// <summary>
        /// Logged as Information, so it is written only when LogLevel is 3 or more; after Init the
        /// header alone makes the buffer non-empty.
        /// </summary>
        public void WriteTraceLog()
        {
            if (_traceLog.Length <= 0) return;
            Log("TraceLog - " + Assembly.GetExecutingAssembly().FullName);
        }

        #endregion TraceLog

        #region private Methods

        private void WriteLog(int errorCode, string message, string stackTrace, string traceLog, EventLogEntryType eventLogEntryType)
        {
            // Information entries use the bare message as title; others get the error code
            // prefixed, as in "42 - Timeout".
            var title = (eventLogEntryType != EventLogEntryType.Information ? errorCode.ToString() + " - " : string.Empty) + message;
            // The entry type option is offset from a fixed base by log2 of the entry type: Error
            // adds 0, Warning 1, Information 2.
            var donauEventlog = new Entity("donau_eventlog")
            {
                ["donau_source_opt"] = new OptionSetValue(_applicationCode),
                ["donau_errorcode_int"] = errorCode,
                ["donau_message_str"] = message,
                ["donau_stacktrace_str"] = stackTrace,
                ["donau_trace_str"] = traceLog.Length <= TraceTextFieldLength ? traceLog : "siehe Notizen",
                ["donau_name"] = title.Length > EventLogNameLength ? title.Substring(0, 197) + "..." : title,
                ["donau_entrytype"] = new OptionSetValue(946410000 + (int) Math.Log((int) eventLogEntryType, 2))
            };
            // The create is wrapped with ContinueOnError so a failed create comes back as a fault
            // instead of an exception, and the trace note is still written.
            var createMultipleRequest = new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection
                {
                    new CreateRequest
                    {
                        Target = donauEventlog
                    }
                }
            };
            var createResponses = (ExecuteMultipleResponse) OrganizationServiceSystem.Execute(createMultipleRequest);
            // ReturnResponses is true only so the new record's id can be read here for the note's
            // regarding link. With ContinueOnError a failed create has no Response but a Fault; the
            // note then stands alone and carries the fault's message.
            var createResponse = createResponses.Responses.First();
            var logId = createResponse.Response != null ? ((CreateResponse) createResponse.Response).id : Guid.Empty;

            // The trace is attached as a note on every log, whatever its length, even when the
            // record field above holds it too.
            using (var memoryStream = new MemoryStream())
            {
                string fileName;
                // Above 2,500,000 characters the trace is zipped into a single entry named
                // TraceFile.txt; the extension chosen here completes the note's file name.
                if (traceLog.Length > 2500000)
                {
                    fileName = ".zip";
                    // The leaveOpen argument keeps the memory stream usable after the archive is
                    // disposed; disposal writes the zip's closing directory, so ToArray must come
                    // after this block.
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true, Encoding.UTF8))
                    {
                        using (var streamWriter = new StreamWriter(archive.CreateEntry("TraceFile.txt", CompressionLevel.Optimal).Open()))
                        {
                            streamWriter.Write(traceLog);
                        }
                    }
                }
                else
                {
                    fileName = ".txt";
                    // Disposing the writer flushes the text and closes the stream;
                    // MemoryStream.ToArray still returns the bytes after closing.
                    using (var streamWriter = new StreamWriter(memoryStream))
                    {
                        streamWriter.Write(traceLog);
                    }
                }

                // The note body holds the create fault's message or is empty, and the regarding
                // link is omitted when no record id came back.
                CreateFileAttachment(memoryStream.ToArray(), "TraceFile" + fileName,
                    DateTime.Now + " - TraceFile", createResponse.Fault?.Message ?? string.Empty,
                    logId != Guid.Empty ? new EntityReference("donau_eventlog", logId) : null);
            }
        }

        /// <summary>
        /// Stores the bytes Base64-encoded as a document note, linked to the given record when
        /// regarding is not null.
        /// </summary>
        private void CreateFileAttachment(byte[] file, string fileName, string subject, string body, EntityReference regarding)
        {
            var attachment = new Entity("annotation")
            {
                ["documentbody"] = Convert.ToBase64String(file),
                ["filename"] = fileName,
                ["isdocument"] = true,
                ["subject"] = subject,
                ["notetext"] = body
            };
            // Both the record link and its type name are set from the same reference so they stay
            // consistent.
            if (regarding != null)
            {
                attachment["objectid"] = regarding;
                attachment["objecttypecode"] = regarding.LogicalName;
            }

            // Responses are not requested and faults are not inspected, so a failed note create
            // goes unreported here.
            var createMultipleRequest = new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = false
                },
                Requests = new OrganizationRequestCollection
                {
                    new CreateRequest
                    {
                        Target = attachment
                    }
                }
            };
            OrganizationServiceSystem.Execute(createMultipleRequest);
        }

        #endregion private Methods

        #region private Methods

        /// <summary>
        /// Quotes each non-null value and doubles inner delimiters, so a"b becomes "a""b"; a null
        /// value leaves an empty, unquoted field between separators.
        /// </summary>
        private static string CsvFormat(char separator, char delimiter, params string[] values)
        {
            var stringBuilder = new StringBuilder();
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                if (value != null)
                {
                    stringBuilder.Append($"{delimiter}{value.Replace(delimiter.ToString(), $"{delimiter}{delimiter}")}{delimiter}");
                }

                if (i < values.Length - 1)
                {
                    stringBuilder.Append(separator);
                }
            }

            return stringBuilder.ToString();
        }


        /// <summary>
        /// Turns a trace value into text. Null gives "[null]", strings pass through unchanged, and
        /// every other value is prefixed with its runtime type name.
        /// </summary>
        private static string CrmSerializer(object obj, int traceLevel)
        {
            switch (obj)
            {
                case null:
                    return "[null]";
                // Strings are handled before the IEnumerable case below, which would otherwise
                // list them character by character.
                case string str:
                    return str;
            }

            var builder = new StringBuilder();

            var typeName = obj.GetType().Name;
            builder.Append(typeName + ": ");
            switch (obj)
            {
                // The execution context case must precede the IEnumerable case so it prints the
                // selected properties one per line.
                case IPluginExecutionContext executionContext:
                    builder.AppendLine("MessageName: " + executionContext.MessageName);
                    builder.AppendLine("PrimaryEntityName: " + executionContext.PrimaryEntityName);
                    builder.AppendLine($"{nameof(executionContext.PrimaryEntityId)}: {executionContext.PrimaryEntityId}");
                    builder.AppendLine($"{nameof(executionContext.Stage)}: {executionContext.Stage}");
                    builder.AppendLine($"{nameof(executionContext.Mode)}: {executionContext.Mode}");
                    builder.AppendLine($"{nameof(executionContext.IsolationMode)}: {executionContext.IsolationMode}");
                    builder.AppendLine($"{nameof(executionContext.Depth)}: {executionContext.Depth}");
                    builder.AppendLine($"{nameof(executionContext.InitiatingUserId)}: {executionContext.InitiatingUserId}");
                    builder.AppendLine($"{nameof(executionContext.UserId)}: {executionContext.UserId}");
                    break;
                case System.Collections.IEnumerable enumerable:
                    foreach (var item in enumerable)
                    {
                        // Items are serialized recursively with the same level and each is
                        // followed by "; ".
                        builder.Append(CrmSerializer(item, traceLevel) + "; ");
                    }

                    break;
                case OptionSetValue optionSetValue:
                    builder.Append(optionSetValue.Value.ToString());
                    break;
                case Money money:
                    builder.Append(money.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case EntityReference entityReference:
                    builder.Append($"LogicalName: {entityReference.LogicalName} | Id: {entityReference.Id} | Name: {entityReference.Name}");
                    break;
                case Entity entity:
                    builder.Append($"LogicalName: {entity.LogicalName} | Id: {entity.Id}");
                    // Attributes are listed only above level 3, one tab-indented line each and
                    // serialized recursively; at 3 or below only the name and id appear.
                    if (traceLevel > 3)
                    {
                        builder.AppendLine();
                        foreach (var attribute in entity.Attributes)
                        {
                            builder.AppendLine("\t" + attribute.Key + ": " + CrmSerializer(attribute.Value, traceLevel));
                        }
                    }

                    break;

                default:
                    builder.Append(obj);
                    break;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Uses the TraceLevel in effect at call time, so entity detail depends on the
        /// configuration Init loaded.
        /// </summary>
        public string CrmSerializer(object obj)
        {
            return CrmSerializer(obj, TraceLevel);
        }

        #endregion private Methods
    }
}
