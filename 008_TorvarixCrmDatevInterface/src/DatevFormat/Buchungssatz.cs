/*
 * Models one DATEV booking row. Each public property carries DatevField attributes giving its
 * column index, header, field type, length and, where relevant, decimal places or date format. All
 * but three properties also carry a DatevQuery attribute naming a DatevAttributeType. Construction
 * with a query and an entity runs Update, which delegates to the DatevRecord base and then sets
 * the two class-typed code properties by parsing their text values. The two list properties spread
 * their items across runs of alternating column pairs instead of one column each.
 */
using System;
using System.Collections.Generic;
using Torvarix.Crm.DatevInterface.DatevOnline;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    // ReSharper disable once IdentifierTypo
    /// <summary>
    /// https://apps.datev.de/help-center/documents/1000019
    /// </summary>
    public sealed class Buchungssatz : DatevRecord
    {
        /// <summary>
        /// Two attributes map this one signed amount onto two columns: index 1 takes the absolute
        /// value with two decimals, and index 2 takes the debit/credit sign. Callers set a positive
        /// or negative amount here; there is no separate sign property. For example, -150.25 gives
        /// 150.25 in column 1, and its sign decides column 2.
        /// </summary>
        [DatevField(Index = 1, Header = "Umsatz (ohne Soll-/Haben - Kennzeichen)", DatevFieldType = DatevFieldType.AbsoluteValue, DecimalPlaces = 2,
            Length = 10, Required = true)]
        [DatevField(Index = 2, Header = "Soll-/Haben-Kennzeichen", DatevFieldType = DatevFieldType.Sign, Length = 1, Required = true)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Umsatz)]
        public decimal Umsatz { get; set; }

        /// <summary>
        /// Three-character currency code for Umsatz. It is optional, unlike the Required amount,
        /// the two accounts and the document date.
        /// </summary>
        [DatevField(Index = 3, Header = "WKZ Umsatz", DatevFieldType = DatevFieldType.Text, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Umsatz_WKZ)]
        public string WkzUmsatz { get; set; }

        /// <summary>
        /// Nullable like the other optional numeric fields, so a value that was never set stays
        /// distinguishable from zero.
        /// </summary>
        [DatevField(Index = 4, Header = "Kurs", DatevFieldType = DatevFieldType.Number, DecimalPlaces = 6, Length = 4)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Kurs)]
        public decimal? Kurs { get; set; }

        [DatevField(Index = 5, Header = "Basisumsatz", DatevFieldType = DatevFieldType.Number, DecimalPlaces = 2, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Basis_Umsatz)]
        public decimal? Basisumsatz { get; set; }

        [DatevField(Index = 6, Header = "WKZ Basisumsatz", DatevFieldType = DatevFieldType.Text, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Basis_Umsatz_WKZ)]
        public string WkzBasisumsatz { get; set; }

        /// <summary>
        /// Konto and Gegenkonto are non-nullable ints marked Required, so a record whose values
        /// were never set holds 0 in both rather than null.
        /// </summary>
        [DatevField(Index = 7, Header = "Konto", DatevFieldType = DatevFieldType.Number, DecimalPlaces = 0, Length = 9, Required = true)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Konto)]
        public int Konto { get; set; }
        
        [DatevField(Index = 8, Header = "Gegenkonto (ohne BU - Schlüssel)", DatevFieldType = DatevFieldType.Number, DecimalPlaces = 0,
            Length = 9, Required = true)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Gegenkonto)]
        public int Gegenkonto { get; set; }

        /// <summary>
        /// The BU key is text of at most two characters, kept apart from Gegenkonto, whose header
        /// excludes it.
        /// </summary>
        [DatevField(Index = 9, Header = "BU-Schlüssel", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_BU_Schlüssel)]
        public string BuSchlüssel { get; set; }

        /// <summary>
        /// This date has no year. With the ddMM format, 5 March becomes "0503", which exactly fills
        /// the four-character length.
        /// </summary>
        [DatevField(Index = 10, Header = "Belegdatum", DatevFieldType = DatevFieldType.Date, Length = 4, DateFormat = "ddMM", Required = true)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Belegdatum)]
        public DateTime Belegdatum { get; set; }

        [DatevField(Index = 11, Header = "Belegfeld 1", DatevFieldType = DatevFieldType.Text, Length = 12)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Belegfeld1)]
        public string Belegfeld1 { get; set; }

        [DatevField(Index = 12, Header = "Belegfeld 2", DatevFieldType = DatevFieldType.Text, Length = 12)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Belegfeld2)]
        public string Belegfeld2 { get; set; }

        [DatevField(Index = 13, Header = "Skonto", DatevFieldType = DatevFieldType.Number, DecimalPlaces = 2, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Skonto)]
        public decimal? Skonto { get; set; }

        [DatevField(Index = 14, Header = "Buchungstext", DatevFieldType = DatevFieldType.Text, Length = 60)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Buchungstext)]
        public string Buchungstext { get; set; }

        /// <summary>
        /// A boolean declared as a one-digit Number column. It is nullable, so an unset lock
        /// differs from an explicit false.
        /// </summary>
        [DatevField(Index = 15, Header = "Postensperre", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Postensperre)]
        public bool? Postensperre { get; set; }

        [DatevField(Index = 16, Header = "Diverse Adressnummer", DatevFieldType = DatevFieldType.Text, Length = 9)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Diverse_Adressnummer)]
        public string DiverseAdressnummer { get; set; }

        [DatevField(Index = 17, Header = "Geschäftspartnerbank", DatevFieldType = DatevFieldType.Number, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Geschäftspartnerbank)]
        public int? Geschäftspartnerbank { get; set; }

        /// <summary>
        /// Nullable enum declared as a two-digit Number column; null means no value was supplied.
        /// </summary>
        [DatevField(Index = 18, Header = "Sachverhalt", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Sachverhalt)]
        public Sachverhalt? Sachverhalt { get; set; }

        [DatevField(Index = 19, Header = "Zinssperre", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Zinssperre)]
        public bool? Zinssperre { get; set; }

        [DatevField(Index = 20, Header = "Beleglink", DatevFieldType = DatevFieldType.Text, Length = 210)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Beleglink)]
        public string Beleglink { get; set; }

        /// <summary>
        /// Beleginfo occupies columns 21 to 36. SubItemStep 2 interleaves Art and Inhalt, so item k
        /// (counting from 0) has Art at 21 + 2k and Inhalt at 22 + 2k. With SubItemCount 8, the
        /// last item sits at 35 and 36, which is why the next field starts at 37.
        /// </summary>
        [DatevField(Index = 21, Header = "Beleginfo – Art ", DatevFieldType = DatevFieldType.Text, Length = 20, SubItemType = typeof(Zusatzinformation),
            SubItemCount = 8, SubItemMemberName = "Art", SubItemStep = 2)]
        [DatevField(Index = 22, Header = "Beleginfo – Inhalt ", DatevFieldType = DatevFieldType.Text, Length = 210, SubItemType = typeof(Zusatzinformation),
            SubItemCount = 8, SubItemMemberName = "Inhalt", SubItemStep = 2)]
        public List<Zusatzinformation> Beleginfo { get; set; }

        /// <summary>
        /// KOST1 and KOST2 are separate eight-character text columns at 37 and 38, directly after
        /// the Beleginfo block.
        /// </summary>
        [DatevField(Index = 37, Header = "KOST1 – Kostenstelle", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_KOST1)]
        public string Kost1 { get; set; }

        [DatevField(Index = 38, Header = "KOST2 – Kostenstelle", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_KOST2)]
        public string Kost2 { get; set; }

        [DatevField(Index = 39, Header = "KOST-Menge", DatevFieldType = DatevFieldType.Number, Length = 9, DecimalPlaces = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Kost_Menge)]
        public decimal? KostMenge { get; set; }

        [DatevField(Index = 40, Header = "EU-Mitgliedstaat u.USt - IdNr.", DatevFieldType = DatevFieldType.Text, Length = 15)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_EU_Land_uund_UStID)]
        public string EuUStIdNr { get; set; }

        [DatevField(Index = 41, Header = "EU-Steuersatz", DatevFieldType = DatevFieldType.Number, Length = 2, DecimalPlaces = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_EU_Steuersatz)]
        public decimal? EuSteuersatz { get; set; }

        /// <summary>
        /// A reference type with no nullable marker. Update sets it through Versteuerungsart.Parse
        /// from the record's text value, and it is declared as a one-character Text column.
        /// </summary>
        [DatevField(Index = 42, Header = "Abw. Versteuerungsart", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Abw_Versteuerungsart)]
        public Versteuerungsart AbwVersteuerungsart { get; set; }

        /// <summary>
        /// SachverhaltLl and SachverhaltLlAnzahlungen share the SachverhaltLL enum; the latter is
        /// the advance-payment column at index 99.
        /// </summary>
        [DatevField(Index = 43, Header = "Sachverhalt L+L", DatevFieldType = DatevFieldType.Number, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Sachverhalt_LL)]
        public SachverhaltLL? SachverhaltLl { get; set; }

        [DatevField(Index = 44, Header = "Funktionsergänzung L+L", DatevFieldType = DatevFieldType.Number, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Funktionsergänzung_LL)]
        public decimal? FunktionsergänzungLl { get; set; }

        [DatevField(Index = 45, Header = "BU 49 Hauptfunktionstyp", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_BU49_Hauptfunktionstyp)]
        public int? Bu49Hauptfunktionstyp { get; set; }

        [DatevField(Index = 46, Header = "BU 49 Hauptfunktionsnummer", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_BU49_Hauptfunktionsnummer)]
        public int? Bu49Hauptfunktionsnummer { get; set; }

        [DatevField(Index = 47, Header = "BU 49 Funktionsergänzung", DatevFieldType = DatevFieldType.Number, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_BU49_Funktionsergänzung)]
        public int? Bu49Funktionsergänzung { get; set; }

        /// <summary>
        /// Same layout as Beleginfo but with 20 pairs: Art at 48 + 2k and Inhalt at 49 + 2k for k
        /// from 0 to 19. The last pair ends at 86 and 87, so Stück follows at 88.
        /// </summary>
        [DatevField(Index = 48, Header = "Zusatzinformation – Art ", DatevFieldType = DatevFieldType.Text, Length = 20, SubItemType = typeof(Zusatzinformation),
            SubItemCount = 20, SubItemMemberName = "Art", SubItemStep = 2)]
        [DatevField(Index = 49, Header = "Zusatzinformation – Inhalt ", DatevFieldType = DatevFieldType.Text, Length = 210, SubItemType = typeof(Zusatzinformation),
            SubItemCount = 20, SubItemMemberName = "Inhalt", SubItemStep = 2)]
        public List<Zusatzinformation> Zusatzinformationen { get; set; }

        /// <summary>
        /// Columns resume at 88 after the Zusatzinformation block and run without gaps up to 102.
        /// </summary>
        [DatevField(Index = 88, Header = "Stück", DatevFieldType = DatevFieldType.Number, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Stück)]
        public int? Stück { get; set; }

        [DatevField(Index = 89, Header = "Gewicht", DatevFieldType = DatevFieldType.Number, Length = 8, DecimalPlaces = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Gewicht)]
        public decimal? Gewicht { get; set; }

        [DatevField(Index = 90, Header = "Zahlweise", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Zahlweise)]
        public Zahlweise? Zahlweise { get; set; }

        [DatevField(Index = 91, Header = "Forderungsart", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Forderungsart)]
        public string Forderungsart { get; set; }

        [DatevField(Index = 92, Header = "Veranlagungsjahr", DatevFieldType = DatevFieldType.Number, Length = 4)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Veranlagungsjahr)]
        public int? Veranlagungsjahr { get; set; }

        /// <summary>
        /// Unlike Belegdatum, this date carries the year: ddMMyyyy fills all eight characters, with
        /// day and month first.
        /// </summary>
        [DatevField(Index = 93, Header = "Zugeordnete Fälligkeit", DatevFieldType = DatevFieldType.Date, DateFormat = "ddMMyyyy", Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Zugeordnete_Fälligkeit)]
        public DateTime? ZugeordneteFälligkeit { get; set; }

        [DatevField(Index = 94, Header = "Skontotyp", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Skontotyp)]
        public Skontotyp? Skontotyp { get; set; }

        [DatevField(Index = 95, Header = "Auftragsnummer", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Auftragsnummer)]
        public string Auftragsnummer { get; set; }

        /// <summary>
        /// Class-typed, and set in Update through BuchungsSatzTyp.Parse. It stays null for any text
        /// other than the seven known codes, and its two-character length matches those codes.
        /// </summary>
        [DatevField(Index = 96, Header = "Buchungstyp", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Buchungstyp)]
        public BuchungsSatzTyp Buchungstyp { get; set; }

        /// <summary>
        /// The advance-payment fields from 97 to 101 mirror the regular tax and L+L fields, each
        /// with its own DatevAttributeType.
        /// </summary>
        [DatevField(Index = 97, Header = "USt-Schlüssel (Anzahlungen)", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Anzahlungen_Ust_Schlüssel)]
        public int? UStSchlüsselAnzahlungen { get; set; }

        [DatevField(Index = 98, Header = "EU-Mitgliedstaat (Anzahlungen)", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Anzahlungen_EU_Land)]
        public string EuMitgliedstaatAnzahlungen { get; set; }

        [DatevField(Index = 99, Header = "Sachverhalt L+L (Anzahlungen)", DatevFieldType = DatevFieldType.Number, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Anzahlungen_Sachverhalt_LL)]
        public SachverhaltLL? SachverhaltLlAnzahlungen { get; set; }

        [DatevField(Index = 100, Header = "EU-Steuersatz (Anzahlungen)", DatevFieldType = DatevFieldType.Number, Length = 2, DecimalPlaces = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Anzahlungen_EU_Steuersatz)]
        public decimal? EuSteuersatzAnzahlungen { get; set; }

        [DatevField(Index = 101, Header = "Erlöskonto (Anzahlungen)", DatevFieldType = DatevFieldType.Number, Length = 9)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Anzahlungen_Erlöskonto)]
        public int? ErlöskontoAnzahlungen { get; set; }

        [DatevField(Index = 102, Header = "Herkunft-Kz", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Herkunft_Kz)]
        public string HerkunftKz { get; set; }

        /// <summary>
        /// A getter-only expression returning string.Empty, with no DatevQuery attribute. Column
        /// 103 is therefore never filled from the record and cannot be assigned.
        /// </summary>
        [DatevField(Index = 103, Header = "Buchungs GUID", DatevFieldType = DatevFieldType.Text, Length = 36)]
        public string BuchungsGuid => string.Empty;

        /// <summary>
        /// Column order continues at 104 directly after the GUID, so removing the GUID property
        /// would leave a gap at 103.
        /// </summary>
        [DatevField(Index = 104, Header = "KOST-Datum", DatevFieldType = DatevFieldType.Date, DateFormat = "ddMMyyyy", Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_KOST_Datum)]
        public DateTime? KostDatum { get; set; }

        [DatevField(Index = 105, Header = "SEPAMandatsreferenz", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Mandatsreferenz)]
        public string SepaMandatsreferenz { get; set; }

        [DatevField(Index = 106, Header = "Skontosperre", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Skontosperre)]
        public bool? Skontosperre { get; set; }

        [DatevField(Index = 107, Header = "Gesellschaftername", DatevFieldType = DatevFieldType.Text, Length = 76)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Gesellschaftername)]
        public string Gesellschaftername { get; set; }

        [DatevField(Index = 108, Header = "Beteiligtennummer", DatevFieldType = DatevFieldType.Number, Length = 4)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Beteiligtennummer)]
        public int? Beteiligtennummer { get; set; }

        [DatevField(Index = 109, Header = "Identifikationsnummer", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Identifikationsnummer)]
        public string Identifikationsnummer { get; set; }

        [DatevField(Index = 110, Header = "Zeichnernummer", DatevFieldType = DatevFieldType.Text, Length = 20)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Zeichnernummer)]
        public string Zeichnernummer { get; set; }

        [DatevField(Index = 111, Header = "Postensperre bis", DatevFieldType = DatevFieldType.Date, DateFormat = "ddMMyyyy", Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Postensperre_bis)]
        public DateTime? PostensperreBis { get; set; }

        [DatevField(Index = 112, Header = "Bezeichnung SoBil - Sachverhalt", DatevFieldType = DatevFieldType.Text, Length = 20)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Bezeichnung_SoBil_Sachverhalt)]
        public string BezeichnungSoBilSachverhalt { get; set; }

        [DatevField(Index = 113, Header = "Kennzeichen SoBil - Buchung", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Kennzeichen_SoBil_Buchung)]
        public int? KennzeichenSoBilBuchung { get; set; }

        /// <summary>
        /// Festschreibung, like Postensperre, Zinssperre and Skontosperre, is a nullable bool
        /// declared as a one-digit Number column.
        /// </summary>
        [DatevField(Index = 114, Header = "Festschreibung", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Festschreibung)]
        public bool? Festschreibung { get; set; }

        [DatevField(Index = 115, Header = "Leistungsdatum", DatevFieldType = DatevFieldType.Date, DateFormat = "ddMMyyyy", Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Leistungsdatum)]
        public DateTime? Leistungsdatum { get; set; }

        /// <summary>
        /// Index 116 is the highest column mapped in this class.
        /// </summary>
        [DatevField(Index = 116, Header = "Datum Zuord. Steuerperiode", DatevFieldType = DatevFieldType.Date, DateFormat = "ddMMyyyy", Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Buchungssatz_Datum_Zuord_Steuerperiode)]
        public DateTime? DatumZuordSteuerperiode { get; set; }

        /// <summary>
        /// Starts both sub-item lists empty, so code can add Zusatzinformation items straight away
        /// without a null check.
        /// </summary>
        public Buchungssatz(Tools tools) : base(tools)
        {
            Beleginfo = new List<Zusatzinformation>();
            Zusatzinformationen = new List<Zusatzinformation>();
        }

        /// <summary>
        /// Chains to the tools constructor first, so both lists exist before Update reads values
        /// from the record.
        /// </summary>
        public Buchungssatz(DatevQuery datevQuery, Entity record, Tools tools) : this(tools)
        {
            Tools.Trace("Buchungssatz.ctor - Start");
            Update(datevQuery, record);
        }

        /// <summary>
        /// Public override, so an existing instance can be refreshed from another entity with the
        /// same query. The base update runs before the two parsed properties are set.
        /// </summary>
        public override void Update(DatevQuery datevQuery, Entity record)
        {
            base.Update(datevQuery, record);
            
            // These assignments come after base.Update, so they overwrite whatever the base step
            // left in both properties. Each reads the text for its attribute type from the record
            // and converts it with that type's Parse.
            AbwVersteuerungsart =
                Versteuerungsart.Parse(datevQuery.GetTextValue(DatevAttributeType.Buchungssatz_Abw_Versteuerungsart, record));
            // A missing or unknown code yields null here, because BuchungsSatzTyp.Parse returns
            // null for anything outside its seven cases.
            Buchungstyp = BuchungsSatzTyp.Parse(datevQuery.GetTextValue(DatevAttributeType.Buchungssatz_Buchungstyp, record));
        }
    }
}
