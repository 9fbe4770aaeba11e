/*
 * Holds the input records of the export: Buchungssatz for bookings with attached Zusatzinfo
 * entries, and Stammdaten for entries keyed by either a Kennziffer or a Kontonummer. Each class
 * has a Validate(truncate) method that checks ranges, lengths and characters and returns a
 * ValidationResult of errors and warnings. With truncate set, Validate shortens overlong strings
 * in place instead of reporting them, so validating can change the record. The constructors set
 * every string property to empty so the length checks work on new objects; a caller who assigns
 * null to one of them makes Validate throw.
 */
using System.Linq;

namespace Torvarix.Crm.DatevInterface
{
    public class Buchungssatz
    {
        public decimal Umsatz { get; set; }

        public string Buchungsschlüssel { get; set; }

        public int Gegenkonto { get; set; }

        public string Belegfeld1 { get; set; }

        public string Belegfeld2 { get; set; }

        public System.DateTime Datum { get; set; }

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

        public System.Collections.Generic.List<Zusatzinfo> Zusatzinfos { get; set; }

        /// <summary>
        /// Datum keeps default(DateTime), which is DateTime.MinValue, and the numeric fields stay
        /// zero until set.
        /// </summary>
        public Buchungssatz()
        {
            Zusatzinfos = new System.Collections.Generic.List<Zusatzinfo>();

            Buchungsschlüssel = string.Empty;
            Belegfeld1 = string.Empty;
            Belegfeld2 = string.Empty;
            Kostenstelle = string.Empty;
            Kostenträger = string.Empty;
            Buchungstext = string.Empty;
            Land = string.Empty;
            UStId = string.Empty;
            Währung = string.Empty;
            Basiswährung = string.Empty;
        }

