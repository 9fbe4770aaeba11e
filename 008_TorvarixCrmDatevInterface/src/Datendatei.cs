/*
 * Builds one data file in memory as a sequence of 256-byte blocks. The constructor writes a
 * type-specific header and a short version record into the first block. Each AddBuchungssatz or
 * AddStammdaten call then encodes one record and appends it to the current block, moving to a new
 * block once 250 bytes would be exceeded; finished blocks are zero-padded to 256. GetBytes appends
 * the closing record, joins all blocks and pads the last one, so it belongs after the last Add
 * call. The shared Export object supplies header values, numbers the files and collects the
 * running amount total that the posting file's closing record reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torvarix.Crm.DatevInterface
{
    internal class Datendatei
    {
        /// <summary>
        /// Chosen once in the constructor; it fixes the header layout and which Add method is
        /// accepted.
        /// </summary>
        public DatendateiTyp Typ { get; private set; }

        /// <summary>
        /// Taken from the export's file counter at construction, so the first file of an export
        /// gets 1.
        /// </summary>
        public int DateiNummer{get;set;}
        public Export Export { get; private set; }
        /// <summary>
        /// Counts the finished blocks plus the one still being filled; GetBytes pads the output to
        /// this many times 256 bytes, e.g. 2 finished blocks give 3 and 768 bytes.
        /// </summary>
        public int LetzteBlocknummer
        {
            get { return this._datenblöcke.Count + 1; }
        }
        /// <summary>
        /// Set only in the constructor, to 1; nothing in this class changes it afterwards.
        /// </summary>
        public int LetztePrimanotaSeite { get; private set; }

        /// <summary>
        /// Finished blocks, each exactly 256 bytes long.
        /// </summary>
        private readonly List<byte[]> _datenblöcke = new List<byte[]>();
        /// <summary>
        /// Bytes of the block still being filled, not yet padded; the header and version record
        /// start here.
        /// </summary>
        private readonly List<byte> _currentBlock = new List<byte>();

        public Datendatei(Export export, DatendateiTyp typ)
        {
            this.Export = export;
            // The compound assignment increments the export's counter and stores the new value in
            // one step.
            this.DateiNummer = this.Export.AnzahlDatendateien += 1;
            this.LetztePrimanotaSeite = 1;
            this.Typ = typ;
            byte[] header;
            byte[] footer;
            switch (this.Typ)
            {
                case DatendateiTyp.Buchungssätze:
                    {
                        // Bytes not written below stay zero.
                        header = new byte[80];

                        // Satzart 11
                        Utility.PadString("11", 2).CopyTo(header, 6);

                        // Abrechnungsnummer
                        Utility.PadString(this.Export.Abrechnungsnummer, 6).CopyTo(header, 22);

                        // Von
                        Utility.PadString(this.Export.StartDatum.ToString("ddMMyy"), 6).CopyTo(header, 28);
                        // Bis
                        Utility.PadString(this.Export.EndDatum.ToString("ddMMyy"), 6).CopyTo(header, 34);

                        // Primanota Seite
                        Utility.PadInteger(this.Export.PrimanotaSeite, 3).CopyTo(header, 40);

                        // Passwort vergeben
                        if (!string.IsNullOrWhiteSpace(this.Export.Passwort))
                        {
                            // A password longer than four encoded bytes makes CopyTo throw; a
                            // shorter one is space-padded by PadString.
                            Utility.PadString(this.Export.Passwort, 4).CopyTo(header, 43);
                        }
                        else
                        {
                            // A password that is only whitespace also takes this branch and
                            // becomes four spaces.
                            for (var i = 0; i < 4; i++)
                                header[43 + i] = 0x20;
                        }

                        // Herstellerkennung
                        Utility.PadString("SELF ID: 16491", 16).CopyTo(header, 47);

                        // Zukunft mit SPACE initialisieren
                        for (var i = 0; i < 16; i++)
                            header[63 + i] = 0x20;

                        // Satzende
                        header[79] = 0x79;

                        // Only the first byte of the 13-byte version record depends on the type;
                        // the rest is filled after the switch.
                        footer = new byte[13];

                        // Satzschluss
                        footer[0] = 0xb5;
                        break;
                    }
                // The three master-data types share one 65-byte header layout.
                case DatendateiTyp.DebitorKreditor:
                case DatendateiTyp.Konten:
                case DatendateiTyp.Stammdaten:
                    {
                        header = new byte[65];

                        // Satzart 13
                        Utility.PadString("13", 2).CopyTo(header, 6);

                        // Passwort vergeben
                        if (!string.IsNullOrWhiteSpace(this.Export.Passwort))
                        {
                            Utility.PadString(this.Export.Passwort, 4).CopyTo(header, 28);
                        }
                        else
                        {
                            for (int i = 0; i < 4; i++)
                                header[28 + i] = 0x20;
                        }

                        // Herstellerkennung
                        Utility.PadString("SELF ID: 16491", 16).CopyTo(header, 32);

                        // Zukunft mit SPACE initialisieren
                        for (int i = 0; i < 16; i++)
                            header[48 + i] = 0x20;

                        // Satzende
                        header[64] = 0x79;

                        footer = new byte[13];

                        // Satzschluss
                        footer[0] = 0xb6;
                        break;
                    }
                default:
                    // Reached for Unknown and for flag combinations other than the listed ones,
                    // such as Buchungssätze together with Konten.
                    throw new ArgumentOutOfRangeException();
            }

            // Overwrites bytes 22 to 27 with a fixed prefix plus characters five and six of the
            // Abrechnungsnummer, e.g. "123456" gives "018956" here; an Abrechnungsnummer shorter
            // than six characters makes Substring throw. For the combined Stammdaten type these
            // bytes stay zero.
            if (this.Typ == DatendateiTyp.DebitorKreditor)
            {
                Utility.PadString("0189" + this.Export.Abrechnungsnummer.Substring(4, 2), 6).CopyTo(header, 22);
            }
            else if (this.Typ == DatendateiTyp.Konten)
            {
                Utility.PadString("0099" + this.Export.Abrechnungsnummer.Substring(4, 2), 6).CopyTo(header, 22);
            }

            // Progr.-Kennz.
            header[0] = 0x1d;

            // Versionsnummer ASCII-DFÜ.
            header[1] = 0x18;

            // Formatkennzeichen Datenkopf
            header[2] = 0x31;

            // Datenträgernummer
            Utility.PadInteger(this.Export.Datenträgernummer, 3).CopyTo(header, 3);

            // Namenskürzel
            Utility.PadString(this.Export.Namenskürzel, 2).CopyTo(header, 8);

            // Beraternummer
            Utility.PadInteger(this.Export.Beraternummer, 7).CopyTo(header, 10);

            // Mandantennummer
            Utility.PadInteger(this.Export.Mandantennummer, 5).CopyTo(header, 17);

            // Prog. Versionsnummer
            footer[1] = 0x31;
            footer[2] = 0x2c;
            // Each account number length is written as one digit, e.g. 4 becomes the single byte
            // for "4".
            Utility.PadInteger(this.Export.AufgezeichneteSachkontonummernlänge, 1).CopyTo(footer, 3);
            footer[4] = 0x2c;
            Utility.PadInteger(this.Export.GespeicherteSachkontonummernlänge, 1).CopyTo(footer, 5);
            footer[6] = 0x2c;
            Utility.PadString("SELF", 4).CopyTo(footer, 7);
            footer[11] = 0x1c;
            footer[12] = 0x79;

            // The version record directly follows the header in the first block, before any
            // record.
            this._currentBlock.AddRange(header);
            this._currentBlock.AddRange(footer);
        }

        /// <summary>
        /// Encodes one posting as a run of fields, each starting with a tag byte; optional fields
        /// are skipped when empty or not positive, and free-text fields end with the 0x1c byte
        /// while numeric ones do not. Throws for any file type other than postings.
        /// </summary>
        public void AddBuchungssatz(Buchungssatz buchungssatz)
        {
            if (this.Typ != DatendateiTyp.Buchungssätze)
            {
                throw new InvalidOperationException();
            }
            // The total is cut to two decimals before adding, e.g. 10.567 becomes 10.56; it
            // accumulates on the shared Export, not per file.
            this.Export.Mandantenendsumme += Math.Floor(buchungssatz.Umsatz * 100) / 100;
            var buchungssätze = new List<byte>();

            // Zero takes the same sign byte as a positive amount; the magnitude that follows
            // carries no sign.
            if (Math.Sign(buchungssatz.Umsatz) >= 0)
            {
                buchungssätze.Add(0x2b);
            }
            else
            {
                buchungssätze.Add(0x2d);
            }
            // Written as a whole number of cents, e.g. 19.99 becomes "1999".
            buchungssätze.AddRange(Utility.ConvertDecimal(buchungssatz.Umsatz, 2));

            if (!string.IsNullOrWhiteSpace(buchungssatz.Buchungsschlüssel))
            {
                buchungssätze.Add(0x6c);
                buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Buchungsschlüssel));
            }
            buchungssätze.Add(0x61);
            buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Gegenkonto.ToString(CultureInfo.InvariantCulture)));
            if (!string.IsNullOrWhiteSpace(buchungssatz.Belegfeld1))
            {
                buchungssätze.Add(0xbd);
                buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Belegfeld1));
                buchungssätze.Add(0x1c);
            }
            if (!string.IsNullOrWhiteSpace(buchungssatz.Belegfeld2))
            {
                buchungssätze.Add(0xbe);
                buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Belegfeld2));
                buchungssätze.Add(0x1c);
            }
            buchungssätze.Add(0x64);
            // The day has no leading zero and the month has two digits, so 5 March gives "503" and
            // 15 March gives "1503".
            buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Datum.ToString("dMM")));
            buchungssätze.Add(0x65);
            buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Konto.ToString(CultureInfo.InvariantCulture)));
            if (!string.IsNullOrWhiteSpace(buchungssatz.Kostenstelle))
            {
                buchungssätze.Add(0xbb);
                buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Kostenstelle));
                buchungssätze.Add(0x1c);
            }

            if (!string.IsNullOrWhiteSpace(buchungssatz.Kostenträger))
            {
                buchungssätze.Add(0xbc);
                buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Kostenträger));
                buchungssätze.Add(0x1c);
            }
            // Zero and negative quantities, discounts, rates and amounts are left out entirely,
            // here and below.
            if (buchungssatz.Kostenmenge > 0)
            {
                buchungssätze.Add(0x6b);
                buchungssätze.AddRange(Utility.ConvertDecimal(buchungssatz.Kostenmenge, 2));
            }
            if (buchungssatz.Skonto > 0)
            {
                buchungssätze.Add(0x68);
                buchungssätze.AddRange(Utility.ConvertDecimal(buchungssatz.Skonto, 2));
            }
            if (!string.IsNullOrWhiteSpace(buchungssatz.Buchungstext))
            {
                buchungssätze.Add(0x1e);
                buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Buchungstext));
                buchungssätze.Add(0x1c);
            }
            // Country and VAT ID share one tag and are written back to back without a separator,
            // e.g. "DE" and "123" give "DE123".
            if (!string.IsNullOrWhiteSpace(buchungssatz.Land) || !string.IsNullOrWhiteSpace(buchungssatz.UStId))
            {
                buchungssätze.Add(0xba);
                if (!string.IsNullOrWhiteSpace(buchungssatz.Land))
                {
                    buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Land));
                }
                if (!string.IsNullOrWhiteSpace(buchungssatz.UStId))
                {
                    buchungssätze.AddRange(Utility.ConvertString(buchungssatz.UStId));
                }
                buchungssätze.Add(0x1c);
            }
            if (buchungssatz.EuSteuersatz > 0)
            {
                buchungssätze.Add(0x6a);
                buchungssätze.AddRange(Utility.ConvertDecimal(buchungssatz.EuSteuersatz, 2));
            }
            // The currency field is always written; a null Währung makes the encoding call throw.
            buchungssätze.Add(0xb3);
            buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Währung));
            buchungssätze.Add(0x1c);
            if (buchungssatz.Basiswährungsbetrag > 0)
            {
                buchungssätze.Add(0x6d);
                buchungssätze.AddRange(Utility.ConvertDecimal(buchungssatz.Basiswährungsbetrag, 2));
            }
            if (!string.IsNullOrWhiteSpace(buchungssatz.Basiswährung))
            {
                buchungssätze.Add(0xb4);
                buchungssätze.AddRange(Utility.ConvertString(buchungssatz.Basiswährung));
                buchungssätze.Add(0x1c);
            }
            if (buchungssatz.Währungskurs > 0)
            {
                buchungssätze.Add(0x6e);
                // The exchange rate keeps six decimals, e.g. 1.0835 becomes "1083500".
                buchungssätze.AddRange(Utility.ConvertDecimal(buchungssatz.Währungskurs, 6));
            }
            // Ends the main record; each additional info follows as its own small record ending
            // with the same byte.
            buchungssätze.Add(0x79);
            foreach (var zusatzinfo in buchungssatz.Zusatzinfos)
            {
                buchungssätze.Add(0xb7);
                buchungssätze.AddRange(Utility.ConvertString(zusatzinfo.Art));
                buchungssätze.Add(0x1c);
                buchungssätze.Add(0xb8);
                buchungssätze.AddRange(Utility.ConvertString(zusatzinfo.Inhalt));
                buchungssätze.Add(0x1c);
                buchungssätze.Add(0x79);
            }
            // Keeping the filled part at or below 250 bytes leaves at least six zero bytes of
            // padding in every block.
            if (this._currentBlock.Count + buchungssätze.Count <= 250)
            {
                this._currentBlock.AddRange(buchungssätze);
            }
            else
            {
                // Start new block
                var blocksplit = new List<byte>();
                // A posting that does not fit is split: bytes fill the block up to 250 and the
                // rest starts the next block, after as many full blocks as it fills.
                foreach (var b in buchungssätze)
                {
                    if (this._currentBlock.Count < 250)
                    {
                        this._currentBlock.Add(b);
                    }
                    else
                    {
                        blocksplit.Add(b);
                    }
                }
                // Example: with 240 bytes in the block and a 30-byte posting, 10 bytes go in, the
                // block is padded to 256, and 20 bytes start the next block.
                while (this._currentBlock.Count < 256)
                {
                    this._currentBlock.Add(0x00);
                }
                this._datenblöcke.Add(this._currentBlock.ToArray());
                this._currentBlock.Clear();
                // Each full 250-byte slice of the remainder becomes a finished block plus six zero
                // bytes, e.g. 600 leftover bytes give two blocks and leave 100 in the current
                // block.
                while (blocksplit.Count > 250)
                {
                    this._datenblöcke.Add(blocksplit.Take(250).Concat(new byte[6]).ToArray());
                    blocksplit.RemoveRange(0, 250);
                }
                this._currentBlock.AddRange(blocksplit);
            }
        }

        /// <summary>
        /// Accepts a single master-data record as tagged fields, appended to the current block.
        /// </summary>
        public void AddStammdaten(Stammdaten stammdaten)
        {

            // HasFlag passes when every bit of Typ is inside the combined Stammdaten value, so
            // DebitorKreditor, Konten and Stammdaten pass and Buchungssätze fails.
            if (!DatendateiTyp.Stammdaten.HasFlag(this.Typ))
            {
                throw new InvalidOperationException();
            }
            var buchungssätze = new List<byte>();

            buchungssätze.Add(0x74);
            // Both numbers, when positive, follow the tag with no separator, e.g. 1 and 4711 give
            // "14711".
            if (stammdaten.Kennziffer > 0)
            {
                buchungssätze.AddRange(Utility.ConvertString(stammdaten.Kennziffer.ToString(CultureInfo.InvariantCulture)));
            }
            if (stammdaten.Kontonummer > 0)
            {
                buchungssätze.AddRange(Utility.ConvertString(stammdaten.Kontonummer.ToString(CultureInfo.InvariantCulture)));
            }
            buchungssätze.Add(0x1e);
            buchungssätze.AddRange(Utility.ConvertString(stammdaten.Text));
            buchungssätze.Add(0x1c);
            if (stammdaten.Korrekturschlüssel > 0)
            {
                buchungssätze.Add(0x75);
                buchungssätze.AddRange(Utility.ConvertString(stammdaten.Korrekturschlüssel.ToString(CultureInfo.InvariantCulture)));
            }
            buchungssätze.Add(0x79);
            // Unlike postings, a record that does not fit is moved whole into the next block
            // rather than split.
            if (this._currentBlock.Count + buchungssätze.Count <= 250)
            {
                this._currentBlock.AddRange(buchungssätze);
            }
            else
            {
                // Start new block
                while (this._currentBlock.Count < 256)
                {
                    this._currentBlock.Add(0x00);
                }
                this._datenblöcke.Add(this._currentBlock.ToArray());
                this._currentBlock.Clear();
                this._currentBlock.AddRange(buchungssätze);
            }

        }

        /// <summary>
        /// Returns the complete file; each call appends the closing record again, so it is the last
        /// call on an instance.
        /// </summary>
        public byte[] GetBytes()
        {
            if (this.Typ == DatendateiTyp.Buchungssätze)
            {
                // Mandantenendsummensatz
                var summensatz = new List<byte>();
                // The sign of the accumulated total picks one of two record tags, with zero
                // treated as positive.
                if (Math.Sign(this.Export.Mandantenendsumme) >= 0)
                {
                    summensatz.Add(0x78);
                }
                else
                {
                    summensatz.Add(0x77);
                }
                summensatz.AddRange(Utility.ConvertDecimal(this.Export.Mandantenendsumme, 2));
                summensatz.Add(0x79);
                // This final byte is also what ends a master-data file below.
                summensatz.Add(0x7a);

                // The closing record is kept whole, moving to a fresh block if it would push this
                // one past 250 bytes.
                if (this._currentBlock.Count + summensatz.Count <= 250)
                {
                    this._currentBlock.AddRange(summensatz);
                }
                else
                {
                    // Start new block
                    while (this._currentBlock.Count < 256)
                    {
                        this._currentBlock.Add(0x00);
                    }
                    this._datenblöcke.Add(this._currentBlock.ToArray());
                    this._currentBlock.Clear();
                    this._currentBlock.AddRange(summensatz);
                }

            }

            if (DatendateiTyp.Stammdaten.HasFlag(this.Typ))
            {
                // A nearly full block is finished first so the closing byte starts a block of its
                // own.
                if (this._currentBlock.Count >= 250)
                {
                    while (this._currentBlock.Count < 256)
                    {
                        this._currentBlock.Add(0x00);
                    }
                    this._datenblöcke.Add(this._currentBlock.ToArray());
                    this._currentBlock.Clear();
                    this._currentBlock.Add(0x7a);
                }
                else
                {
                    this._currentBlock.Add(0x7a);
                }
            }

            var record = new List<byte>();
            foreach (var datenblock in this._datenblöcke)
            {
                record.AddRange(datenblock);
            }
            record.AddRange(this._currentBlock);
            // Pads only the last block, since finished blocks are already 256 bytes; e.g. one
            // finished block and 40 current bytes pad to 512.
            while (record.Count < this.LetzteBlocknummer * 256)
            {
                record.Add(0x00);
            }
            return record.ToArray();
        }

    }
}
