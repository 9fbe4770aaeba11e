/*
 * Builds the byte files of one export. Callers fill the header properties and the Buchungssätze
 * and Stammdaten lists, may call Validate to check the header, and then call GetExportFiles. That
 * method sorts the input into Datendatei objects and keeps them in the private list: one for
 * bookings, one for Stammdaten with a Kennziffer, and one for Stammdaten with a Kontonummer. It
 * returns one ED file per Datendatei, followed by one EV01 control file. GetVerwaltungsdateiBytes
 * writes that control file from the header fields and from each Datendatei's number, type and last
 * block and page values, so it depends on the list GetExportFiles filled.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torvarix.Crm.DatevInterface
{
    public class Export
    {
        /// <summary>
        /// Written in the first three places of the EV01 header; Validate accepts 0 to 999, so the
        /// value fits them.
        /// </summary>
        public int Datenträgernummer { get; set; }

        public string Namenskürzel { get; set; }

        /// <summary>
        /// Appears twice in EV01: as a string of up to 7 characters in the header, and as a 7-place
        /// integer in every record.
        /// </summary>
        public int Beraternummer { get; set; }

        public string Beratername { get; set; }

        /// <summary>
        /// Written as five places in each EV01 record; Validate accepts 0 to 99,999.
        /// </summary>
        public int Mandantennummer { get; set; }

        public string Abrechnungsnummer { get; set; }

        public System.DateTime StartDatum { get; set; }

        public System.DateTime EndDatum { get; set; }

        /// <summary>
        /// Only the constructor sets it, to 1, so every EV01 record carries 1 in its three-place
        /// PrimanotaSeite field.
        /// </summary>
        public int PrimanotaSeite { get; private set; }

        public string Passwort { get; set; }

        /// <summary>
        /// Both Sachkontonummernlänge values go into single places of each record, separated by
        /// commas; Validate keeps them between 4 and 8, so one digit holds them.
        /// </summary>
        public int AufgezeichneteSachkontonummernlänge { get; set; }

        public int GespeicherteSachkontonummernlänge { get; set; }

        public List<Buchungssatz> Buchungssätze { get; set; }

        public List<Stammdaten> Stammdaten { get; set; }

        public string Anwendungsinfo => "SELF ID: 16491";

        public decimal Mandantenendsumme { get; internal set; }

        public int AnzahlDatendateien { get; internal set; }

        /// <summary>
        /// Filled by GetExportFiles and read by GetVerwaltungsdateiBytes. Nothing in this class
        /// clears it, so it lives as long as this Export, and each GetExportFiles call appends to
        /// it.
        /// </summary>
        private readonly List<Datendatei> _datendateien = new List<Datendatei>();

        /// <summary>
        /// Starts with empty lists, so GetExportFiles can count and filter them without null
        /// checks; the string header fields stay null until a caller sets them.
        /// </summary>
        public Export()
        {
            Buchungssätze = new List<Buchungssatz>();
            Stammdaten = new List<Stammdaten>();
            PrimanotaSeite = 1;
        }

        /// <summary>
        /// Writes a 128-byte header and then one 128-byte record per Datendatei, in list order. The
        /// sizes given below hold when each Pad call returns exactly the width it is given.
        /// </summary>
        private byte[] GetVerwaltungsdateiBytes()
        {
            var bytes = new List<byte>();
            bytes.AddRange(Utility.PadInteger(Datenträgernummer, 3));
            bytes.Add((byte)' ');
            bytes.Add((byte)' ');
            bytes.Add((byte)' ');
            bytes.AddRange(Utility.PadString(Beraternummer.ToString(), 7));
            bytes.AddRange(Utility.PadString(Beratername, 9));
            bytes.Add((byte)' ');
            // The number of data files is written twice, in two 5-place fields.
            bytes.AddRange(Utility.PadInteger(_datendateien.Count, 5));
            bytes.AddRange(Utility.PadInteger(_datendateien.Count, 5));
            // With every field at its width, the header so far is 3+3+7+9+1+5+5 = 33 bytes, so
            // this loop adds 95 spaces to reach 128.
            while (bytes.Count < 128)
            {
                bytes.Add((byte)' ');
            }
            foreach (var datendatei in _datendateien)
            {
                bytes.Add((byte)'V');
                bytes.AddRange(Utility.PadInteger(datendatei.DateiNummer, 5));
                // Only the booking type gets "11"; both Stammdaten types get "13".
                bytes.AddRange(Utility.PadString(datendatei.Typ == DatendateiTyp.Buchungssätze ? "11" : "13", 2));
                bytes.AddRange(Utility.PadString(Namenskürzel, 2));
                bytes.AddRange(Utility.PadInteger(Beraternummer, 7));
                bytes.AddRange(Utility.PadInteger(Mandantennummer, 5));
                switch (datendatei.Typ)
                {
                    case DatendateiTyp.DebitorKreditor:
                        // Characters 5 and 6 of Abrechnungsnummer, padded with spaces to its six
                        // places as in the default case.
                        bytes.AddRange(Utility.PadString("0189" + Abrechnungsnummer.PadRight(6).Substring(4, 2), 6));
                        break;
                    case DatendateiTyp.Konten:
                        // Same rule as the DebitorKreditor case, with a different prefix:
                        // Abrechnungsnummer "AB12" pads to "AB12  ", its characters 5 and 6 are
                        // two spaces, and the field becomes "0099  ".
                        bytes.AddRange(Utility.PadString("0099" + Abrechnungsnummer.PadRight(6).Substring(4, 2), 6));
                        break;
                    default:
                        bytes.AddRange(Utility.PadString(Abrechnungsnummer, 6));
                        break;
                }
                // The booking branch writes 4+6+6 = 16 bytes and the other branch writes 16
                // spaces, so every later field sits at the same offset in all record types. Dates
                // use the ddMMyy format, two digits each.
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
                        bytes.Add((byte)' ');
                    }
                }
                bytes.AddRange(Utility.PadInteger(PrimanotaSeite, 3));
                // A Passwort made only of whitespace is treated like a missing one and gives four
                // spaces.
                if (!string.IsNullOrWhiteSpace(Passwort))
                {
                    bytes.AddRange(Utility.PadString(Passwort, 4));
                }
                else
                {
                    for (var i = 0; i < 4; i++)
                    {
                        bytes.Add((byte)' ');
                    }
                }
                bytes.AddRange(Utility.PadInteger(datendatei.LetzteBlocknummer, 5));
                bytes.AddRange(Utility.PadInteger(datendatei.LetztePrimanotaSeite, 3));
                bytes.Add((byte)' ');
                bytes.Add((byte)'1');
                bytes.Add((byte)'1');
                bytes.Add((byte)',');
                bytes.AddRange(Utility.PadInteger(AufgezeichneteSachkontonummernlänge, 1));
                bytes.Add((byte)',');
                bytes.AddRange(Utility.PadInteger(GespeicherteSachkontonummernlänge, 1));
                bytes.Add((byte)',');
                bytes.AddRange(Utility.PadString("SELF", 4));
                bytes.AddRange(Utility.PadString("    ", 4));
                // The fields above add up to 1+5+2+2+7+5+6+16+3+4+5+3+1+2+1+1+1+1+1+4+4 = 75
                // bytes, so these 53 spaces bring each record to 128.
                for (var i = 0; i < 53; i++)
                {
                    bytes.Add((byte)' ');
                }
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Returns the ED files in the order bookings, DebitorKreditor, Konten, then EV01. With no
        /// bookings and no Stammdaten entry that has a positive Kennziffer or Kontonummer, it
        /// returns an empty list and writes no control file.
        /// </summary>
        public List<ExportFile> GetExportFiles()
        {
            var exportFiles = new List<ExportFile>();
            if (Buchungssätze.Count > 0)
            {
                var datendateiBuchungssaetze = new Datendatei(this, DatendateiTyp.Buchungssätze);
                _datendateien.Add(datendateiBuchungssaetze);
                foreach (var buchungssatz in Buchungssätze)
                {
                    datendateiBuchungssaetze.AddBuchungssatz(buchungssatz);
                }
            }
            // An entry with both numbers positive goes into both files below, and entries with
            // neither positive go into none. Stammdaten.Validate reports the both-set case as an
            // error, but this method does not call it.
            if (Stammdaten.Any(item => item.Kennziffer > 0))
            {
                var datendateiDebitorenKreditoren = new Datendatei(this, DatendateiTyp.DebitorKreditor);
                _datendateien.Add(datendateiDebitorenKreditoren);
                foreach (var stammdaten in Stammdaten.Where(item => item.Kennziffer > 0))
                {
                    datendateiDebitorenKreditoren.AddStammdaten(stammdaten);
                }
            }
            if (Stammdaten.Any(item => item.Kontonummer > 0))
            {
                var datendateiKonten = new Datendatei(this, DatendateiTyp.Konten);
                _datendateien.Add(datendateiKonten);
                foreach (var stammdaten in Stammdaten.Where(item => item.Kontonummer > 0))
                {
                    datendateiKonten.AddStammdaten(stammdaten);
                }
            }
            if (_datendateien.Any())
            {
                // AddRange enumerates the Select at once, so every Datendatei.GetBytes runs before
                // GetVerwaltungsdateiBytes below. File names take DateiNummer as five digits: 3
                // gives "ED00003".
                exportFiles.AddRange(_datendateien.Select(datendatei => new ExportFile
                {
                    Filename = "ED" + datendatei.DateiNummer.ToString("00000"),
                    Bytes = datendatei.GetBytes()
                }));
                // EV01 is built last, from the same _datendateien entries, so each ED file has a
                // matching V record.
                exportFiles.Add(new ExportFile
                {
                    Filename = "EV01",
                    Bytes = GetVerwaltungsdateiBytes()
                });
            }
            return exportFiles;
        }

        /// <summary>
        /// Checks only the header fields. It throws if Beratername, Namenskürzel or
        /// Abrechnungsnummer is null, because none of them is initialized in the constructor; a
        /// missing Passwort is left out of the file and passes.
        /// </summary>
        public ValidationResult Validate()
        {
            var validationResult = new ValidationResult();
            // Each check adds its message and carries on, so one call lists every problem; errors
            // and warnings go into separate lists.
            if (Datenträgernummer >= 1000 || Datenträgernummer < 0)
            {
                validationResult.Errors.Add("Datenträgernummer außerhalb des erlaubten Bereichs.");
            }
            if (Beraternummer >= 10000000 || Beraternummer < 0)
            {
                validationResult.Errors.Add("Beraternummer außerhalb des erlaubten Bereichs.");
            }
            // The length limits of 9, 2, 6 and 4 equal the widths these strings get in EV01.
            // Characters rejected by Utility.CheckString only cause a warning.
            if (Beratername.Length > 9)
            {
                validationResult.Errors.Add("Beratername zu lang.");
            }
            if (!Utility.CheckString(Beratername))
            {
                validationResult.Warnings.Add("Beratername enthält unzulässige Zeichen.");
            }
            if (Namenskürzel.Length > 2)
            {
                validationResult.Errors.Add("Namenskürzel zu lang.");
            }
            if (!Utility.CheckString(Namenskürzel))
            {
                validationResult.Warnings.Add("Namenskürzel enthält unzulässige Zeichen.");
            }
            if (Mandantennummer >= 100000 || Mandantennummer < 0)
            {
                validationResult.Errors.Add("Mandantennummer außerhalb des erlaubten Bereichs.");
            }
            if (Abrechnungsnummer.Length > 6)
            {
                validationResult.Errors.Add("Abrechnungsnummer zu lang.");
            }
            // With a null Passwort, the null-conditional gives null, and null > 4 is false, so no
            // error is added.
            if (Passwort?.Length > 4)
            {
                validationResult.Errors.Add("Passwort zu lang.");
            }
            if (Passwort != null && !Utility.CheckString(Passwort))
            {
                validationResult.Warnings.Add("Passwort enthält unzulässige Zeichen.");
            }
            if (AufgezeichneteSachkontonummernlänge > 8 || AufgezeichneteSachkontonummernlänge < 4)
            {
                validationResult.Errors.Add("Aufgezeichnete Sachkontonummernlänge außerhalb des erlaubten Bereichs.");
            }
            if (GespeicherteSachkontonummernlänge > 8 || GespeicherteSachkontonummernlänge < 4)
            {
                validationResult.Errors.Add("Gespeicherte Sachkontonummernlänge außerhalb des erlaubten Bereichs.");
            }
            return validationResult;
        }

        /// <summary>
        /// Lists only the header fields, one per line; the Buchungssätze and Stammdaten lists are
        /// not included.
        /// </summary>
        public override string ToString()
        {
            var result = new System.Text.StringBuilder();
            result.AppendLine("Datenträgernummer: " + Datenträgernummer);
            result.AppendLine("Namenskürzel: " + Namenskürzel);
            result.AppendLine("Beraternummer: " + Beraternummer);
            result.AppendLine("Beratername: " + Beratername);
            result.AppendLine("Mandantennummer: " + Mandantennummer);
            result.AppendLine("Abrechnungsnummer: " + Abrechnungsnummer);
            result.AppendLine("StartDatum: " + StartDatum);
            result.AppendLine("EndDatum: " + EndDatum);
            result.AppendLine("Passwort: " + Passwort);
            result.AppendLine("AufgezeichneteSachkontonummernlänge: " + AufgezeichneteSachkontonummernlänge);
            result.AppendLine("GespeicherteSachkontonummernlänge: " + GespeicherteSachkontonummernlänge);
            return result.ToString();
        }
    }
}
