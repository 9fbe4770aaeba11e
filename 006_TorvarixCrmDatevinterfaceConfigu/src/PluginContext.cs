/*
 * Collects a Dynamics plugin's services, reads logging settings from the configuration store, and
 * keeps an in-memory tab-separated trace of the plugin run. The constructor must run first: it
 * resolves the execution context, the tracing service and two organization services, loads the
 * Configuration, and writes the header row and two opening trace rows. Trace calls add filtered
 * rows to the shared buffer and copy them to the platform tracing service. When LogLevel allows
 * the entry type, Log calls pass the whole buffer to WriteLog, which stores it as a donau_eventlog
 * record plus an attached note holding the trace file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

// ReSharper disable once CheckNamespace
namespace Torvarix.Crm.Datevinterface.Configuration
{
    public class PluginContext
    {
        /// <summary>
        /// Written into donau_source_opt of each event log record and passed to Configuration when
        /// it is created.
        /// </summary>
        private readonly int _applicationCode;
        /// <summary>
        /// Largest trace, in characters, that is stored in the event log's own text field; a longer
        /// trace only reaches the attached note.
        /// </summary>
        private const int TraceTextFieldLength = 50000;
        /// <summary>
        /// Largest length of the event log name, counting the "..." added when it is cut.
        /// </summary>
        private const int EventLogNameLength = 200;
        public int TraceLevel { get; }
        public TracingCategories TracingCategories { get; }
        public int LogLevel { get; }
        public IOrganizationService OrganizationServiceUser { get; }
        public IOrganizationService OrganizationServiceSystem { get; }
        public ITracingService TracingService { get; }
        public IPluginExecutionContext PluginExecutionContext { get; }
        public IServiceProvider ServiceProvider { get; }
        public Configuration Configuration { get; }

        /// <summary>
        /// One CSV row per accepted trace call since construction. Each Log call writes the full
        /// buffer, so every log entry carries everything traced so far.
        /// </summary>
        private readonly StringBuilder _traceLog;

        public PluginContext(IServiceProvider serviceProvider, int applicationCode)
        {
            ServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _applicationCode = applicationCode;
            PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var organizationServiceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The user service runs as the plugin's calling user. The null user id gives the
            // system service, which loads configuration and writes every log record and note.
            OrganizationServiceUser = organizationServiceFactory.CreateOrganizationService(PluginExecutionContext.UserId);
            OrganizationServiceSystem = organizationServiceFactory.CreateOrganizationService(null);

            Configuration = new Configuration(applicationCode);
            Configuration.LoadConfiguration(OrganizationServiceSystem);
            // The default applies when no entry matches. Only the first entry with this name and
            // the Integer type is used; an entry with the right name but another type is ignored.
            LogLevel = 3;
            var configEntryLogLevels = Configuration.Entries.Where(item => item.Name == "LogLevel" && item.Type == ConfigurationValueType.Integer).ToList();
            if (configEntryLogLevels.Any())
            {
                LogLevel = (int)configEntryLogLevels.First().Value;
            }
            TraceLevel = 3;
            var configEntryTraceLevels = Configuration.Entries.Where(item => item.Name == "TraceLevel" && item.Type == ConfigurationValueType.Integer).ToList();
            if (configEntryTraceLevels.Any())
            {
                TraceLevel = (int)configEntryTraceLevels.First().Value;
            }
            TracingCategories = TracingCategories.All;
            var configEntryTracingCategoriess = Configuration.Entries.Where(item => item.Name == "TracingCategories" && item.Type == ConfigurationValueType.Integer).ToList();
            if (configEntryTracingCategoriess.Any())
            {
                // The stored integer is cast straight to the flags enum, so a value that combines
                // several bits turns on each of those categories.
                TracingCategories = (TracingCategories)(int)configEntryTracingCategoriess.First().Value;
            }

            _traceLog = new StringBuilder();
            // The columns match the fields that the private Trace writes. Each data item becomes
            // an extra column after Depth.
            _traceLog.AppendLine(CsvFormat('\t', '\"', "Timestamp", "MemberName", "Message", "TraceLevel", "Categories", "Categorie Names", "Depth", "Data"));
            // These rows run after the levels are loaded, so the configured TraceLevel and
            // TracingCategories already filter them.
            Trace("Config", 1, TracingCategories.Parameters, LogLevel, TraceLevel, TracingCategories);
            Trace("PluginExecutionContext", 1, TracingCategories.Parameters, PluginExecutionContext);
        }

        private void Trace(string message, int traceLevel, TracingCategories tracingCategories, string memberName, int depth, params object[] data)
        {
            // Lower numbers mean more important messages. A level 1 message passes any TraceLevel
            // of 1 or more; with the default of 3, level 4 messages are dropped.
            if (traceLevel > TraceLevel) return;
            // HasFlag needs every bit of the message's categories to be switched on, so a message
            // tagged with two categories is kept only when both are configured.
            if (!TracingCategories.HasFlag(tracingCategories)) return;
            _traceLog.AppendLine(CsvFormat('\t', '\"', new[]
            {
                DateTime.Now.ToString("o"),
                memberName,
                message,
                traceLevel.ToString(),
                ((int)tracingCategories).ToString(),
                tracingCategories.ToString(),
                depth.ToString()
            }.Concat(data.Select(item => CrmSerializer(item))).ToArray()));
            // The platform trace gets the whole data array serialized as one value, for example
            // "Object[]: x; y; ", instead of one column per item.
            TracingService.Trace(string.Format("{0:o} == {1} - {2}", DateTime.Now, message, CrmSerializer(data)));
        }

        public void Trace(string message, int traceLevel, TracingCategories tracingCategories, params object[] data)
        {
            var memberName = string.Empty;
            // Frame 1 is the method that called this overload, so memberName names the caller.
            // FrameCount is stored as the Depth column.
            var stackTrace = new StackTrace();
            if (stackTrace.FrameCount > 1)
            {
                var methodBase = stackTrace.GetFrame(1).GetMethod();
                memberName = methodBase.Name;
                if (methodBase.DeclaringType != null) memberName = methodBase.DeclaringType.FullName + "." + methodBase.Name;
            }
            Trace(message, traceLevel, tracingCategories, memberName, stackTrace.FrameCount, data);
        }

        public void Log(int errorCode, string message, string stackTrace, EventLogEntryType eventLogEntryType)
        {
            // EventLogEntryType values are powers of two (Error 1, Warning 2, Information 4,
            // SuccessAudit 8), so log2 + 1 gives 1, 2, 3 and 4. With the default LogLevel of 3,
            // Error, Warning and Information entries are written and SuccessAudit entries are not.
            if (LogLevel < Math.Log((int)eventLogEntryType, 2) + 1) return;
            WriteLog(errorCode, message, stackTrace, _traceLog.ToString(), eventLogEntryType);
        }
        public void Log(int errorCode, string message, EventLogEntryType eventLogEntryType)
        {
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
            var stackTrace = new StackTrace();
            if (stackTrace.FrameCount > 1)
            {
                var methodBase = stackTrace.GetFrame(1).GetMethod();
                memberName = methodBase.Name;
                if (methodBase.DeclaringType != null) memberName = methodBase.DeclaringType.FullName + "." + methodBase.Name;
            }
            // The exception is traced before logging so that it is part of the buffer the Log call
            // below writes out.
            Trace(exception.Message, 1, TracingCategories.Error, memberName, stackTrace.FrameCount, exception);
            // Only an int stored under Data["ErrorCode"] becomes the error code; a missing key or
            // any other type gives 0.
            var errorCode = exception.Data.Contains("ErrorCode") && exception.Data["ErrorCode"] is int code ? code : 0;
            Log(errorCode, BuildExceptionMessage(exception), exception.StackTrace, EventLogEntryType.Error);
        }
        /// <summary>
        /// Builds the text in this order: the message, a "Data:" block with one "key: value" line
        /// per entry, then "InnerException:" followed by the same text built recursively for the
        /// inner exception, down the whole chain.
        /// </summary>
        private static string BuildExceptionMessage(Exception exception)
        {
            var result = exception.Message;
            if (exception.Data.Count > 0)
            {
                result += "\n\nData:\n";
                result = exception.Data.Cast<DictionaryEntry>().Aggregate(result,
                    (current, dictionaryEntry) => current + $"{dictionaryEntry.Key}: {dictionaryEntry.Value}\n");
            }
            if (exception.InnerException == null) return result;
            result += "\n\nInnerException:\n";
            result += BuildExceptionMessage(exception.InnerException);
            return result;
        }

        /// <summary>
        /// Writes the buffer as an Information entry, so nothing is written when LogLevel is below
        /// 3.
        /// </summary>
        public void WriteTraceLog()
        {
            Log("TraceLog - " + Assembly.GetExecutingAssembly().FullName);
        }

        private void WriteLog(int errorCode, string message, string stackTrace, string traceLog, EventLogEntryType eventLogEntryType)
        {
            // Only non-Information entries get the error code prefix. For example, Warning with
            // code 42 and message "Timeout" gives "42 - Timeout".
            var logName = (eventLogEntryType == EventLogEntryType.Information ? string.Empty : errorCode + " - ") + message;
            // A 250-character name is stored as its first 197 characters plus "...", which is 200.
            // donau_entrytype maps Error to 946410000, Warning to 946410001 and Information to
            // 946410002.
            var eventLogEntity = new Entity("donau_eventlog")
            {
                ["donau_source_opt"] = new OptionSetValue(_applicationCode),
                ["donau_errorcode_int"] = errorCode,
                ["donau_message_str"] = message,
                ["donau_stacktrace_str"] = stackTrace,
                ["donau_trace_str"] = traceLog.Length <= TraceTextFieldLength ? traceLog : "siehe Notizen",
                ["donau_name"] = logName.Length > EventLogNameLength ? logName.Substring(0, EventLogNameLength - 3) + "..." : logName,
                ["donau_entrytype"] = new OptionSetValue(946410000 + (int)Math.Log((int)eventLogEntryType, 2))
            };
            // With ContinueOnError, a failed create comes back as a Fault in the response instead
            // of being thrown. ReturnResponses makes that response readable below.
            var logRequest = new ExecuteMultipleRequest()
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
                        Target = eventLogEntity
                    }
                }
            };
            var logResponse = (ExecuteMultipleResponse)OrganizationServiceSystem.Execute(logRequest);

            // Only one request is sent, so the first response belongs to the event log create. If
            // that create failed, Response is null and the Fault tells why: the note then stands
            // alone and carries the fault's message.
            var logItem = logResponse.Responses.First();
            var eventLogId = logItem.Response != null ? ((CreateResponse)logItem.Response).id : Guid.Empty;

            using (var stream = new MemoryStream())
            {
                string extension;
                // The length counts characters, not bytes. Above 2,500,000 characters the trace is
                // zipped as TraceFile.txt inside TraceFile.zip.
                if (traceLog.Length > 2500000) // maximale Größe in Notiz: 2.5MB
                {
                    extension = ".zip";
                    // leaveOpen keeps the MemoryStream usable after the archive is disposed.
                    // Disposing the archive finishes the zip data, so ToArray has to come after
                    // this block.
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding.UTF8))
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry("TraceFile.txt", CompressionLevel.Optimal).Open()))
                        {
                            writer.Write(traceLog);
                        }
                    }
                }
                else
                {
                    extension = ".txt";
                    // Disposing the writer flushes it and closes the stream; MemoryStream.ToArray
                    // still works on a closed stream.
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(traceLog);
                    }
                }
                // A note is created for every written entry, whatever the trace size. It is linked
                // to the event log only when that create returned an id.
                CreateFileAttachment(stream.ToArray(), "TraceFile" + extension, DateTime.Now + " - TraceFile", logItem.Fault?.Message ?? string.Empty, eventLogId != Guid.Empty ? new EntityReference("donau_eventlog", eventLogId) : null);
            }
        }

        private void CreateFileAttachment(byte[] file, string fileName, string subject, string body, EntityReference regarding)
        {
            var entity = new Entity("annotation")
            {
                ["documentbody"] = Convert.ToBase64String(file),
                ["filename"] = fileName,
                ["isdocument"] = true,
                ["subject"] = subject,
                ["notetext"] = body
            };
            // Without a regarding record, the note gets no objectid or objecttypecode and is not
            // linked to any record.
            if (regarding != null)
            {
                entity["objectid"] = regarding;
                entity["objecttypecode"] =  regarding.LogicalName;
            }
            // ContinueOnError is set and no responses are requested, and the result of this call
            // is not read.
            var request = new ExecuteMultipleRequest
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
                        Target = entity
                    }
                }
            };
            OrganizationServiceSystem.Execute(request);
        }

        /// <summary>
        /// Non-null values are quoted, with inner quotes doubled; a null leaves an empty field. For
        /// example, a"b, null and c give "a""b", an empty field and "c", joined by tabs.
        /// </summary>
        private static string CsvFormat(char separator, char delimiter, params string[] values)
        {
            var result = new StringBuilder();
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                if (value != null)
                {
                    result.Append($"{delimiter}{value.Replace(delimiter.ToString(), $"{delimiter}{delimiter}")}{delimiter}");
                }
                if (i < values.Length - 1)
                {
                    result.Append(separator);
                }
            }
            return result.ToString();
        }

        private static string CrmSerializer(object obj, int traceLevel)
        {
            switch (obj)
            {
                case null: return "[null]";
                // Strings are handled before the type switch because a string is also IEnumerable
                // and would otherwise be listed one character at a time.
                case string objStr: return objStr;
            }
            var result = new StringBuilder();
            var type = obj.GetType().Name;
            result.Append(type + ": ");
            switch (obj)
            {
                case IPluginExecutionContext context:
                    result.AppendLine("MessageName: " + context.MessageName);
                    result.AppendLine("PrimaryEntityName: " + context.PrimaryEntityName);
                    result.AppendLine($"{"PrimaryEntityId"}: {context.PrimaryEntityId}");
                    result.AppendLine($"{"Stage"}: {context.Stage}");
                    result.AppendLine($"{"Mode"}: {context.Mode}");
                    result.AppendLine($"{"IsolationMode"}: {context.IsolationMode}");
                    result.AppendLine($"{"Depth"}: {context.Depth}");
                    result.AppendLine($"{"InitiatingUserId"}: {context.InitiatingUserId}");
                    result.AppendLine($"{"UserId"}: {context.UserId}");
                    break;
                // Collections, including a params data array, list each item recursively, each
                // followed by "; ".
                case IEnumerable enumerable:
                    foreach (var item in enumerable)
                    {
                        result.Append(CrmSerializer(item, traceLevel) + "; ");
                    }
                    break;
                case OptionSetValue optionSetValue:
                {
                    result.Append(optionSetValue.Value.ToString());
                    break;
                }
                case Money money:
                {
                    result.Append(money.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                }
                case EntityReference entityReference:
                {
                    result.Append($"LogicalName: {entityReference.LogicalName} | Id: {entityReference.Id} | Name: {entityReference.Name}");
                    break;
                }
                case Entity entity:
                {
                    result.Append($"LogicalName: {entity.LogicalName} | Id: {entity.Id}");
                    // Attributes are listed only when traceLevel is above 3, one tab-indented line
                    // each. At the default level of 3, only the name and id are written.
                    if (traceLevel > 3)
                    {
                        result.AppendLine();
                        foreach (var attribute in entity.Attributes)
                        {
                            result.AppendLine("\t" + attribute.Key + ": " + CrmSerializer(attribute.Value, traceLevel));
                        }
                    }
                    break;
                }
                default:
                    result.Append(obj);
                    break;
            }
            return result.ToString();
        }

        /// <summary>
        /// Serializes with the configured TraceLevel, so how much detail an entity shows follows
        /// the configuration.
        /// </summary>
        public string CrmSerializer(object obj)
        {
            return CrmSerializer(obj, TraceLevel);
        }
    }
}
