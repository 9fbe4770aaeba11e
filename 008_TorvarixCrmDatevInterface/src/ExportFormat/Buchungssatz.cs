using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    /// <summary>
    /// One booking record of the export; Validate checks it against the field limits of the
    /// fixed-block format and can shorten text fields in place.
    /// </summary>
    public class Buchungssatz
    {
        public decimal Umsatz { get; set; }

        public string Buchungsschlüssel { get; set; }

        public int Gegenkonto { get; set; }

        public string Belegfeld1 { get; set; }

        public string Belegfeld2 { get; set; }

        public DateTime Datum { get; set; }

        public int Konto { get; set; }

        public string Kostenstelle { get; set; }

        public string Kostenträger { get; set; }

        public decimal Kostenmenge { get; set; }

        public decimal Skonto { get; set; }

        public string Buchungstext { get; set; }

        public string Land { get; set; }

        public string UStId { get; set; }

        public decimal EuSteuersatz { get; set; }

        public string Währung { get; set; }

        public decimal Basiswährungsbetrag { get; set; }

        public string Basiswährung { get; set; }

        public decimal Währungskurs { get; set; }

        /// <summary>
        /// Extra info lines written after the record's end marker, each validated together with the
        /// record.
        /// </summary>
        public List<Zusatzinfo> Zusatzinfos { get; set; }


        // Constructor

        public Buchungssatz()
        {
            // Every string field starts empty, not null, so the Length checks in Validate and the
            // whitespace checks when writing never meet null unless a caller sets one.
            Zusatzinfos = new List<Zusatzinfo>();
            Buchungsschlüssel = String.Empty;
            Belegfeld1 = String.Empty;
            Belegfeld2 = String.Empty;
            Kostenstelle = String.Empty;
            Kostenträger = String.Empty;
            Buchungstext = String.Empty;
            Land = String.Empty;
            UStId = String.Empty;
            Währung = String.Empty;
            Basiswährung = String.Empty;
        }

        // Methods

        public ValidationResult Validate(bool truncate)
        {
            // Errors make the result invalid; warnings only report, so a record with warnings
            // alone still counts as valid.
            var result = new ValidationResult();

            // Umsatz:
            // Nachkommestellen max. 2 Stellen lang
            // Wert wird mit zwei Nachkommastellen als *ohne Komma und ohne Vorzeichen* ausgegeben (4x10 Zeichen)
            // Wert im Bereich -9.999.999.999,99 … 9.999.999.999,99
            // Test ob Verlust von Präzision geben würde
            if (this.Umsatz >= 10000000000 || this.Umsatz <= -10000000000)
            {
                result.Errors.Add("Umsatz außerhalb des erlaubten Bereichs.");
            }

            // Any third decimal place leaves a nonzero remainder, e.g. 12.345 * 1000 = 12345, and
            // 12345 % 10 = 5, so a warning is raised; 12.34 gives 12340 and passes.
            if ((this.Umsatz * 1000) % 10 != 0)
            {
                result.Warnings.Add("Verlust von Präzesion beim Umsatz.");
            }


            // Buchungsschlüssel:
            // Max. 2 Zeichen lang
            // nur für die Aufzeichnung von EU-Geschäftsvorfällen und zur Automatik-Kontierung der Debitoren- und Kreditorenkonten
            if (this.Buchungsschlüssel.Length > 2)
            {
                if (truncate == true)
                {
                    // Truncating cuts to the limit and then trims trailing spaces, so the result
                    // can be shorter than the limit; with truncate on, no error is recorded for
                    // the length.
                    this.Buchungsschlüssel = this.Buchungsschlüssel.Substring(0, 2).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Buchungsschlüssel zu lang.");
                }
            }
            // This check runs after any truncation, so it sees the shortened key; an empty key is
            // passed to Utility.IsNumber as it stands.
            if (Utility.IsNumber(this.Buchungsschlüssel) == false)
            {
                result.Errors.Add("Unzulässige Zeichen im Buchungsschlüssel.");
            }

            // Gegenkonto:
            // Unsigned Integer, bis zu 9 Stellen lang
            if (this.Gegenkonto >= 1000000000 || this.Gegenkonto < 0)
            {
                result.Errors.Add("Gegenkonto außerhalb des erlaubten Bereichs.");
            }

            // Belegfeld1:
            // Nur A–Z, 0–9, keine Kleinbuchstaben, max. 12 Zeichen lang
            if (this.Belegfeld1.Length > 12)
            {
                if (truncate == true)
                {
                    this.Belegfeld1 = this.Belegfeld1.Substring(0, 12).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Belegfeld 1 zu lang.");
                }
            }
            // Bad characters only produce a warning, so the record stays valid and the text is
            // still written.
            if (Utility.CheckString(this.Belegfeld1) == false)
            {
                result.Warnings.Add("Belegfeld 1 enthält unzulässige Zeichen.");
            }

            // Belegfeld2:
            // Nur A–Z, 0–9, keine Kleinbuchstaben, max. 12 Zeichen lang
            if (this.Belegfeld2.Length > 12)
            {
                if (truncate == true)
                {
                    this.Belegfeld2 = this.Belegfeld2.Substring(0, 12).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Belegfeld 2 zu lang.");
                }
            }
            if (Utility.CheckString(this.Belegfeld2) == false)
            {
                result.Warnings.Add("Belegfeld 2 enthält unzulässige Zeichen.");
            }

            // Konto:
            // Unsigned Integer, bis zu 9 Stellen lang
            if (this.Konto >= 1000000000 || this.Konto < 0)
            {
                result.Errors.Add("Konto außerhalb des erlaubten Bereichs.");
            }

            // Kostenstelle:
            // max. 8 Zeichen lang
            if (this.Kostenstelle.Length > 8)
            {
                if (truncate == true)
                {
                    this.Kostenstelle = this.Kostenstelle.Substring(0, 8).TrimEnd();
                }
                else
                {
                    result.Errors.Add("KOST 1 zu lang.");
                }
            }
            if (Utility.CheckString(this.Kostenstelle) == false)
            {
                result.Warnings.Add("KOST 1 enthält unzulässige Zeichen.");
            }

            // Kostenträger:
            // max. 8 Zeichen lang
            if (this.Kostenträger.Length > 8)
            {
                if (truncate == true)
                {
                    this.Kostenträger = this.Kostenträger.Substring(0, 8).TrimEnd();
                }
                else
                {
                    result.Errors.Add("KOST 2 zu lang.");
                }
            }
            if (Utility.CheckString(this.Kostenträger) == false)
            {
                result.Warnings.Add("KOST 2 enthält unzulässige Zeichen.");
            }

            // Kostenmenge:
            // Nachkommestellen max. 2 Stellen lang
            // Wert wird mit zwei Nachkommastellen als *ohne Komma und ohne Vorzeichen* ausgegeben
            // Wert im Bereich 0,00 … 999.999.999,99
            // Test ob Verlust von Präzision geben würde
            if (this.Kostenmenge >= 1000000000 || this.Kostenmenge < 0)
            {
                result.Errors.Add("Kostenmenge außerhalb des erlaubten Bereichs.");
            }

            if ((this.Kostenmenge * 1000) % 10 != 0)
            {
                result.Warnings.Add("Verlust von Präzesion beim Kostenmenge.");
            }

            // Skonto:
            // Nachkommestellen max. 2 Stellen lang
            // Wert wird mit zwei Nachkommastellen als *ohne Komma und ohne Vorzeichen* ausgegeben
            // Wert im Bereich 0,00 … 99.999.999,99
            // Test ob Verlust von Präzision geben würde
            if (this.Skonto >= 100000000 || this.Skonto < 0)
            {
                result.Errors.Add("Skonto außerhalb des erlaubten Bereichs.");
            }

            if ((this.Skonto * 1000) % 10 != 0)
            {
                result.Warnings.Add("Verlust von Präzesion beim Skonto.");
            }

           
            // Buchungstext:
            // max. 30 Zeichen lang
            // nur ein Abstand zwischen den Worten erlaubt
            if (this.Buchungstext.Length > 30)
            {
                if (truncate == true)
                {
                    this.Buchungstext = this.Buchungstext.Substring(0, 30).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Buchungstext zu lang.");
                }
            }
            if (Utility.CheckString(this.Buchungstext) == false)
            {
                result.Warnings.Add("Buchungstext enthält unzulässige Zeichen.");
            }

            // Land:
            // nur Großbuchstaben und Zahlen, max. 2 Zeichen
            // nur bei EU-Geschäften erlaubt
            if (this.Land.Length > 2)
            {
                if (truncate == true)
                {
                    this.Land = this.Land.Substring(0, 2).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Land zu lang.");
                }
            }
            if (Utility.CheckString(this.Land) == false)
            {
                result.Warnings.Add("Land enthält unzulässige Zeichen.");
            }

            // UStId:
            // max. 13 Zeichen
            // nur bei EU-Geschäften erlaubt
            if (this.UStId.Length > 13)
            {
                if (truncate == true)
                {
                    this.UStId = this.UStId.Substring(0, 13).TrimEnd();
                }
                else
                {
                    result.Errors.Add("UStId zu lang.");
                }
            }
            if (Utility.CheckString(this.UStId) == false)
            {
                result.Warnings.Add("UStId enthält unzulässige Zeichen.");
            }

            // EuSteuersatz:
            // Nachkommestellen max. 2 Stellen lang
            // Wert wird mit zwei Nachkommastellen als *ohne Komma und ohne Vorzeichen* ausgegeben (3x10 Zeichen)
            // Wert im Bereich 0,00 … 99,99
            // nur bei EU-Geschäften erlaubt
            // Test ob Verlust von Präzision geben würde
            if (this.EuSteuersatz >= 100 || this.EuSteuersatz < 0)
            {
                result.Errors.Add("EU-Steuersatz außerhalb des erlaubten Bereichs.");
            }

            if ((this.EuSteuersatz * 1000) % 10 != 0)
            {
                result.Warnings.Add("Verlust von Präzesion beim EuSteuersatz.");
            }

            // Währung:
            // nur A–Z und 0–9, max. 3 Zeichen 

            if (this.Währung.Length > 3)
            {
                if (truncate == true)
                {
                    this.Währung = this.Währung.Substring(0, 3).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Währung zu lang.");
                }
            }
            if (Utility.CheckString(this.Währung) == false)
            {
                result.Warnings.Add("Währung enthält unzulässige Zeichen.");
            }

            // Basiswährungsbetrag:
            // Nachkommestellen max. 2 Stellen lang
            // Wert wird mit zwei Nachkommastellen als *ohne Komma und ohne Vorzeichen* ausgegeben (4x10 Zeichen)
            // Wert im Bereich 0,00 … 9.999.999.999,99
            // Test ob Verlust von Präzision geben würde
            if (this.Basiswährungsbetrag >= 10000000000 || this.Basiswährungsbetrag < 0)
            {
                result.Errors.Add("Basiswährungsbetrag außerhalb des erlaubten Bereichs.");
            }

            if ((this.Basiswährungsbetrag * 1000) % 10 != 0)
            {
                result.Warnings.Add("Verlust von Präzesion beim Basiswährungsbetrag.");
            }

            // Basiswährung:
            // nur A–Z und 0–9, max. 3 Zeichen 

            if (this.Basiswährung.Length > 3)
            {
                if (truncate == true)
                {
                    this.Basiswährung = this.Basiswährung.Substring(0, 3).TrimEnd();
                }
                else
                {
                    result.Errors.Add("Basiswährung zu lang.");
                }
            }
            if (Utility.CheckString(this.Basiswährung) == false)
            {
                result.Warnings.Add("Basiswährung enthält unzulässige Zeichen.");
            }

            // Währungskurs:
            // Nachkommestellen max. 6 Stellen lang
            // Wert wird mit 6 Nachkommastellen als *ohne Komma und ohne Vorzeichen* ausgegeben (5x10 Zeichen)
            // Wert im Bereich 0,000000 … 99.999,999999
            // Test ob Verlust von Präzision geben würde
            if (this.Währungskurs >= 100000 || this.Währungskurs < 0)
            {
                result.Errors.Add("Währungskurs außerhalb des erlaubten Bereichs.");
            }

            // Scaled by 10^7 to test for a seventh decimal place: 1.1234567 * 10^7 = 11234567, and
            // the remainder 7 raises a warning; six decimal places pass.
            if ((this.Währungskurs * 10000000) % 10 != 0)
            {
                result.Warnings.Add("Verlust von Präzesion beim Währungskurs.");
            }

            // Warnings and errors from each Zusatzinfo are merged into this result, and with
            // truncate on those lines can be shortened too.
            foreach (var subresult in this.Zusatzinfos.Select(zusatzinfo => zusatzinfo.Validate(truncate)))
            {
                result.Errors.AddRange(subresult.Errors);
                result.Warnings.AddRange(subresult.Warnings);
            }

            return result;
        }

        /// <summary>
        /// Text form for logs and messages only; it is not the export format and leaves out the
        /// Zusatzinfos.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("Umsatz: " + this.Umsatz.ToString());
            builder.AppendLine("Buchungsschlüssel: " + this.Buchungsschlüssel);
            builder.AppendLine("Gegenkonto: " + this.Gegenkonto.ToString());
            builder.AppendLine("Belegfeld1: " + this.Belegfeld1);
            builder.AppendLine("Belegfeld2: " + this.Belegfeld2);
            builder.AppendLine("Datum: " + this.Datum.ToString());
            builder.AppendLine("Konto: " + this.Konto.ToString());
            builder.AppendLine("Kostenstelle: " + this.Kostenstelle);
            builder.AppendLine("Kostenträger: " + this.Kostenträger);
            builder.AppendLine("Kostenmenge: " + this.Kostenmenge.ToString());
            builder.AppendLine("Skonto: " + this.Skonto.ToString());
            builder.AppendLine("Buchungstext: " + this.Buchungstext);
            builder.AppendLine("Land: " + this.Land);
            builder.AppendLine("UStId: " + this.UStId);
            builder.AppendLine("EuSteuersatz: " + this.EuSteuersatz.ToString());
            builder.AppendLine("Währung: " + this.Währung);
            builder.AppendLine("Basiswährungsbetrag: " + this.Basiswährungsbetrag.ToString());
            builder.AppendLine("Basiswährung: " + this.Basiswährung);
            builder.AppendLine("Währungskurs: " + this.Währungskurs.ToString());

            return builder.ToString();
        }
    }
}
