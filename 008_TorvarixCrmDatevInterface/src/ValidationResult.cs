/*
 * Collects error and warning messages from a validation run; validity and the warning flag are
 * derived from the list counts rather than stored.
 */
using System.Text;

namespace Torvarix.Crm.DatevInterface
{
    using System.Collections.Generic;

    public class ValidationResult
    {
        /// <summary>
        /// Valid means no errors; warnings alone do not affect it. The lists have public setters,
        /// so assigning null makes these properties throw.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return this.Errors.Count == 0;
            }
        }

        public bool HasWarnings
        {
            get
            {
                return this.Warnings.Count > 0;
            }
        }

        public List<string> Errors { get; set; }

        public List<string> Warnings { get; set; }

        public ValidationResult()
        {
            this.Errors = new List<string>();
            this.Warnings = new List<string>();
        }

        /// <summary>
        /// Produces a multi-line summary; the error and warning sections are added only when they
        /// have entries.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("IsValid: " + this.IsValid);
            builder.AppendLine("HasWarnings: " + this.HasWarnings);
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
