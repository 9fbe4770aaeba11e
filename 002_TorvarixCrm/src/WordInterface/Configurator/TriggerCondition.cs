/*
 * Describes when a plugin step should act and tests an execution context against that description.
 * CheckTrigger returns true only when every criterion that is set matches. Message and Stage are
 * always compared. Entity name, pre- and post-image names, mode and isolation mode take part only
 * when set.
 */
namespace Torvarix.Crm.WordInterface.Configurator
{
    using Microsoft.Xrm.Sdk;
    using System;

    class TriggerCondition
    {
        public string EntityName { get; set; }

        public PluginStage Stage { get; set; }

        public string PreImageName { get; set; }

        public string PostImageName { get; set; }

        public PluginMode? Mode { get; set; }

        public string Message { get; set; }

        public PluginIsolationMode? IsolationMode { get; set; }

        /// <summary>
        /// Initialisiert eine neue Instanz der TriggerCondition-Klasse
        /// </summary>
        public TriggerCondition(string entityName, string message, PluginStage stage) : this(message, stage)
        {
            this.EntityName = entityName;
        }

        /// <summary>
        /// Leaves EntityName null, so the condition matches any primary entity.
        /// </summary>
        public TriggerCondition(string message, PluginStage stage)
        {
            this.Stage = stage;
            this.Message = message;
        }

        /// <summary>
        /// Checks run in order and the first mismatch returns false. Names compare
        /// case-insensitively, and enums compare as integers, e.g. the Stage cast to int must equal
        /// context.Stage. Images are matched only by key presence, not content.
        /// </summary>
        public bool CheckTrigger(IPluginExecutionContext context)
        {
            if (!string.IsNullOrWhiteSpace(this.EntityName) && String.Compare(this.EntityName, context.PrimaryEntityName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if ((int)this.Stage != context.Stage)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this.PreImageName) && !context.PreEntityImages.ContainsKey(this.PreImageName))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this.PostImageName) && !context.PostEntityImages.ContainsKey(this.PostImageName))
            {
                return false;
            }

            if (this.Mode.HasValue && (int)this.Mode.Value != context.Mode)
            {
                return false;
            }

            // Message has no emptiness guard: a null Message matches only a null MessageName.
            if (String.Compare(this.Message, context.MessageName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (this.IsolationMode.HasValue && (int)this.IsolationMode != context.IsolationMode)
            {
                return false;
            }

            return true;
        }
    }
}
