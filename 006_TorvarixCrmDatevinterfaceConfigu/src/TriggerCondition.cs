using System;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    /// <summary>
    /// Class for handling plugin triggers
    /// </summary>
    public class TriggerCondition
    {
        /// <summary>
        /// Only execute this plugin if the value of the PrimaryEntityName is the given value
        /// </summary>
        public string EntityName { get; set; }

        /// <summary>
        /// Only execute this plugin if the value of the Stage is the given value
        /// remark: possible values are 10, 20, 40
        /// </summary>
        public PluginStage Stage { get; set; }

        /// <summary>
        /// Only execute this plugin if the PreImages contain the given value
        /// </summary>
        public string PreImageName { get; set; }

        /// <summary>
        /// Only execute this plugin if the PostImages contain the given value
        /// </summary>
        public string PostImageName { get; set; }

        /// <summary>
        /// Only execute this plugin if the value of the Mode is the given value
        /// remark: possible values are 0 = Synchronous, 1 = Asynchronous
        /// </summary>
        public PluginMode? Mode { get; set; }

        /// <summary>
        /// Only execute this plugin if the value of the MessageName is the given value
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// If set only execute this plugin if the value of the IsolationMode is the given value
        /// remark: possible values are 1 = None, 2 = Sandbox
        /// </summary>
        public PluginIsolationMode? IsolationMode { get; set; }

        /// <summary>
        /// Creates a trigger condition for the given entity, message and stage
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="message"></param>
        /// <param name="stage"></param>
        public TriggerCondition(string entityName, string message, PluginStage stage) : this(message, stage)
        {
            // The chained constructor has already set message and stage.
            EntityName = entityName;
        }

        /// <summary>
        /// Creates a trigger condition for the given message and stage
        /// </summary>
        /// <param name="message"></param>
        /// <param name="stage"></param>
        public TriggerCondition(string message, PluginStage stage)
        {
            // Stage and message are always compared in CheckTrigger; the other criteria apply only
            // when set.
            Stage = stage;
            Message = message;
        }

        /// <summary>
        /// Checks if the PluginExecutionContext is configured and may be executed
        /// </summary>
        /// <returns>true if the pluginExecutionContext is configured to be executed otherwise false</returns>
        public bool CheckTrigger(IPluginExecutionContext context)
        {
            // EntityName
            if (!string.IsNullOrWhiteSpace(EntityName) &&
                string.Compare(EntityName, context.PrimaryEntityName, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            // Stage
            if ((int)Stage != context.Stage)
                return false;

            // PreImage
            if (!string.IsNullOrWhiteSpace(PreImageName) && !context.PreEntityImages.ContainsKey(PreImageName))
                return false;

            // PostImage
            if (!string.IsNullOrWhiteSpace(PostImageName) && !context.PostEntityImages.ContainsKey(PostImageName))
                return false;

            // Modus
            if (Mode != null && (int)Mode != context.Mode)
                return false;

            // Operation
            if (string.Compare(Message, context.MessageName, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            // Isolationsmodus
            if (IsolationMode != null && (int)IsolationMode != context.IsolationMode)
                return false;

            return true;
        }
    }
}