        /// <summary>
        /// Runs every check even after an error, so one call gathers all messages. Out-of-range
        /// values and overlong strings without truncate are errors; CheckString and precision
        /// failures are warnings. Datum is not checked.
        /// </summary>
        public ValidationResult Validate(bool truncate)
        {
            var validationResult = new ValidationResult();
            // Open range: Umsatz must lie strictly between -10,000,000,000 and 10,000,000,000. It
            // is the only amount here that may be negative.
            if (Umsatz >= 10000000000M || Umsatz <= -10000000000M)
            {
                validationResult.Errors.Add("Umsatz außerhalb des erlaubten Bereichs.");
            }
            // Warns on any non-zero digit after the second decimal place: 12.345 * 1000 = 12345,
            // which leaves 5 mod 10, so it warns; 12.34 gives 12340, which leaves 0. The range
            // error above does not stop this check.
            if (Umsatz*1000%10 != 0)
            {
                validationResult.Warnings.Add("Verlust von Präzesion beim Umsatz.");
            }
            if (Buchungsschlüssel.Length > 2)
            {
                if (truncate)
                {
                    // Truncation keeps the first two characters and trims trailing spaces: "3 x"
                    // becomes "3 " and then "3". The IsNumber check below sees the shortened
                    // value.
                    Buchungsschlüssel = Buchungsschlüssel.Substring(0, 2).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Buchungsschlüssel zu lang.");
                }
            }
            if (!Utility.IsNumber(Buchungsschlüssel))
            {
                validationResult.Errors.Add("Unzulässige Zeichen im Buchungsschlüssel.");
            }
            // Konto and Gegenkonto both allow 0 to 999,999,999, that is, up to nine places.
            if (Gegenkonto >= 1000000000 || Gegenkonto < 0)
            {
                validationResult.Errors.Add("Gegenkonto außerhalb des erlaubten Bereichs.");
            }
            // Every text field follows this pattern. With truncate, the value is cut to the limit
            // and trailing spaces are removed, so it can end shorter than the limit. Without
            // truncate, the value stays and an error is added. The character check afterwards runs
            // on whatever value remains.
            if (Belegfeld1.Length > 12)
            {
                if (truncate)
                {
                    Belegfeld1 = Belegfeld1.Substring(0, 12).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Belegfeld 1 zu lang.");
                }
            }
            if (!Utility.CheckString(Belegfeld1))
            {
                validationResult.Warnings.Add("Belegfeld 1 enthält unzulässige Zeichen.");
            }
            if (Belegfeld2.Length > 12)
            {
                if (truncate)
                {
                    Belegfeld2 = Belegfeld2.Substring(0, 12).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Belegfeld 2 zu lang.");
                }
            }
            if (!Utility.CheckString(Belegfeld2))
            {
                validationResult.Warnings.Add("Belegfeld 2 enthält unzulässige Zeichen.");
            }
            if (Konto >= 1000000000 || Konto < 0)
            {
                validationResult.Errors.Add("Konto außerhalb des erlaubten Bereichs.");
            }
            // Kostenstelle and Kostenträger share a limit of 8 and are called KOST 1 and KOST 2 in
            // the messages.
            if (Kostenstelle.Length > 8)
            {
                if (truncate)
                {
                    Kostenstelle = Kostenstelle.Substring(0, 8).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("KOST 1 zu lang.");
                }
            }
            if (!Utility.CheckString(Kostenstelle))
            {
                validationResult.Warnings.Add("KOST 1 enthält unzulässige Zeichen.");
            }
            if (Kostenträger.Length > 8)
            {
                if (truncate)
                {
                    Kostenträger = Kostenträger.Substring(0, 8).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("KOST 2 zu lang.");
                }
            }
            if (!Utility.CheckString(Kostenträger))
            {
                validationResult.Warnings.Add("KOST 2 enthält unzulässige Zeichen.");
            }
            // Kostenmenge must be at least 0 and below 1,000,000,000. The precision check below
            // warns at a non-zero third decimal, as for Umsatz.
            if (Kostenmenge >= 1000000000 || Kostenmenge < 0)
            {
                validationResult.Errors.Add("Kostenmenge außerhalb des erlaubten Bereichs.");
            }
            if (Kostenmenge*1000%10 != 0)
            {
                validationResult.Warnings.Add("Verlust von Präzesion beim Kostenmenge.");
            }
            // Skonto must be at least 0 and below 100,000,000; 0.015 passes the range but draws
            // the precision warning.
            if (Skonto >= 100000000 || Skonto < 0)
            {
                validationResult.Errors.Add("Skonto außerhalb des erlaubten Bereichs.");
            }
            if (Skonto*1000%10 != 0)
            {
                validationResult.Warnings.Add("Verlust von Präzesion beim Skonto.");
            }
            if (Buchungstext.Length > 30)
            {
                if (truncate)
                {
                    Buchungstext = Buchungstext.Substring(0, 30).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Buchungstext zu lang.");
                }
            }
            if (!Utility.CheckString(Buchungstext))
            {
                validationResult.Warnings.Add("Buchungstext enthält unzulässige Zeichen.");
            }
            // Land allows two characters: with truncate, "DE " becomes "DE" after the trim, while
            // "DEU" becomes "DE".
            if (Land.Length > 2)
            {
                if (truncate)
                {
                    Land = Land.Substring(0, 2).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Land zu lang.");
                }
            }
            if (!Utility.CheckString(Land))
            {
                validationResult.Warnings.Add("Land enthält unzulässige Zeichen.");
            }
            if (UStId.Length > 13)
            {
                if (truncate)
                {
                    UStId = UStId.Substring(0, 13).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("UStId zu lang.");
                }
            }
            if (!Utility.CheckString(UStId))
            {
                validationResult.Warnings.Add("UStId enthält unzulässige Zeichen.");
            }
            // EuSteuersatz must be at least 0 and below 100, so 100 itself is an error. 19.5
            // passes both checks, while 19.555 gives 19555, which leaves 5 mod 10, and draws the
            // warning.
            if (EuSteuersatz >= 100 || EuSteuersatz < 0)
            {
                validationResult.Errors.Add("EU-Steuersatz außerhalb des erlaubten Bereichs.");
            }
            if (EuSteuersatz*1000%10 != 0)
            {
                validationResult.Warnings.Add("Verlust von Präzesion beim EuSteuersatz.");
            }
            if (Währung.Length > 3)
            {
                if (truncate)
                {
                    Währung = Währung.Substring(0, 3).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Währung zu lang.");
                }
            }
            if (!Utility.CheckString(Währung))
            {
                validationResult.Warnings.Add("Währung enthält unzulässige Zeichen.");
            }
            // Unlike Umsatz, Basiswährungsbetrag may not be negative; the upper bound is the same
            // 10,000,000,000.
            if (Basiswährungsbetrag >= 10000000000M || Basiswährungsbetrag < 0)
            {
                validationResult.Errors.Add("Basiswährungsbetrag außerhalb des erlaubten Bereichs.");
            }
            if (Basiswährungsbetrag*1000%10 != 0)
            {
                validationResult.Warnings.Add("Verlust von Präzesion beim Basiswährungsbetrag.");
            }
            if (Basiswährung.Length > 3)
            {
                if (truncate)
                {
                    Basiswährung = Basiswährung.Substring(0, 3).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Basiswährung zu lang.");
                }
            }
            if (!Utility.CheckString(Basiswährung))
            {
                validationResult.Warnings.Add("Basiswährung enthält unzulässige Zeichen.");
            }
            if (Währungskurs >= 100000 || Währungskurs < 0)
            {
                validationResult.Errors.Add("Währungskurs außerhalb des erlaubten Bereichs.");
            }
            // Währungskurs allows six decimal places instead of two: 1.2345678 * 10,000,000 =
            // 12,345,678, which leaves 8, so it warns; 1.234567 gives 12,345,670 and passes.
            if (Währungskurs*10000000%10 != 0)
            {
                validationResult.Warnings.Add("Verlust von Präzesion beim Währungskurs.");
            }
            // Each Zusatzinfo's messages are appended after this booking's own, in list order;
            // with truncate, those Zusatzinfo objects are shortened too.
            foreach (var validierung in Zusatzinfos.Select(zusatzinfo => zusatzinfo.Validate(truncate)))
            {
                validationResult.Errors.AddRange(validierung.Errors);
                validationResult.Warnings.AddRange(validierung.Warnings);
            }
            return validationResult;
        }

