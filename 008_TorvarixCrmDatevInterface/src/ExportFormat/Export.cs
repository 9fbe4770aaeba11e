/*
 * Builds the export files from the Buchungssätze and Stammdaten held on one Export object.
 * GetExportFiles groups the data into Datendatei objects: at most one for bookings, one for master
 * data with a Kennziffer and one for master data with a Kontonummer. It asks each for its bytes
 * and names it, then appends EV01, whose bytes come from GetVerwaltungsdateiBytes and describe
 * every entry collected in _datendateien, so EV01 can only be built after those entries exist.
 * Validate checks the header values against the field widths used when writing, but GetExportFiles
 * never calls it, so the caller has to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    public class Export
    {
        public int Datenträgernummer { get; set; }
        public string Namenskürzel { get; set; }
        public int Beraternummer { get; set; }
        public string Beratername { get; set; }
        public int Mandantennummer { get; set; }
        public string Abrechnungsnummer { get; set; }
        public DateTime StartDatum { get; set; }
        public DateTime EndDatum { get; set; }

        /// <summary>
        /// Only the constructor sets this, to 1, and the class writes it into every data-file
        /// record of EV01.
        /// </summary>
        public int PrimanotaSeite { get; private set; }
        public string Passwort { get; set; }
        public int AufgezeichneteSachkontonummernlänge { get; set; }
        public int GespeicherteSachkontonummernlänge { get; set; }

        public List<Buchungssatz> Buchungssätze { get; set; }
        public List<Stammdaten> Stammdaten { get; set; }


        public string Anwendungsinfo => "SELF ID: 16491";
        public decimal Mandantenendsumme { get; internal set; }
        public int AnzahlDatendateien { get; internal set; }

        /// <summary>
        /// GetExportFiles fills this in the order bookings, Kennziffer master data, Kontonummer
        /// master data. GetVerwaltungsdateiBytes reads it both for the counts in its header and for
        /// one record per entry.
        /// </summary>
        private List<Datendatei> _datendateien = new List<Datendatei>();

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Torvarix.Crm.DatevInterface.ExportFormat.Export" /> class.
        /// </summary>
        public Export()
        {
            Buchungssätze = new List<Buchungssatz>();
            Stammdaten = new List<Stammdaten>();
            PrimanotaSeite = 1;
        }

        /// <summary>
        /// With no data files, both counts are written as zero and only the header block is
        /// returned.
        /// </summary>
        private byte[] GetVerwaltungsdateiBytes()
        {
            var bytes = new List<byte>();

            //Datenträgernummer
            bytes.AddRange(Utility.PadInteger(Datenträgernummer, 3));
            //Deflag
            bytes.Add(0x20);
            //Zeichensatz
            bytes.Add(0x20);
            //Format
            bytes.Add(0x20);

            //Beraternummer
            bytes.AddRange(Utility.PadString(Beraternummer.ToString(), 7));
            //Beratername
            bytes.AddRange(Utility.PadString(Beratername, 9));
            //Berater-Passwort
            bytes.Add(0x20);
            //Erste Datendatei
            bytes.AddRange(Utility.PadInteger(_datendateien.Count, 5));
            //aktuelle Datendatei
            bytes.AddRange(Utility.PadInteger(_datendateien.Count, 5));

            //Auffüllen
            while (bytes.Count < 128)
            {
                // Spaces (0x20) extend the header to a 128-byte block before the first record. If
                // the fields already reach 128 bytes, nothing is added and nothing is trimmed.
                bytes.Add(0x20);
            }

            // Bis hier is der Header identisch


            //Je Datendatei wird ein "Datendateinachweis" (Satz 03) angelegt
            foreach (var datendatei in _datendateien)
            {
                //Die Felder 1.12 - 1.16 gelten für das erste an Mandant äußerlich gleiche Auswertungsjahr aller Datenträger und 
                //werden auf den folgenden Datenträgern wiederholt.

                //Satzart
                bytes.Add(0x56);

                //Datendateinummer
                bytes.AddRange(Utility.PadInteger(datendatei.DateiNummer, 5));
                //Datendateityp
                bytes.AddRange(Utility.PadString((datendatei.Typ == DatendateiTyp.Buchungssätze ? "11" : "13"), 2));
                //Namenskürzel
                bytes.AddRange(Utility.PadString(Namenskürzel, 2));
                //Beraternummer
                bytes.AddRange(Utility.PadInteger(Beraternummer, 7));
                //Mandantennummer
                bytes.AddRange(Utility.PadInteger(Mandantennummer, 5));

                // Only this field differs by type. The default case, which covers bookings, writes
                // Abrechnungsnummer as given, while the two master-data types replace it with a
                // fixed prefix plus its characters 5 and 6.
                switch (datendatei.Typ)
                {
                    case DatendateiTyp.DebitorKreditor:
                        // Master data files take a fixed prefix plus characters 5 and 6 of
                        // Abrechnungsnummer, padded with spaces to its 6 places as in the default
                        // case. For example, "123456" gives "018956".
                        bytes.AddRange(Utility.PadString("0189" + Abrechnungsnummer.PadRight(6).Substring(4, 2), 6));
                        break;
                    case DatendateiTyp.Konten:
                        // PadRight(6) keeps Substring in range for short values, so "12" becomes
                        // "12    " and yields "0099" followed by two spaces.
                        bytes.AddRange(Utility.PadString("0099" + Abrechnungsnummer.PadRight(6).Substring(4, 2), 6));
                        break;
                    default:
                        bytes.AddRange(Utility.PadString(Abrechnungsnummer, 6));
                        break;
                }

                // Bookings get "0000" plus the start and end date as day, month and two-digit
                // year, 4 + 6 + 6 = 16 characters. Other types get 16 spaces, so the following
                // fields keep their offsets either way.
                if (datendatei.Typ == DatendateiTyp.Buchungssätze)
                {
                    bytes.AddRange(Utility.PadString("0000", 4));
                    bytes.AddRange(Utility.PadString(StartDatum.ToString("ddMMyy"), 6));
                    bytes.AddRange(Utility.PadString(EndDatum.ToString("ddMMyy"), 6));
                }
                else
                {
                    for (var i = 0; i < 16; i++)
                    {
                        bytes.Add(0x20);
                    }
                }
                //Primanota Seite
                bytes.AddRange(Utility.PadInteger(PrimanotaSeite, 3));

                // A null, empty or whitespace Passwort becomes four spaces. Otherwise the value
                // fills the 4-character field that Validate limits it to.
                if (!string.IsNullOrWhiteSpace(Passwort))
                {
                    bytes.AddRange(Utility.PadString(Passwort, 4));
                }
                else
                {
                    for (var i = 0; i < 4; i++)
                    {
                        bytes.Add(0x20);
                    }
                }

                //Bis hier identisch.

                //letzte Blocknummer
                bytes.AddRange(Utility.PadInteger(datendatei.LetzteBlocknummer, 5));
                //letzte Primanotaseite
                bytes.AddRange(Utility.PadInteger(datendatei.LetztePrimanotaSeite, 3));

                //Trennzeichen
                bytes.Add(0x20);

                //Ab hier Standard
                bytes.Add(0x31);
                bytes.Add(0x31);
                bytes.Add(0x2C);

                //Aufgezeichnete Sachkontonummernlänge
                bytes.AddRange(Utility.PadInteger(AufgezeichneteSachkontonummernlänge, 1));

                //Zeichensystem Home-Banking-Satz 53
                bytes.Add(0x2C);

                //Gespeicherte Sachkontonummernlänge
                bytes.AddRange(Utility.PadInteger(GespeicherteSachkontonummernlänge, 1));

                // Both Sachkontonummernlängen before this were written with width 1. Validate's
                // range of 4 to 8 keeps each of them to a single digit.
                bytes.Add(0x2C);
                bytes.AddRange(Utility.PadString("SELF", 4));
                bytes.AddRange(Utility.PadString("    ", 4));

                // If every Utility call fills exactly the width it is given, the fields of this
                // record add up to 75 bytes. These 53 spaces then complete a 128-byte record, the
                // same size as the header block.
                for (int i = 0; i < 53; i++)
                {
                    bytes.Add(0x20);
                }
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Erzeugt die DATEV Export Files
        /// </summary>
        /// <returns>Export Files</returns>
        public List<ExportFile> GetExportFiles()
        {
            // Data files are created only for groups that have content. Their numbering therefore
            // depends on which groups exist, and with no bookings and no qualifying master data
            // the list stays empty, without EV01.
            var result = new List<ExportFile>();

            if (Buchungssätze.Count > 0)
            {
                var datendatei = new Datendatei(this, DatendateiTyp.Buchungssätze);
                _datendateien.Add(datendatei);
                foreach (var buchungssatz in Buchungssätze)
                {
                    datendatei.AddBuchungssatz(buchungssatz);
                }
            }

            // A master-data item with both Kennziffer and Kontonummer above zero goes into both
            // the DebitorKreditor and the Konten file. Items with neither are not exported.
            if (Stammdaten.Any(item => item.Kennziffer > 0))
            {
                var datendatei = new Datendatei(this, DatendateiTyp.DebitorKreditor);
                _datendateien.Add(datendatei);
                foreach (var stamm in Stammdaten.Where(item => item.Kennziffer > 0))
                {
                    datendatei.AddStammdaten(stamm);
                }
            }

            if (Stammdaten.Any(item => item.Kontonummer > 0))
            {
                var datendatei = new Datendatei(this, DatendateiTyp.Konten);
                _datendateien.Add(datendatei);
                foreach (var stamm in Stammdaten.Where(item => item.Kontonummer > 0))
                {
                    datendatei.AddStammdaten(stamm);
                }
            }

            if (_datendateien.Any())
            {
                // Each data file is named ED plus its number in five digits, so number 3 gives
                // ED00003.
                result.AddRange(_datendateien.Select(datendatei => new ExportFile {Filename = "ED" + datendatei.DateiNummer.ToString("00000"), Bytes = datendatei.GetBytes()}));

                // EV01 comes last in the list, and its header counts and records come from the
                // data files added just above.
                result.Add(new ExportFile
                {
                    Filename = "EV01",
                    Bytes = GetVerwaltungsdateiBytes()
                });
            }

            return result;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first. The limits match the written
        /// widths: 3 digits, 7 digits, 9 characters, 2 characters, 5 digits, 6 characters and 4
        /// characters. Only the character checks produce warnings; everything else is an error.
        /// </summary>
        public ValidationResult Validate()
        {
            ValidationResult result = new ValidationResult();

            if (Datenträgernummer >= 1000 | Datenträgernummer < 0)
            {
                result.Errors.Add("Datenträgernummer außerhalb des erlaubten Bereichs.");
            }
            if (Beraternummer >= 10000000 | Beraternummer < 0)
            {
                result.Errors.Add("Beraternummer außerhalb des erlaubten Bereichs.");
            }
            if (Beratername.Length > 9)
            {
                result.Errors.Add("Beratername zu lang.");
            }
            if (Utility.CheckString(Beratername) == false)
            {
                result.Warnings.Add("Beratername enthält unzulässige Zeichen.");
            }
            if (Namenskürzel.Length > 2)
            {
                result.Errors.Add("Namenskürzel zu lang.");
            }
            if (Utility.CheckString(Namenskürzel) == false)
            {
                result.Warnings.Add("Namenskürzel enthält unzulässige Zeichen.");
            }
            if (Mandantennummer >= 100000 | Mandantennummer < 0)
            {
                result.Errors.Add("Mandantennummer außerhalb des erlaubten Bereichs.");
            }
            if (Abrechnungsnummer.Length > 6)
            {
                result.Errors.Add("Abrechnungsnummer zu lang.");
            }
            // Passwort may be null. In that case ?. makes the length test false and the next check
            // skips CheckString, which fits the four spaces written for a missing password.
            if (Passwort?.Length > 4)
            {
                result.Errors.Add("Passwort zu lang.");
            }
            if (Passwort != null && Utility.CheckString(Passwort) == false)
            {
                result.Warnings.Add("Passwort enthält unzulässige Zeichen.");
            }
            if (AufgezeichneteSachkontonummernlänge > 8 | AufgezeichneteSachkontonummernlänge < 4)
            {
                result.Errors.Add("Aufgezeichnete Sachkontonummernlänge außerhalb des erlaubten Bereichs.");
            }

            if (GespeicherteSachkontonummernlänge > 8 | GespeicherteSachkontonummernlänge < 4)
            {
                result.Errors.Add("Gespeicherte Sachkontonummernlänge außerhalb des erlaubten Bereichs.");
            }

            return result;
        }

        /// <summary>
        /// Lists the header values one per line; bookings and master data are left out.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("Datenträgernummer: " + Datenträgernummer);
            sb.AppendLine("Namenskürzel: " + Namenskürzel);
            sb.AppendLine("Beraternummer: " + Beraternummer);
            sb.AppendLine("Beratername: " + Beratername);
            sb.AppendLine("Mandantennummer: " + Mandantennummer);
            sb.AppendLine("Abrechnungsnummer: " + Abrechnungsnummer);
            sb.AppendLine("StartDatum: " + StartDatum);
            sb.AppendLine("EndDatum: " + EndDatum);
            sb.AppendLine("Passwort: " + Passwort);
            sb.AppendLine("AufgezeichneteSachkontonummernlänge: " + AufgezeichneteSachkontonummernlänge);
            sb.AppendLine("GespeicherteSachkontonummernlänge: " + GespeicherteSachkontonummernlänge);

            return sb.ToString();
        }
    }
}
