/*
 * Collects the error and warning messages of one validation. Errors make the result invalid, while
 * warnings leave it valid. Buchungssatz.Validate merges nested results by appending their lists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    public class ValidationResult
    {
        /// <summary>
        /// Only errors count here; a result with warnings alone is still valid.
        /// </summary>
        public bool IsValid { get { return this.Errors.Count == 0; } }

        public bool HasWarnings { get { return this.Warnings.Count > 0; } }

        public List<String> Errors { get; set; }

        public List<String> Warnings { get; set; }

        // Constructors

        public ValidationResult()
        {
            this.Errors = new List<string>();
            this.Warnings = new List<string>();
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("IsValid: " + this.IsValid.ToString());
            builder.AppendLine("HasWarnings: " + this.HasWarnings.ToString());
            // Each section is printed only when it has entries.
            if (!this.IsValid)
            {
                builder.AppendLine("Errors:");
                foreach (var error in this.Errors)
                {
                    builder.AppendLine(error);
                }
            }
            if (this.HasWarnings)
            {
                builder.AppendLine("Warnings:");
                foreach (var warning in this.Warnings)
                {
                    builder.AppendLine(warning);
                }
            }

            return builder.ToString();
        }
    }
}
