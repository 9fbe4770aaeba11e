/*
 * Builds one fixed-block data file of an export in memory. The constructor writes the file header
 * and a record header into the first open block. AddBuchungssatz or AddStammdaten then encode each
 * record as bytes and append it, closing a block whenever the next record would push it past 250
 * bytes. GetBytes appends a closing record and returns every block joined. Each closed block is
 * 256 bytes, with zero padding after the payload. The file number and the running total of amounts
 * live on the shared Export object, so all files built on one Export draw from the same counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    internal class Datendatei
    {
        /// <summary>
        /// Closed blocks, each exactly 256 bytes: at most 250 bytes of records followed by zero
        /// padding.
        /// </summary>
        private readonly List<byte[]> _datenblöcke = new List<byte[]>();

        /// <summary>
        /// The open block being filled; records go here until the next one would push it past 250
        /// bytes.
        /// </summary>
        private readonly List<byte> _currentBlock = new List<byte>();

        /// <summary>
        /// Set once in the constructor; it picks the header layout and decides which Add method may
        /// be called.
        /// </summary>
        public DatendateiTyp Typ { get; private set; }

        /// <summary>
        /// Assigned from the Export's incremented file counter, so each Datendatei built on the
        /// same Export gets the next number.
        /// </summary>
        public int DateiNummer { get; set; }

        public Export Export { get; private set; }

        /// <summary>
        /// One-based number of the open block, that is the closed blocks plus one; e.g. two closed
        /// blocks give 3, and GetBytes pads its output to 3 × 256 = 768 bytes.
        /// </summary>
        public int LetzteBlocknummer { get { return _datenblöcke.Count + 1; } }

        public int LetztePrimanotaSeite { get; private set; }

        // Constructor

        public Datendatei(Export export, DatendateiTyp typ)
        {
            this.Export = export;
            // Constructing a Datendatei increments AnzahlDatendateien on the shared Export as a
            // side effect.
            this.DateiNummer = ++this.Export.AnzahlDatendateien;
            this.LetztePrimanotaSeite = 1;
            this.Typ = typ;

            // Both headers start as zero bytes, so any position the code does not write stays
            // zero.
            byte[] dateikopf;
            byte[] buchungssatzkopf;
            switch (this.Typ)
            {
                // Position comments count from 1 and array offsets from 0, so Pos. 7-8 is offset
                // 6.
                case DatendateiTyp.Buchungssätze:
                    dateikopf = new byte[80];

                    // Dateityp (Pos. 7-8)
                    Utility.PadString("11", 2).CopyTo(dateikopf, 6);

                    // Abrechnungsnummer / Abrechnungsjahr (Pos. 23-28)
                    Utility.PadString(this.Export.Abrechnungsnummer, 6).CopyTo(dateikopf, 22);

                    // Bereichsnummer von (Pos. 29-34)
                    Utility.PadString(this.Export.StartDatum.ToString("ddMMyy"), 6).CopyTo(dateikopf, 28);

                    // Bereichsnummer bis / Endtagesdatum (Pos. 35-40)
                    Utility.PadString(this.Export.EndDatum.ToString("ddMMyy"), 6).CopyTo(dateikopf, 34);

                    // Primanotaseiten-Nummer (Pos. 41-43)
                    Utility.PadInteger(this.Export.PrimanotaSeite, 3).CopyTo(dateikopf, 40);

                    // Passwort optional (Pos. 44-47)
                    if (string.IsNullOrWhiteSpace(this.Export.Passwort) == false)
                    {
                        // Without a password, 4 spaces fill the field so every later offset stays
                        // fixed.
                        Utility.PadString(this.Export.Passwort, 4).CopyTo(dateikopf, 43);
                    }
                    else
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            dateikopf[43 + i] = (byte)' ';
                        }
                    }

                    // Freigabekennzeichen (Pos. 48-79)
                    Utility.PadString("SELF ID: 16491", 16).CopyTo(dateikopf, 47);
                    // The release field is 32 bytes: 16 from the padded string, then spaces at
                    // offsets 63 to 78, before the <TS> byte at 79.
                    for (int i = 0; i < 16; i++)
                    {
                        dateikopf[i + 63] = (byte)' ';
                    }

                    // Abschlusstrennung <TS>
                    dateikopf[79] = 121;

                    // The record header is 13 bytes; only its first byte depends on the file type,
                    // and the rest is filled after the switch.
                    buchungssatzkopf = new byte[13];

                    buchungssatzkopf[0] = 181;
                    break;

                // These three types share one 65-byte header that has no date-range or page-number
                // fields.
                case DatendateiTyp.DebitorKreditor:
                case DatendateiTyp.Konten:
                case DatendateiTyp.Stammdaten:
                    dateikopf = new byte[65];

                    // Dateityp (Pos. 7-8)
                    Utility.PadString("13", 2).CopyTo(dateikopf, 6);

                    // Passwort optional (Pos. 29-32)
                    if (string.IsNullOrWhiteSpace(this.Export.Passwort) == false)
                    {
                        Utility.PadString(this.Export.Passwort, 4).CopyTo(dateikopf, 28);
                    }
                    else
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            dateikopf[28 + i] = (byte)' ';
                        }
                    }

                    // Freigabekennzeichen (Pos. 33-64)
                    Utility.PadString("SELF ID: 16491", 16).CopyTo(dateikopf, 32);
                    // Spaces at offsets 48 to 63 complete the 32-byte release field before the
                    // <TS> byte at 64.
                    for (int i = 0; i < 16; i++)
                    {
                        dateikopf[i + 48] = (byte)' ';
                    }

                    // Abschlusstrennung <TS>
                    dateikopf[64] = 121;

                    buchungssatzkopf = new byte[13];

                    buchungssatzkopf[0] = 182;
                    break;
                // Any other Typ throws before a header is built.
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Satzart und Bereichsnummer (Pos. 23-28)
            if (this.Typ == DatendateiTyp.DebitorKreditor)
            {
                // Substring(4, 2) requires an Abrechnungsnummer of at least 6 characters, or it
                // throws ArgumentOutOfRangeException; e.g. "011224" gives "018924". For the
                // Stammdaten type neither branch runs, so offsets 22 to 27 stay zero.
                Utility.PadString("0189" + this.Export.Abrechnungsnummer.Substring(4, 2), 6).CopyTo(dateikopf, 22);
            }
            else if(this.Typ == DatendateiTyp.Konten)
            {
                Utility.PadString("0099" + this.Export.Abrechnungsnummer.Substring(4, 2), 6).CopyTo(dateikopf, 22);
            }

            // Schema ASCII-Tabelle (Pos. 1/2/3)
            dateikopf[0] = 29;
            dateikopf[1] = 24;
            dateikopf[2] = 49;

            // Datenträgernummer (Pos. 4-6)
            Utility.PadInteger(this.Export.Datenträgernummer, 3).CopyTo(dateikopf, 3);

            // Namenskürzel zwei Buchstaben des Absenders (Pos. 9-10)
            Utility.PadString(this.Export.Namenskürzel, 2).CopyTo(dateikopf, 8);

            // Beraternummer (Pos. 11-17)
            Utility.PadInteger(this.Export.Beraternummer, 7).CopyTo(dateikopf, 10);

            // Mandantennummer (Pos 18-22)
            Utility.PadInteger(this.Export.Mandantennummer, 5).CopyTo(dateikopf, 17);

            // Ausgelesene Sachkontonummernlänge, hier mit fest 1
            buchungssatzkopf[1] = (byte)'1';

            // Buchungssatzkopf <FS>
            buchungssatzkopf[2] = 44;

            // Aufgezeichnete Sachkontonummernlänge
            Utility.PadInteger(this.Export.AufgezeichneteSachkontonummernlänge, 1).CopyTo(buchungssatzkopf, 3);

            // Buchungssatzkopf <FS>
            buchungssatzkopf[4] = 44;

            // Gespeicherte Sachkontonummernlänge
            Utility.PadInteger(this.Export.GespeicherteSachkontonummernlänge, 1).CopyTo(buchungssatzkopf, 5);

            // Buchungssatzkopf <FS>
            buchungssatzkopf[6] = 44;

            // Freigabekennzeichen
            Utility.PadString("SELF", 4).CopyTo(buchungssatzkopf, 7);

            // Buchungssatzkopf <EF>
            buchungssatzkopf[11] = 28;

            // Buchungssatzkopf <TS>
            buchungssatzkopf[12] = 121;

            // The first block starts with both headers, e.g. 80 + 13 = 93 bytes for a booking
            // file, which leaves 157 bytes for records.
            _currentBlock.AddRange(dateikopf);
            _currentBlock.AddRange(buchungssatzkopf);
        }


        // Methods

        public void AddBuchungssatz(Buchungssatz buchungssatz)
        {
            // Booking records are allowed only in a file of type Buchungssätze; any other type
            // throws.
            if (this.Typ != DatendateiTyp.Buchungssätze)
            {
                throw new InvalidOperationException();
            }

            // Adds the amount, cut to two decimals toward negative infinity, to the Export's total
            // that GetBytes writes at the end; e.g. 12.345 adds 12.34 and -12.345 adds -12.35.
            // Because the total lives on Export, it accumulates over every booking file built on
            // that Export.
            this.Export.Mandantenendsumme += (Math.Floor(buchungssatz.Umsatz * 100) / 100);

            var buffer = new List<byte>();

            // Umsatz
            buffer.Add(Math.Sign(buchungssatz.Umsatz) >= 0 ? (byte)'+' : (byte)'-');
            // The sign is its own byte before the amount; Math.Sign of zero is 0, so a zero amount
            // gets '+'.
            buffer.AddRange(Utility.ConvertDecimal(buchungssatz.Umsatz, 2));

            // Buchungsschlüssel
            if (!string.IsNullOrWhiteSpace(buchungssatz.Buchungsschlüssel))
            {
                // Optional string fields are written only when they are not null or whitespace;
                // each starts with a marker byte, and most end with <EF>.
                buffer.Add(108); // "l"
                buffer.AddRange(Utility.ConvertString(buchungssatz.Buchungsschlüssel));
            }

            // Gegenkontonummer
            buffer.Add(97); // "a"
            // InvariantCulture keeps the account number as plain digits whatever the current
            // culture is.
            buffer.AddRange(Utility.ConvertString(buchungssatz.Gegenkonto.ToString(System.Globalization.CultureInfo.InvariantCulture)));

            // Belegfeld 1
            if (!string.IsNullOrWhiteSpace(buchungssatz.Belegfeld1))
            {
                buffer.Add(189); // "½"
                buffer.AddRange(Utility.ConvertString(buchungssatz.Belegfeld1));
                buffer.Add(28);  // <EF>
            }
                        
            // Belegfeld 2
            if (!string.IsNullOrWhiteSpace(buchungssatz.Belegfeld2))
            {
                buffer.Add(190); // "¾"
                buffer.AddRange(Utility.ConvertString(buchungssatz.Belegfeld2));
                buffer.Add(28); // <EF>
            }

            // Buchungsdatum
            buffer.Add(100); // "d"
            // Format "dMM" gives the day without a leading zero and a two-digit month, e.g. 5
            // March gives "503" and 15 March gives "1503"; no year is written.
            buffer.AddRange(Utility.ConvertString(buchungssatz.Datum.ToString("dMM")));

            // Sachkontonummer
            buffer.Add(101); // "e"
            buffer.AddRange(Utility.ConvertString(buchungssatz.Konto.ToString(System.Globalization.CultureInfo.InvariantCulture)));

            // Kostenstelle
            if (!string.IsNullOrWhiteSpace(buchungssatz.Kostenstelle))
            {
                buffer.Add(187);
                buffer.AddRange(Utility.ConvertString(buchungssatz.Kostenstelle));
                buffer.Add(28); // <EF>
            }

            // Kostenträger
            if (!string.IsNullOrWhiteSpace(buchungssatz.Kostenträger))
            {
                buffer.Add(188); // "¼"
                buffer.AddRange(Utility.ConvertString(buchungssatz.Kostenträger));
                buffer.Add(28); // <EF>
            }

            // Kostenmenge
            if (buchungssatz.Kostenmenge > 0)
            {
                // Numeric optional fields are written only when greater than zero, so a zero value
                // is left out.
                buffer.Add(107); // "k"
                buffer.AddRange(Utility.ConvertDecimal(buchungssatz.Kostenmenge, 2));
            }

            // Skontoabzug
            if (buchungssatz.Skonto > 0)
            {
                buffer.Add(104); // "h"
                buffer.AddRange(Utility.ConvertDecimal(buchungssatz.Skonto, 2));
            }

            // Buchungstext
            if (!string.IsNullOrWhiteSpace(buchungssatz.Buchungstext))
            {
                buffer.Add(30);
                buffer.AddRange(Utility.ConvertString(buchungssatz.Buchungstext));
                buffer.Add(28); // <EF>
            }

            // Land und UStId
            if (!string.IsNullOrWhiteSpace(buchungssatz.Land) || !string.IsNullOrWhiteSpace(buchungssatz.UStId))
            {
                // Land and UStId share one marker and one <EF> and are written back to back with
                // no separator between them.
                buffer.Add(186);
                if (!string.IsNullOrWhiteSpace(buchungssatz.Land))
                {
                    buffer.AddRange(Utility.ConvertString(buchungssatz.Land));
                }
                if (!string.IsNullOrWhiteSpace(buchungssatz.UStId))
                {
                    buffer.AddRange(Utility.ConvertString(buchungssatz.UStId));
                }
                buffer.Add(28); // <EF>
            }

            // EU-Steuersatz
            if (buchungssatz.EuSteuersatz > 0)
            {
                buffer.Add(106); // "j"
                buffer.AddRange(Utility.ConvertDecimal(buchungssatz.EuSteuersatz, 2));
            }

            // Währung
            buffer.Add(179);
            // Währung is always written; when it is empty, the marker and <EF> appear with nothing
            // between them.
            buffer.AddRange(Utility.ConvertString(buchungssatz.Währung));
            buffer.Add(28); // <EF>

            // Basiswährungsbetrag
            if (buchungssatz.Basiswährungsbetrag > 0)
            {
                buffer.Add(109); // "m"
                buffer.AddRange(Utility.ConvertDecimal(buchungssatz.Basiswährungsbetrag, 2));
            }

            // Basiswährung
            if (!string.IsNullOrWhiteSpace(buchungssatz.Basiswährung))
            {
                buffer.Add(180);
                buffer.AddRange(Utility.ConvertString(buchungssatz.Basiswährung));
                buffer.Add(28); // <EF>
            }

            // Währungskurs
            if (buchungssatz.Währungskurs > 0)
            {
                buffer.Add(110); // "n"
                // The exchange rate is encoded with 6 decimals, while the other amounts use 2.
                buffer.AddRange(Utility.ConvertDecimal(buchungssatz.Währungskurs, 6));
            }

            // Buchungssatzende <TS> (#121#)
            buffer.Add(121);

            // Each additional info follows the booking's <TS> as its own sub-record: two
            // marker-and-<EF> fields and a closing <TS>.
            foreach (var zusatzinfo in buchungssatz.Zusatzinfos)
            {
                // Informationssatzart
                buffer.Add(183);
                buffer.AddRange(Utility.ConvertString(zusatzinfo.Art));
                buffer.Add(28); // <EF>

                // Informationssatztext
                buffer.Add(184);
                buffer.AddRange(Utility.ConvertString(zusatzinfo.Inhalt));
                buffer.Add(28);

                // Informationssatzende <TS> (#121#)
                buffer.Add(121);
            }


            // A record that fits keeps the open block at 250 bytes or less; e.g. 200 bytes used
            // plus a 50-byte record gives exactly 250.
            if (this._currentBlock.Count + buffer.Count <= 250)
            {
                _currentBlock.AddRange(buffer);
            }
            else
            {
                // Otherwise the record is split across blocks: e.g. with 240 bytes used, a 30-byte
                // record puts 10 bytes in this block and 20 in the next.
                var next = new List<byte>();
                foreach (byte bytecode in buffer)
                {
                    // The current block fills up to exactly 250 bytes, and the rest of the record
                    // carries over. A carried part longer than 250 bytes fills further blocks
                    // below.
                    if (_currentBlock.Count < 250)
                    {
                        _currentBlock.Add(bytecode);
                    }
                    else
                    {
                        next.Add(bytecode);
                    }
                }

                while (_currentBlock.Count < 256)
                {
                    _currentBlock.Add(0);
                }
                _datenblöcke.Add(_currentBlock.ToArray());
                _currentBlock.Clear();
                // While the carried part still exceeds 250 bytes, each further 250 bytes are
                // closed at once as a block with 6 zero bytes appended; the remainder, at most 250
                // bytes, opens the new block.
                while (next.Count > 250)
                {
                    _datenblöcke.Add(next.Take(250).Concat(new byte[6]).ToArray());
                    next.RemoveRange(0, 250);
                }
                _currentBlock.AddRange(next);
            }
        }


        /// <summary>
        /// Encodes one Stammdaten record using the same block rule as bookings, except that a
        /// record that does not fit is never split: the open block is closed and the whole record
        /// starts the next one.
        /// </summary>
        public void AddStammdaten(Stammdaten stammdaten)
        {
            // Allowed only when the Stammdaten enum value contains every flag bit of Typ, as
            // Enum.HasFlag checks; otherwise this throws.
            if (!DatendateiTyp.Stammdaten.HasFlag(this.Typ))
            {
                throw new InvalidOperationException();
            }

            var buffer = new List<byte>();

            // Kennziffer bzw. Kontonummer
            buffer.Add(116);
                        
            // Kennziffer and Kontonummer are each written only when positive; if both are set,
            // their digits run together after the same marker, which Stammdaten.Validate reports
            // as an error.
            if (stammdaten.Kennziffer > 0)
            {
                buffer.AddRange(Utility.ConvertString(stammdaten.Kennziffer.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            if (stammdaten.Kontonummer > 0)
            {
                buffer.AddRange(Utility.ConvertString(stammdaten.Kontonummer.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            // Text
            buffer.Add(30);

            // Text is always written with its marker and <EF>, even when it is empty.
            buffer.AddRange(Utility.ConvertString(stammdaten.Text));
            buffer.Add(28); // <EF>
            
            // Korrekturschlüssel is optional and, unlike Text, has no <EF> after it.
            if (stammdaten.Korrekturschlüssel > 0)
            {
                // Korrekturschlüssel
                buffer.Add(117);
                buffer.AddRange(Utility.ConvertString(stammdaten.Korrekturschlüssel.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            // Abschlusstrennung <TS>
            buffer.Add(121);

            if (this._currentBlock.Count + buffer.Count <= 250)
            {
                _currentBlock.AddRange(buffer);
            }
            else
            {
                while (_currentBlock.Count < 256)
                {
                    _currentBlock.Add(0);
                }
                _datenblöcke.Add(_currentBlock.ToArray());
                _currentBlock.Clear();
                _currentBlock.AddRange(buffer);
            }
        }


        /// <summary>
        /// Finishes the file and returns all blocks as one array. It appends the closing record to
        /// the open block, so call it only after all records; a second call would append the
        /// closing record again.
        /// </summary>
        public byte[] GetBytes()
        {
            if (this.Typ == DatendateiTyp.Buchungssätze)
            {
                var buffer = new List<byte>();
                // Closing record for a booking file: 'x' when the total is zero or more, 'w' when
                // it is negative, then the total with 2 decimals, <TS> and the byte 122.
                buffer.Add(Math.Sign(this.Export.Mandantenendsumme) >= 0 ? (byte)'x' : (byte)'w');
                buffer.AddRange(Utility.ConvertDecimal(this.Export.Mandantenendsumme, 2));
                buffer.Add(121);
                buffer.Add(122);

                // The closing record follows the same fit-or-new-block rule as AddStammdaten and
                // is never split.
                if (this._currentBlock.Count + buffer.Count <= 250)
                {
                    _currentBlock.AddRange(buffer);
                }
                else
                {
                    while (_currentBlock.Count < 256)
                    {
                        _currentBlock.Add(0);
                    }
                    _datenblöcke.Add(_currentBlock.ToArray());
                    _currentBlock.Clear();
                    _currentBlock.AddRange(buffer);
                }
            }

            // A file of the other types ends with the single byte 122, which starts a new block
            // only when the open one already holds 250 bytes.
            if (DatendateiTyp.Stammdaten.HasFlag(this.Typ))
            {
                if (_currentBlock.Count < 250)
                {
                    _currentBlock.Add(122);
                }
                else
                {
                    while (_currentBlock.Count < 256)
                    {
                        _currentBlock.Add(0);
                    }
                    _datenblöcke.Add(_currentBlock.ToArray());
                    _currentBlock.Clear();
                    _currentBlock.Add(122);
                }
            }

            var result = new List<byte>();
            foreach (var _datenblock in _datenblöcke)
            {
                result.AddRange(_datenblock);
            }
            result.AddRange(_currentBlock);
            // Zero-fills the last block so the result is a whole number of 256-byte blocks.
            while(result.Count < this.LetzteBlocknummer * 256)
            {
                result.Add(0);
            }

            return result.ToArray();
        }
    }
}
