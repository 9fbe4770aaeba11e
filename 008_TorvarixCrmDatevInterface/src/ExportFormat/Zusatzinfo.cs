/*
 * Holds one additional-information entry of a booking, a type text and a content text, and checks
 * their lengths and characters. Buchungssatz.Validate folds these results into its own, and
 * Datendatei writes each entry after the booking record.
 */
using System;
using System.Text;

namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    public class Zusatzinfo
    {
        public string Art { get; set; }

        public string Inhalt { get; set; }

        // Constructor

        public Zusatzinfo()
        {
            Art = String.Empty;
            Inhalt = String.Empty;
        }

        // Methods

        public ValidationResult Validate(bool truncate)
        {
            var result = new ValidationResult();

            if (this.Art.Length > 20)
            {
                if (truncate == true)
                {
                    // With truncate, Art is cut to 20 characters and trailing spaces are trimmed,
                    // changing this object in place; the shortened value is then checked for
                    // characters.
                    this.Art = this.Art.Substring(0, 20).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Zusatzinfoart zu lang.");
                }
            }
            if (Utility.CheckString(this.Art) == false)
            {
                result.Warnings.Add("Zusatzinfoart enthält unzulässige Zeichen.");
            }

            if (this.Inhalt.Length > 210)
            {
                if (truncate == true)
                {
                    // Inhalt allows up to 210 characters and is handled the same way as Art.
                    this.Inhalt = this.Inhalt.Substring(0, 210).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Zusatzinfoinhalt zu lang.");
                }
            }
            if (Utility.CheckString(this.Inhalt) == false)
            {
                result.Warnings.Add("Zusatzinfoinhalt enthält unzulässige Zeichen.");
            }

            return result;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("Art: " + this.Art);
            builder.AppendLine("Inhalt: " + this.Inhalt);

            return builder.ToString();
        }
    }
}