        /// <summary>
        /// Prints every scalar field, one per line; the Zusatzinfos are not listed.
        /// </summary>
        public override string ToString()
        {
            var result = new System.Text.StringBuilder();
            result.AppendLine("Umsatz: " + Umsatz);
            result.AppendLine("Buchungsschlüssel: " + Buchungsschlüssel);
            result.AppendLine("Gegenkonto: " + Gegenkonto);
            result.AppendLine("Belegfeld1: " + Belegfeld1);
            result.AppendLine("Belegfeld2: " + Belegfeld2);
            result.AppendLine("Datum: " + Datum);
            result.AppendLine("Konto: " + Konto);
            result.AppendLine("Kostenstelle: " + Kostenstelle);
            result.AppendLine("Kostenträger: " + Kostenträger);
            result.AppendLine("Kostenmenge: " + Kostenmenge);
            result.AppendLine("Skonto: " + Skonto);
            result.AppendLine("Buchungstext: " + Buchungstext);
            result.AppendLine("Land: " + Land);
            result.AppendLine("UStId: " + UStId);
            result.AppendLine("EuSteuersatz: " + EuSteuersatz);
            result.AppendLine("Währung: " + Währung);
            result.AppendLine("Basiswährungsbetrag: " + Basiswährungsbetrag);
            result.AppendLine("Basiswährung: " + Basiswährung);
            result.AppendLine("Währungskurs: " + Währungskurs);
            return result.ToString();
        }
    }

    /// <summary>
    /// A pair of Art and Inhalt texts attached to a Buchungssatz; Buchungssatz.Validate calls its
    /// Validate with the same truncate flag.
    /// </summary>
    public class Zusatzinfo
    {
        public string Art { get; set; }

        public string Inhalt { get; set; }

        public Zusatzinfo()
        {
            Art = string.Empty;
            Inhalt = string.Empty;
        }

