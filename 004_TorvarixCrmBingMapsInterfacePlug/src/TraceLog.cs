using System;
using System.Globalization;
using System.Text;

using Torvarix.Crm.BingMapsInterface.PlugIn.Types;



namespace Torvarix.Crm.BingMapsInterface.PlugIn
{
    /// <summary>
    /// class for all void functions for tracing
    /// </summary>
    internal class TraceLog
    {
        /// <summary>
        /// Entries at or below this level are kept; 0 after static construction, so level-0 entries
        /// pass the level check. Like the category set and the buffer, it is kept per thread, so
        /// executions running at the same time do not share one log.
        /// </summary>
        [field: ThreadStatic]
        public static Int32 TracingLevel { get; private set; }
        /// <summary>
        /// Bit flags; an entry is kept only if its category shares at least one bit with this set,
        /// so None drops everything.
        /// </summary>
        [field: ThreadStatic]
        public static TracingCategories TracingCategories { get; private set; }
        [ThreadStatic]
        private static StringBuilder _traceLog;



        /// <summary>
        /// Until Init runs, nothing is logged because the category set is None.
        /// </summary>
        static TraceLog()
        {
            TracingLevel = 0;
            TracingCategories = TracingCategories.None;
            _traceLog = new StringBuilder();
        }



        /// <summary>
        /// Initiator for TraceLog
        /// </summary>
        /// <param name="tracingLevel">desired loglevel</param>
        /// <param name="tracingCategories">categories to be log</param>
        public static void Init(Int32 tracingLevel, TracingCategories tracingCategories)
        {
            TracingLevel = tracingLevel;
            TracingCategories = tracingCategories;
            // Init starts a fresh buffer, so any entries collected before it are discarded.
            _traceLog = new StringBuilder();
        }



        /// <summary>
        /// simple string based tracing
        /// </summary>
        /// <param name="msg">string to log</param>
        /// <param name="tracingLevel">log-level for the current log entry</param>
        /// <param name="category">tracingcategory for the current log entry</param>
        public static void Trace(string msg, Int32 tracingLevel, TracingCategories category)
        {
            // Both the level and the category filter must pass; the message is prefixed with an
            // ISO 8601 round-trip timestamp.
            if (tracingLevel <= TracingLevel && (TracingCategories & category) != 0)
                _traceLog.AppendLine(DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + " == " + msg);
        }



        /// <summary>
        /// object based tracing with stringify by ToString
        /// </summary>
        /// <param name="label">label in front of the traced info</param>
        /// <param name="data">data to trace in can be null</param>
        /// <param name="tracingLevel">log-level for the current log entry</param>
        /// <param name="category">tracingcategory for the current log entry</param>
        public static void Trace(string label, object data, Int32 tracingLevel, TracingCategories category)
        {
            Trace(label, data, obj => obj != null ? obj.ToString() : "n/a", tracingLevel, category);
        }



        /// <summary>
        /// object based tracing with stringify by a given action
        /// </summary>
        /// <param name="label">label in front of the traced info</param>
        /// <param name="data">data to trace in can be null</param>
        /// <param name="dataSerializer">action, who generates the trace-log-string out of the object</param>
        /// <param name="tracingLevel">log-level for the current log entry</param>
        /// <param name="category">tracingcategory for the current log entry</param>
        public static void Trace(string label, object data, Func<object, string> dataSerializer, Int32 tracingLevel, TracingCategories category)
        {
            // Filtering happens before the serializer runs, so costly serialization is skipped for
            // dropped entries.
            if (tracingLevel > TracingLevel || (TracingCategories & category) == 0)
                return;

            var tracedData = dataSerializer(data);
            // Multi-line data starts on its own line so it does not run on after the label.
            if (tracedData.Contains("\n"))
                tracedData = Environment.NewLine + tracedData;

            _traceLog.AppendLine(DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + " == " + label + ": " + tracedData);
        }



        /// <summary>
        /// read access to the tracelog
        /// </summary>
        /// <returns>the tracelog</returns>
        public static string GetTraceLog()
        {
            // Everything this thread traced since its last Init; a thread without Init has none.
            return _traceLog != null ? _traceLog.ToString() : String.Empty;
        }
    }
}
