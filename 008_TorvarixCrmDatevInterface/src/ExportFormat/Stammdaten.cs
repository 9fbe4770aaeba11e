/*
 * Holds one Stammdaten record and checks it against the field limits. Validate may shorten Text in
 * place when truncate is set, and Datendatei.AddStammdaten then encodes the record into a data
 * file.
 */
using System;
using System.Text;

namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    public class Stammdaten
    {
        public int Kontonummer { get; set; }

        public int Kennziffer { get; set; }

        public string Text { get; set; }

        public long Korrekturschlüssel { get; set; }

        public Stammdaten()
        {
            Text = string.Empty;
        }

        public ValidationResult Validate(bool truncate)
        {
            var result = new ValidationResult();

            // Kennziffer:
            // 3-stellige Ziffer

            if (this.Kennziffer != 0 && (this.Kennziffer < 100 || this.Kennziffer > 999))
            {
                // Zero means no Kennziffer and passes; any other value must have three digits, 100
                // to 999, so 99 and 1000 both fail.
                result.Errors.Add("Kennziffer außerhalb des erlaubten Bereichs.");
            }

            // Kontonummer:
            // Unsigned Integer, bis zu 9 Stellen lang

            if (this.Kontonummer >= 1000000000 || this.Kontonummer < 0)
            {
                result.Errors.Add("Kontonummer außerhalb des erlaubten Bereichs.");
            }

            // When set, both identifiers are written after one marker, so only one of them may be
            // non-zero; both being zero is accepted here.
            if (this.Kontonummer != 0 && this.Kennziffer != 0)
            {
                result.Errors.Add("Es darf nur entweder Kennziffer oder Kontonummer angegeben werden.");
            }

            // Text
            // Max. 40 Stellen

            if (this.Text.Length > 40)
            {
                if (truncate == true)
                {
                    // With truncate, the text is cut to 40 characters and trailing spaces are
                    // removed, which changes this record, and no error is added.
                    this.Text = this.Text.Substring(0, 40).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Text zu lang.");
                }
            }
            if (Utility.CheckString(this.Text) == false)
            {
                // Disallowed characters only add a warning, so IsValid stays true.
                result.Warnings.Add("Text enthält unzulässige Zeichen.");
            }

            // Korrekturschlüssel
            // Unsigned Integer, bis zu 10 Stellen lang

            if (this.Korrekturschlüssel >= 10000000000 || this.Korrekturschlüssel < 0)
            {
                // The field is a long because the limit allows up to 9,999,999,999, which is above
                // the maximum of int.
                result.Errors.Add("Korrekturschlüssel außerhalb des erlaubten Bereichs.");
            }

            return result;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // Shows Kontonummer when it is set, otherwise Kennziffer, which may be 0.
            if (Kontonummer != 0)
            {
                builder.AppendLine("Kontonummer: " + Kontonummer.ToString());
            }
            else
            {
                builder.AppendLine("Kennziffer: " + Kennziffer.ToString());
            }
            builder.AppendLine("Text: " + Text);
            builder.AppendLine("Korrekturschlüssel: " + Korrekturschlüssel.ToString());

            return builder.ToString();
        }
    }
}