        /// <summary>
        /// A text that is too long is an error, unless truncate shortens it.
        /// </summary>
        public ValidationResult Validate(bool truncate)
        {
            var validationResult = new ValidationResult();
            // Art allows 20 characters and Inhalt 210. A 25-character Art validated with truncate
            // keeps its first 20 characters, less any trailing spaces.
            if (Art.Length > 20)
            {
                if (truncate)
                {
                    Art = Art.Substring(0, 20).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Zusatzinfoart zu lang.");
                }
            }
            if (!Utility.CheckString(Art))
            {
                validationResult.Warnings.Add("Zusatzinfoart enthält unzulässige Zeichen.");
            }
            if (Inhalt.Length > 210)
            {
                if (truncate)
                {
                    Inhalt = Inhalt.Substring(0, 210).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Zusatzinfoinhalt zu lang.");
                }
            }
            if (!Utility.CheckString(Inhalt))
            {
                validationResult.Warnings.Add("Zusatzinfoinhalt enthält unzulässige Zeichen.");
            }
            return validationResult;
        }

        public override string ToString()
        {
            var result = new System.Text.StringBuilder();
            result.AppendLine("Art: " + Art);
            result.AppendLine("Inhalt: " + Inhalt);
            return result.ToString();
        }
    }

    /// <summary>
    /// One master-data entry. Export.GetExportFiles sorts it into a file by whichever of Kennziffer
    /// or Kontonummer is positive, so zero means that number is unset.
    /// </summary>
    public class Stammdaten
    {
        public int Kontonummer { get; set; }

        public int Kennziffer { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Validate allows values up to 9,999,999,999, beyond the int maximum of 2,147,483,647.
        /// </summary>
        public long Korrekturschlüssel { get; set; }

        public Stammdaten()
        {
            Text = string.Empty;
        }

        public ValidationResult Validate(bool truncate)
        {
            var validationResult = new ValidationResult();
            // Kennziffer must be 0 or a three-digit number from 100 to 999: 50, 1000 and any
            // negative value are errors.
            if ((Kennziffer < 100 || Kennziffer > 999) && Kennziffer != 0)
            {
                validationResult.Errors.Add("Kennziffer außerhalb des erlaubten Bereichs.");
            }
            if (Kontonummer >= 1000000000 || Kontonummer < 0)
            {
                validationResult.Errors.Add("Kontonummer außerhalb des erlaubten Bereichs.");
            }
            // Setting both numbers is an error. Both zero passes Validate, yet GetExportFiles
            // writes such an entry to no file.
            if (Kontonummer != 0 && Kennziffer != 0)
            {
                validationResult.Errors.Add("Es darf nur entweder Kennziffer oder Kontonummer angegeben werden.");
            }
            if (Text.Length > 40)
            {
                if (truncate)
                {
                    Text = Text.Substring(0, 40).TrimEnd();
                }
                else
                {
                    validationResult.Errors.Add("Text zu lang.");
                }
            }
            if (!Utility.CheckString(Text))
            {
                validationResult.Warnings.Add("Text enthält unzulässige Zeichen.");
            }
            // Korrekturschlüssel must be at least 0 and below 10,000,000,000, up to ten digits.
            if (Korrekturschlüssel >= 10000000000L || Korrekturschlüssel < 0)
            {
                validationResult.Errors.Add("Korrekturschlüssel außerhalb des erlaubten Bereichs.");
            }
            return validationResult;
        }

        /// <summary>
        /// Shows Kontonummer when it is non-zero and Kennziffer otherwise, so an entry with both
        /// set shows only its Kontonummer.
        /// </summary>
        public override string ToString()
        {
            var result = new System.Text.StringBuilder();
            if (Kontonummer != 0)
            {
                result.AppendLine("Kontonummer: " + Kontonummer);
            }
            else
            {
                result.AppendLine("Kennziffer: " + Kennziffer);
            }
            result.AppendLine("Text: " + Text);
            result.AppendLine("Korrekturschlüssel: " + Korrekturschlüssel);
            return result.ToString();
        }
    }
}
