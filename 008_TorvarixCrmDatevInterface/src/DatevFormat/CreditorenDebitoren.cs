/*
 * Holds one debtor or creditor master-data row for a DATEV export and fills it from a CRM entity.
 * Each public property carries two attributes. DatevField gives its column position (Index 1 up to
 * 243), header text, field type, maximum length and, for date columns, the format "ddMMyyyy".
 * DatevQuery names the DatevAttributeType that the property is tied to. The tools-only constructor
 * leaves every property at its default: null for strings and nullable values, and 0 for the
 * non-nullable Konto. The entity-based constructor first chains to it, then hands the query data
 * and the entity to the inherited Update.
 */
using System;
using Torvarix.Crm.DatevInterface.DatevOnline;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    /// <summary>
    ///     Debitoren- oder Kreditoren-Stammdaten. Gemäß der Vorgaben der DATEV.
    /// </summary>
    public sealed class CreditorenDebitoren : DatevRecord
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="CreditorenDebitoren" /> class.
        /// </summary>
        /// <param name="tools">Werkzeuge.</param>
        public CreditorenDebitoren(Tools tools): base(tools)
        {
            
        }

        /// <summary>
        ///     Erzeugt ein Objekt anhand eines CRM-Datensatzes.
        /// </summary>
        /// <param name="datevQuery">DATEV-Abfragedaten.</param>
        /// <param name="record">Datensatz</param>
        /// <param name="tools">Werkzeuge.</param>
        public CreditorenDebitoren(DatevQuery datevQuery, Entity record, Tools tools) : this(tools)
        {
            // The chained this(tools) call has already run and passed tools to DatevRecord before
            // this body starts, so Tools can be used here. The trace is written before Update, so
            // the start of construction shows in the trace even if Update throws.
            Tools.Trace("Buchungssatz.ctor - Start");

            // Update is inherited from DatevRecord and receives the query data and the CRM entity
            // unchanged. Whatever it does not set keeps the default left by the chained
            // constructor.
            Update(datevQuery, record);
        }

        /// <summary>
        ///     Konto
        /// </summary>
        [DatevField(Index = 1, Header = "Konto", DatevFieldType = DatevFieldType.Number, Length = 9)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Konto)]
        public int Konto { get; set; }

        /// <summary>
        ///     Name (Adressattyp Unternehmen)
        /// </summary>
        [DatevField(Index = 2, Header = "Name (Adressattyp Unternehmen)", DatevFieldType = DatevFieldType.Text,
             Length = 50)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Name)]
        public string Name { get; set; }

        /// <summary>
        ///     Unternehmensgegenstand
        /// </summary>
        [DatevField(Index = 3, Header = "Unternehmensgegenstand", DatevFieldType = DatevFieldType.Text,
             Length = 50)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Unternehmensgegenstand)]
        public string Unternehmensgegenstand { get; set; }

        /// <summary>
        ///     Name (Adressattyp natürl. Person)
        /// </summary>
        [DatevField(Index = 4, Header = "Name (Adressattyp natürl. Person)", DatevFieldType = DatevFieldType.Text,
             Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Name_Adressattyp_natürl_Person)]
        public string NameAdressattypNatürlPerson { get; set; }

        /// <summary>
        ///     Vorname (Adressattyp natürl. Person)
        /// </summary>
        [DatevField(Index = 5, Header = "Vorname (Adressattyp natürl. Person)", DatevFieldType = DatevFieldType.Text,
             Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Vorname)]
        public string Vorname { get; set; }

        /// <summary>
        ///     Name (Adressattyp keine Angabe)
        /// </summary>
        [DatevField(Index = 6, Header = "Name (Adressattyp keine Angabe)", DatevFieldType = DatevFieldType.Text,
             Length = 50)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Name_Adressattyp_keine_Angabe)]
        public string NameAdressattypKeineAngabe { get; set; }

        /// <summary>
        ///     Adressattyp
        /// </summary>
        [DatevField(Index = 7, Header = "Adressattyp", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adressattyp)]
        public string Adressattyp { get; set; }

        /// <summary>
        ///     Kurzbezeichnung
        /// </summary>
        [DatevField(Index = 8, Header = "Kurzbezeichnung", DatevFieldType = DatevFieldType.Text, Length = 15)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kurzbezeichnung)]
        public string Kurzbezeichnung { get; set; }
        
        /// <summary>
        ///     EU-Land
        /// </summary>
        [DatevField(Index = 9, Header = "EU-Land", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_EU_Land)]
        public string EuLand { get; set; }

        /// <summary>
        ///     EU-UStID
        /// </summary>
        [DatevField(Index = 10, Header = "EU-UStID", DatevFieldType = DatevFieldType.Text, Length = 13)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_EU_UStID)]
        public string EuUstId { get; set; }

        /// <summary>
        ///     Anrede
        /// </summary>
        [DatevField(Index = 11, Header = "Anrede", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Anrede)]
        public string Anrede { get; set; }

        /// <summary>
        ///     Titel/Akad. Grad
        /// </summary>
        [DatevField(Index = 12, Header = "Titel/Akad. Grad", DatevFieldType = DatevFieldType.Text, Length = 25)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Titel_Akad_Grad)]
        public string TitelAkadGrad { get; set; }

        /// <summary>
        ///     Adelstitel
        /// </summary>
        [DatevField(Index = 13, Header = "Adelstitel", DatevFieldType = DatevFieldType.Text, Length = 15)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adelstitel)]
        public string Adelstitel { get; set; }

        /// <summary>
        ///     Namensvorsatz
        /// </summary>
        [DatevField(Index = 14, Header = "Namensvorsatz", DatevFieldType = DatevFieldType.Text, Length = 14)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Namensvorsatz)]
        public string Namensvorsatz { get; set; }

        /// <summary>
        ///     Adressart
        /// </summary>
        [DatevField(Index = 15, Header = "Adressart", DatevFieldType = DatevFieldType.Text, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adressart)]
        public string Adressart { get; set; }

        /// <summary>
        ///     Straße
        /// </summary>
        [DatevField(Index = 16, Header = "Straße", DatevFieldType = DatevFieldType.Text, Length = 36)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Straße)]
        public string Straße { get; set; }

        /// <summary>
        ///     Postfach
        /// </summary>
        [DatevField(Index = 17, Header = "Postfach", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Postfach)]
        public string Postfach { get; set; }

        /// <summary>
        ///     Postleitzahl
        /// </summary>
        [DatevField(Index = 18, Header = "Postleitzahl", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Postleitzahl)]
        public string Postleitzahl { get; set; }

        /// <summary>
        ///     Ort
        /// </summary>
        [DatevField(Index = 19, Header = "Ort", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Ort)]
        public string Ort { get; set; }

        /// <summary>
        ///     Land
        /// </summary>
        [DatevField(Index = 20, Header = "Land", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Land)]
        public string Land { get; set; }

        /// <summary>
        ///     Versandzusatz
        /// </summary>
        [DatevField(Index = 21, Header = "Versandzusatz", DatevFieldType = DatevFieldType.Text, Length = 50)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Versandzusatz)]
        public string Versandzusatz { get; set; }

        /// <summary>
        ///     Adresszusatz
        /// </summary>
        [DatevField(Index = 22, Header = "Adresszusatz", DatevFieldType = DatevFieldType.Text, Length = 36)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adresszusatz)]
        public string Adresszusatz { get; set; }

        /// <summary>
        ///     Abweichende Anrede
        /// </summary>
        [DatevField(Index = 23, Header = "Abweichende Anrede", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abweichende_Anrede)]
        public string AbweichendeAnrede { get; set; }

        /// <summary>
        ///     Abw. Zustellbezeichnung 1.
        /// </summary>
        [DatevField(Index = 24, Header = "Abw. Zustellbezeichnung 1", DatevFieldType = DatevFieldType.Text,
             Length = 50)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Zustellbezeichnung_Eins)]
        public string AbwZustellbezeichnung1 { get; set; }

        /// <summary>
        ///     Abw. Zustellbezeichnung 2.
        /// </summary>
        [DatevField(Index = 25, Header = "Abw. Zustellbezeichnung 2", DatevFieldType = DatevFieldType.Text,
             Length = 36)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Zustellbezeichnung_Zwei)]
        public string AbwZustellbezeichnung2 { get; set; }

        /// <summary>
        ///     Kennz. Korrespondenzadresse.
        /// </summary>
        [DatevField(Index = 26, Header = "Kennz. Korrespondenzadresse", DatevFieldType = DatevFieldType.Number,
             Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Korrespondenzadresse)]
        public int? KennzKorrespondenzadresse { get; set; }

        /// <summary>
        ///     Adresse Gültig von.
        /// </summary>
        [DatevField(Index = 27, Header = "Adresse Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adresse_Gültig_von)]
        public DateTime? AdresseGültigVon { get; set; }

        /// <summary>
        ///     Adresse Gültig bis.
        /// </summary>
        [DatevField(Index = 28, Header = "Adresse Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adresse_Gültig_bis)]
        public DateTime? AdresseGültigBis { get; set; }

        /// <summary>
        ///     Telefon
        /// </summary>
        [DatevField(Index = 29, Header = "Telefon", DatevFieldType = DatevFieldType.Text, Length = 60)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Telefon)]
        public string Telefon { get; set; }

        /// <summary>
        ///     Bemerkung (Telefon)
        /// </summary>
        [DatevField(Index = 30, Header = "Bemerkung (Telefon)", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bemerkung_Telefon)]
        public string BemerkungTelefon { get; set; }

        /// <summary>
        ///     Telefon GL
        /// </summary>
        [DatevField(Index = 31, Header = "Telefon GL", DatevFieldType = DatevFieldType.Text, Length = 60)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Telefon_GL)]
        public string TelefonGl { get; set; }

        /// <summary>
        ///     Bemerkung (Telefon GL)
        /// </summary>
        [DatevField(Index = 32, Header = "Bemerkung (Telefon GL)", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bemerkung_Telefon_GL)]
        public string BemerkungTelefonGl { get; set; }

        /// <summary>
        ///     E-Mail
        /// </summary>
        [DatevField(Index = 33, Header = "E-Mail", DatevFieldType = DatevFieldType.Text, Length = 60)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_E_Mail)]
        public string EMail { get; set; }

        /// <summary>
        ///     Bemerkung (E-Mail)
        /// </summary>
        [DatevField(Index = 34, Header = "Bemerkung (E-Mail)", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bemerkung_E_Mail)]
        public string BemerkungEMail { get; set; }

        /// <summary>
        ///     Internet
        /// </summary>
        [DatevField(Index = 35, Header = "Internet", DatevFieldType = DatevFieldType.Text, Length = 60)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Internet)]
        public string Internet { get; set; }

        /// <summary>
        ///     Bemerkung (Internet)
        /// </summary>
        [DatevField(Index = 36, Header = "Bemerkung (Internet)", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bemerkung_Internet)]
        public string BemerkungInternet { get; set; }

        /// <summary>
        ///     Fax
        /// </summary>
        [DatevField(Index = 37, Header = "Fax", DatevFieldType = DatevFieldType.Text, Length = 60)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Fax)]
        public string Fax { get; set; }

        /// <summary>
        ///     Bemerkung (Fax)
        /// </summary>
        [DatevField(Index = 38, Header = "Bemerkung (Fax)", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bemerkung_Fax)]
        public string BemerkungFax { get; set; }

        /// <summary>
        ///     Sonstige
        /// </summary>
        [DatevField(Index = 39, Header = "Sonstige", DatevFieldType = DatevFieldType.Text, Length = 60)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Sonstige)]
        public string Sonstige { get; set; }

        /// <summary>
        ///     Bemerkung (Sonstige)
        /// </summary>
        [DatevField(Index = 40, Header = "Bemerkung (Sonstige)", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bemerkung_Sonstige)]
        public string BemerkungSonstige { get; set; }

        /// <summary>
        ///     Bankleitzahl 1
        /// </summary>
        [DatevField(Index = 41, Header = "Bankleitzahl 1", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl)]
        public string Bankleitzahl { get; set; }

        /// <summary>
        ///     Bankbezeichnung 1.
        /// </summary>
        [DatevField(Index = 42, Header = "Bankbezeichnung 1", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung)]
        public string Bankbezeichnung { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 1.
        /// </summary>
        [DatevField(Index = 43, Header = "Bank-Kontonummer 1", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer)]
        public string BankKontonummer { get; set; }

        /// <summary>
        ///     Länderkennzeichen 1.
        /// </summary>
        [DatevField(Index = 44, Header = "Länderkennzeichen 1", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen)]
        public string Länderkennzeichen { get; set; }

        /// <summary>
        ///     IBAN-Nr. 1.
        /// </summary>
        [DatevField(Index = 45, Header = "IBAN-Nr. 1", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_1)]
        public string IbanNr1 { get; set; }

        /// <summary>
        ///     IBAN1 korrekt.
        /// </summary>
        [DatevField(Index = 46, Header = "IBAN1 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN1_korrekt)]
        public string Iban1Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 1.
        /// </summary>
        [DatevField(Index = 47, Header = "SWIFT-Code 1", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code)]
        public string SwiftCode { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 1.
        /// </summary>
        [DatevField(Index = 48, Header = "Abw. Kontoinhaber 1", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber)]
        public string AbwKontoinhaber { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 1.
        /// </summary>
        [DatevField(Index = 49, Header = "Kennz. Hauptbankverb. 1", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb)]
        public int? KennzHauptbankverb { get; set; }

        /// <summary>
        ///     Bankverb 1 Gültig von.
        /// </summary>
        [DatevField(Index = 50, Header = "Bankverb 1 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_1_Gültig_von)]
        public DateTime? Bankverb1GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 1 Gültig bis.
        /// </summary>
        [DatevField(Index = 51, Header = "Bankverb 1 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_1_Gültig_bis)]
        public DateTime? Bankverb1GültigBis { get; set; }

        /// <summary>
        ///     Bankleitzahl 2.
        /// </summary>
        [DatevField(Index = 52, Header = "Bankleitzahl 2", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_2)]
        public string Bankleitzahl2 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 2.
        /// </summary>
        [DatevField(Index = 53, Header = "Bankbezeichnung 2", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_2)]
        public string Bankbezeichnung2 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 2.
        /// </summary>
        [DatevField(Index = 54, Header = "Bank-Kontonummer 2", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_2)]
        public string BankKontonummer2 { get; set; }

        /// <summary>
        ///     Länderkennzeichen 2.
        /// </summary>
        [DatevField(Index = 55, Header = "Länderkennzeichen 2", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_2)]
        public string Länderkennzeichen2 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 2.
        /// </summary>
        [DatevField(Index = 56, Header = "IBAN-Nr. 2", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_2)]
        public string IbanNr2 { get; set; }

        /// <summary>
        ///     IBAN2 korrekt.
        /// </summary>
        [DatevField(Index = 57, Header = "IBAN2 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN2_korrekt)]
        public string Iban2Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 2.
        /// </summary>
        [DatevField(Index = 58, Header = "SWIFT-Code 2", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_2)]
        public string SwiftCode2 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 2.
        /// </summary>
        [DatevField(Index = 59, Header = "Abw. Kontoinhaber 2", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_2)]
        public string AbwKontoinhaber2 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 2.
        /// </summary>
        [DatevField(Index = 60, Header = "Kennz. Hauptbankverb. 2", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_2)]
        public int? KennzHauptbankverb2 { get; set; }

        /// <summary>
        ///     Bankverb 2 Gültig von.
        /// </summary>
        [DatevField(Index = 61, Header = "Bankverb 2 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_2_Gültig_von)]
        public DateTime? Bankverb2GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 2 Gültig bis.
        /// </summary>
        [DatevField(Index = 62, Header = "Bankverb 2 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_2_Gültig_bis)]
        public DateTime? Bankverb2GültigBis { get; set; }

        /// <summary>
        ///     Bankleitzahl 3.
        /// </summary>
        [DatevField(Index = 63, Header = "Bankleitzahl 3", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_3)]
        public string Bankleitzahl3 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 3.
        /// </summary>
        [DatevField(Index = 64, Header = "Bankbezeichnung 3", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_3)]
        public string Bankbezeichnung3 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 3.
        /// </summary>
        [DatevField(Index = 65, Header = "Bank-Kontonummer 3", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_3)]
        public string BankKontonummer3 { get; set; }

        /// <summary>
        ///     Länderkennzeichen 3.
        /// </summary>
        [DatevField(Index = 66, Header = "Länderkennzeichen 3", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_3)]
        public string Länderkennzeichen3 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 3.
        /// </summary>
        [DatevField(Index = 67, Header = "IBAN-Nr. 3", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_3)]
        public string IbanNr3 { get; set; }

        /// <summary>
        ///     IBAN3 korrekt.
        /// </summary>
        [DatevField(Index = 68, Header = "IBAN3 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN3_korrekt)]
        public string Iban3Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 3.
        /// </summary>
        [DatevField(Index = 69, Header = "SWIFT-Code 3", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_3)]
        public string SwiftCode3 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 3.
        /// </summary>
        [DatevField(Index = 70, Header = "Abw. Kontoinhaber 3", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_3)]
        public string AbwKontoinhaber3 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 3.
        /// </summary>
        [DatevField(Index = 71, Header = "Kennz. Hauptbankverb. 3", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_3)]
        public int? KennzHauptbankverb3 { get; set; }

        /// <summary>
        ///     Bankverb 3 Gültig von.
        /// </summary>
        [DatevField(Index = 72, Header = "Bankverb 3 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_3_Gültig_von)]
        public DateTime? Bankverb3GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 3 Gültig bis.
        /// </summary>
        [DatevField(Index = 73, Header = "Bankverb 3 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_3_Gültig_bis)]
        public DateTime? Bankverb3GültigBis { get; set; }

        /// <summary>
        ///     Bankleitzahl 4.
        /// </summary>
        [DatevField(Index = 74, Header = "Bankleitzahl 4", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_4)]
        public string Bankleitzahl4 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 4.
        /// </summary>
        [DatevField(Index = 75, Header = "Bankbezeichnung 4", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_4)]
        public string Bankbezeichnung4 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 4.
        /// </summary>
        [DatevField(Index = 76, Header = "Bank-Kontonummer 4", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_4)]
        public string BankKontonummer4 { get; set; }

        /// <summary>
        ///     Länderkennzeichen 4.
        /// </summary>
        [DatevField(Index = 77, Header = "Länderkennzeichen 4", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_4)]
        public string Länderkennzeichen4 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 4.
        /// </summary>
        [DatevField(Index = 78, Header = "IBAN-Nr. 4", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_4)]
        public string IbanNr4 { get; set; }

        /// <summary>
        ///     IBAN4 korrekt.
        /// </summary>
        [DatevField(Index = 79, Header = "IBAN4 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN4_korrekt)]
        public string Iban4Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 4.
        /// </summary>
        [DatevField(Index = 80, Header = "SWIFT-Code 4", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_4)]
        public string SwiftCode4 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 4.
        /// </summary>
        [DatevField(Index = 81, Header = "Abw. Kontoinhaber 4", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_4)]
        public string AbwKontoinhaber4 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 4.
        /// </summary>
        [DatevField(Index = 82, Header = "Kennz. Hauptbankverb. 4", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_4)]
        public int? KennzHauptbankverb4 { get; set; }

        /// <summary>
        ///     Bankverb 4 Gültig von.
        /// </summary>
        [DatevField(Index = 83, Header = "Bankverb 4 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_4_Gültig_von)]
        public DateTime? Bankverb4GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 4 Gültig bis.
        /// </summary>
        [DatevField(Index = 84, Header = "Bankverb 4 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_4_Gültig_bis)]
        public DateTime? Bankverb4GültigBis { get; set; }

        /// <summary>
        ///     Bankleitzahl 5.
        /// </summary>
        [DatevField(Index = 85, Header = "Bankleitzahl 5", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_5)]
        public string Bankleitzahl5 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 5.
        /// </summary>
        [DatevField(Index = 86, Header = "Bankbezeichnung 5", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_5)]
        public string Bankbezeichnung5 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 5.
        /// </summary>
        [DatevField(Index = 87, Header = "Bank-Kontonummer 5", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_5)]
        public string BankKontonummer5 { get; set; }

        /// <summary>
        ///     Länderkennzeichen 5.
        /// </summary>
        [DatevField(Index = 88, Header = "Länderkennzeichen 5", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_5)]
        public string Länderkennzeichen5 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 5.
        /// </summary>
        [DatevField(Index = 89, Header = "IBAN-Nr. 5", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_5)]
        public string IbanNr5 { get; set; }

        /// <summary>
        ///     IBAN5 korrekt.
        /// </summary>
        [DatevField(Index = 90, Header = "IBAN5 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN5_korrekt)]
        public string Iban5Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 5.
        /// </summary>
        [DatevField(Index = 91, Header = "SWIFT-Code 5", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_5)]
        public string SwiftCode5 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 5.
        /// </summary>
        [DatevField(Index = 92, Header = "Abw. Kontoinhaber 5", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_5)]
        public string AbwKontoinhaber5 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 5.
        /// </summary>
        [DatevField(Index = 93, Header = "Kennz. Hauptbankverb. 5", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_5)]
        public int? KennzHauptbankverb5 { get; set; }

        /// <summary>
        ///     Bankverb 5 Gültig von.
        /// </summary>
        [DatevField(Index = 94, Header = "Bankverb 5 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_5_Gültig_von)]
        public DateTime? Bankverb5GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 5 Gültig bis.
        /// </summary>
        [DatevField(Index = 95, Header = "Bankverb 5 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_5_Gültig_bis)]
        public DateTime? Bankverb5GültigBis { get; set; }

        /// <summary>
        ///     Leerfeld.
        /// </summary>
        [DatevField(Index = 96, Header = "Leerfeld", DatevFieldType = DatevFieldType.Text, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Leerfeld)]
        public int? Leerfeld { get; set; }

        /// <summary>
        ///     Briefanrede
        /// </summary>
        [DatevField(Index = 97, Header = "Briefanrede", DatevFieldType = DatevFieldType.Text, Length = 100)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Briefanrede)]
        public string Briefanrede { get; set; }

        /// <summary>
        ///     Grußformel.
        /// </summary>
        [DatevField(Index = 98, Header = "Grußformel", DatevFieldType = DatevFieldType.Text, Length = 50)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Grußformel)]
        public string Grußformel { get; set; }

        /// <summary>
        ///     Kundennummer.
        /// </summary>
        [DatevField(Index = 99, Header = "Kundennummer", DatevFieldType = DatevFieldType.Text, Length = 15)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kundennummer)]
        public string Kundennummer { get; set; }

        /// <summary>
        ///     Steuernummer.
        /// </summary>
        [DatevField(Index = 100, Header = "Steuernummer", DatevFieldType = DatevFieldType.Text, Length = 20)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Steuernummer)]
        public string Steuernummer { get; set; }

        /// <summary>
        ///     Sprache
        /// </summary>
        [DatevField(Index = 101, Header = "Sprache", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Sprache)]
        public int? Sprache { get; set; }

        /// <summary>
        ///     Ansprechpartner
        /// </summary>
        [DatevField(Index = 102, Header = "Ansprechpartner", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Ansprechpartner)]
        public string Ansprechpartner { get; set; }

        /// <summary>
        ///     Vertreter
        /// </summary>
        [DatevField(Index = 103, Header = "Vertreter", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Vertreter)]
        public string Vertreter { get; set; }

        /// <summary>
        ///     Sachbearbeiter
        /// </summary>
        [DatevField(Index = 104, Header = "Sachbearbeiter", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Sachbearbeiter)]
        public string Sachbearbeiter { get; set; }

        /// <summary>
        ///     Diverse-Konto.
        /// </summary>
        [DatevField(Index = 105, Header = "Diverse-Konto", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Diverse_Konto)]
        public int? DiverseKonto { get; set; }

        /// <summary>
        ///     Ausgabeziel
        /// </summary>
        [DatevField(Index = 106, Header = "Ausgabeziel", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Ausgabeziel)]
        public int? Ausgabeziel { get; set; }

        /// <summary>
        ///     Währungssteuerung
        /// </summary>
        [DatevField(Index = 107, Header = "Währungssteuerung", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Währungssteuerung)]
        public int? Währungssteuerung { get; set; }

        /// <summary>
        ///     Kreditlimit (Debitor).
        /// </summary>
        [DatevField(Index = 108, Header = "Kreditlimit (Debitor)", DatevFieldType = DatevFieldType.Number, Length = 13)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditlimit_Debitor)]
        public decimal? KreditlimitDebitor { get; set; }

        /// <summary>
        ///     Zahlungsbedingung.
        /// </summary>
        [DatevField(Index = 109, Header = "Zahlungsbedingung", DatevFieldType = DatevFieldType.Number, Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Zahlungsbedingung)]
        public int? Zahlungsbedingung { get; set; }

        /// <summary>
        ///     Fälligkeit in Tagen (Debitor).
        /// </summary>
        [DatevField(Index = 110, Header = "Fälligkeit in Tagen (Debitor)", DatevFieldType = DatevFieldType.Number,
             Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Fälligkeit_in_Tagen_Debitor)]
        public int? FälligkeitInTagenDebitor { get; set; }

        /// <summary>
        ///     Skonto in Prozent (Debitor).
        /// </summary>
        [DatevField(Index = 111, Header = "Skonto in Prozent (Debitor)", DatevFieldType = DatevFieldType.Number,
             Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Skonto_in_Prozent_Debitor)]
        public int? SkontoInProzentDebitor { get; set; }

        /// <summary>
        ///     Kreditoren-Ziel 1 Tg.
        /// </summary>
        [DatevField(Index = 112, Header = "Kreditoren-Ziel 1 Tg.", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Ziel_1_Tg)]
        public int? KreditorenZiel1Tg { get; set; }

        /// <summary>
        ///     Kreditoren-Skonto 1 %
        /// </summary>
        [DatevField(Index = 113, Header = "Kreditoren-Skonto 1 %", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Skonto_1Prozent)]
        public int? KreditorenSkonto1Prozent { get; set; }

        /// <summary>
        ///     Kreditoren-Ziel 2 Tg.
        /// </summary>
        [DatevField(Index = 114, Header = "Kreditoren-Ziel 2 Tg.", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Ziel_2_Tg)]
        public int? KreditorenKreditorenZiel2Tg { get; set; }

        /// <summary>
        ///     Kreditoren-Skonto 2 %
        /// </summary>
        [DatevField(Index = 115, Header = "Kreditoren-Skonto 2 %", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Skonto_2Prozent)]
        public int? KreditorenSkonto2Prozent { get; set; }

        /// <summary>
        ///     Kreditoren-Ziel 3 Brutto Tg.
        /// </summary>
        [DatevField(Index = 116, Header = "Kreditoren-Ziel 3 Brutto Tg.", DatevFieldType = DatevFieldType.Number,
             Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Ziel_3_Brutto_Tg)]
        public int? KreditorenZiel3BruttoTg { get; set; }

        /// <summary>
        ///     Kreditoren-Ziel 4 Tg.
        /// </summary>
        [DatevField(Index = 117, Header = "Kreditoren-Ziel 4 Tg.", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Ziel_4_Tg)]
        public int? KreditorenZiel4Tg { get; set; }

        /// <summary>
        ///     Kreditoren-Skonto 4 %
        /// </summary>
        [DatevField(Index = 118, Header = "Kreditoren-Skonto 4 %", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Skonto_4Prozent)]
        public int? KreditorenSkonto4Prozent { get; set; }

        /// <summary>
        ///     Kreditoren-Ziel 5 Tg.
        /// </summary>
        [DatevField(Index = 119, Header = "Kreditoren-Ziel 5 Tg.", DatevFieldType = DatevFieldType.Number, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Ziel_5_Tg)]
        public int? KreditorenKreditorenZiel5Tg { get; set; }

        /// <summary>
        ///     Kreditoren-Skonto 5 %
        /// </summary>
        [DatevField(Index = 120, Header = "Kreditoren-Skonto 5 %", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kreditoren_Skonto_5Prozent)]
        public int? KreditorenSkonto5Prozent { get; set; }

        /// <summary>
        ///     Mahnung.
        /// </summary>
        [DatevField(Index = 121, Header = "Mahnung", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahnung)]
        public int? Mahnung { get; set; }

        /// <summary>
        ///     Kontoauszug.
        /// </summary>
        [DatevField(Index = 122, Header = "Kontoauszug", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kontoauszug)]
        public int? Kontoauszug { get; set; }

        /// <summary>
        ///     Mahntext 1.
        /// </summary>
        [DatevField(Index = 123, Header = "Mahntext 1", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahntext_1)]
        public int? Mahntext1 { get; set; }

        /// <summary>
        ///     Mahntext 2.
        /// </summary>
        [DatevField(Index = 124, Header = "Mahntext 2", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahntext_2)]
        public int? Mahntext2 { get; set; }

        /// <summary>
        ///     Mahntext 3.
        /// </summary>
        [DatevField(Index = 125, Header = "Mahntext 3", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahntext_3)]
        public int? Mahntext3 { get; set; }

        /// <summary>
        ///     Kontoauszugstext.
        /// </summary>
        [DatevField(Index = 126, Header = "Kontoauszugstext", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kontoauszugstext)]
        public int? Kontoauszugstext { get; set; }

        /// <summary>
        ///     Mahnlimit Betrag.
        /// </summary>
        [DatevField(Index = 127, Header = "Mahnlimit Betrag", DatevFieldType = DatevFieldType.Number, Length = 9)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahnlimit_Betrag)]
        public decimal? MahnlimitBetrag { get; set; }

        /// <summary>
        ///     Mahnlimit %
        /// </summary>
        [DatevField(Index = 128, Header = "Mahnlimit %", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahnlimit_Prozent)]
        public int? MahnlimitProzent { get; set; }

        /// <summary>
        ///     Zinsberechnung
        /// </summary>
        [DatevField(Index = 129, Header = "Zinsberechnung", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Zinsberechnung)]
        public int? Zinsberechnung { get; set; }

        /// <summary>
        ///     Mahnzinssatz 1.
        /// </summary>
        [DatevField(Index = 130, Header = "Mahnzinssatz 1", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahnzinssatz_1)]
        public int? Mahnzinssatz1 { get; set; }

        /// <summary>
        ///     Mahnzinssatz 2.
        /// </summary>
        [DatevField(Index = 131, Header = "Mahnzinssatz 2", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahnzinssatz_2)]
        public int? Mahnzinssatz2 { get; set; }

        /// <summary>
        ///     Mahnzinssatz 3.
        /// </summary>
        [DatevField(Index = 132, Header = "Mahnzinssatz 3", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahnzinssatz_3)]
        public int? Mahnzinssatz3 { get; set; }

        /// <summary>
        ///     Lastschrift
        /// </summary>
        [DatevField(Index = 133, Header = "Lastschrift", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Lastschrift)]
        public string Lastschrift { get; set; }

        /// <summary>
        ///     Verfahren
        /// </summary>
        [DatevField(Index = 134, Header = "Verfahren", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Verfahren)]
        public string Verfahren { get; set; }

        /// <summary>
        ///     Mandantenbank
        /// </summary>
        [DatevField(Index = 135, Header = "Mandantenbank", DatevFieldType = DatevFieldType.Number, Length = 4)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandantenbank)]
        public int? Mandantenbank { get; set; }

        /// <summary>
        ///     Zahlungsträger
        /// </summary>
        [DatevField(Index = 136, Header = "Zahlungsträger", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Zahlungsträger)]
        public string Zahlungsträger { get; set; }

        /// <summary>
        ///     Indiv. Feld 1.
        /// </summary>
        [DatevField(Index = 137, Header = "Indiv. Feld 1", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_1)]
        public string IndivFeld1 { get; set; }

        /// <summary>
        ///     Indiv. Feld 2.
        /// </summary>
        [DatevField(Index = 138, Header = "Indiv. Feld 2", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_2)]
        public string IndivFeld2 { get; set; }

        /// <summary>
        ///     Indiv. Feld 3.
        /// </summary>
        [DatevField(Index = 139, Header = "Indiv. Feld 3", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_3)]
        public string IndivFeld3 { get; set; }

        /// <summary>
        ///     Indiv. Feld 4.
        /// </summary>
        [DatevField(Index = 140, Header = "Indiv. Feld 4", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_4)]
        public string IndivFeld4 { get; set; }

        /// <summary>
        ///     Indiv. Feld 5.
        /// </summary>
        [DatevField(Index = 141, Header = "Indiv. Feld 5", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_5)]
        public string IndivFeld5 { get; set; }

        /// <summary>
        ///     Indiv. Feld 6.
        /// </summary>
        [DatevField(Index = 142, Header = "Indiv. Feld 6", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_6)]
        public string IndivFeld6 { get; set; }

        /// <summary>
        ///     Indiv. Feld 7.
        /// </summary>
        [DatevField(Index = 143, Header = "Indiv. Feld 7", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_7)]
        public string IndivFeld7 { get; set; }

        /// <summary>
        ///     Indiv. Feld 8.
        /// </summary>
        [DatevField(Index = 144, Header = "Indiv. Feld 8", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_8)]
        public string IndivFeld8 { get; set; }

        /// <summary>
        ///     Indiv. Feld 9.
        /// </summary>
        [DatevField(Index = 145, Header = "Indiv. Feld 9", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_9)]
        public string IndivFeld9 { get; set; }

        /// <summary>
        ///     Indiv. Feld 10.
        /// </summary>
        [DatevField(Index = 146, Header = "Indiv. Feld 10", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_10)]
        public string IndivFeld10 { get; set; }

        /// <summary>
        ///     Indiv. Feld 11.
        /// </summary>
        [DatevField(Index = 147, Header = "Indiv. Feld 11", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_11)]
        public string IndivFeld11 { get; set; }

        /// <summary>
        ///     Indiv. Feld 12.
        /// </summary>
        [DatevField(Index = 148, Header = "Indiv. Feld 12", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_12)]
        public string IndivFeld12 { get; set; }

        /// <summary>
        ///     Indiv. Feld 13.
        /// </summary>
        [DatevField(Index = 149, Header = "Indiv. Feld 13", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_13)]
        public string IndivFeld13 { get; set; }

        /// <summary>
        ///     Indiv. Feld 14.
        /// </summary>
        [DatevField(Index = 150, Header = "Indiv. Feld 14", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_14)]
        public string IndivFeld14 { get; set; }

        /// <summary>
        ///     Indiv. Feld 15.
        /// </summary>
        [DatevField(Index = 151, Header = "Indiv. Feld 15", DatevFieldType = DatevFieldType.Text, Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Indiv_Feld_15)]
        public string IndivFeld15 { get; set; }

        /// <summary>
        ///     Abw. Anrede (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 152, Header = "Abweichende Anrede (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text,
             Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abweichende_Anrede_Rechnungsadresse)]
        public string AbweichendeAnredeRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Adressart (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 153, Header = "Adressart (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text,
             Length = 3)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adressart_Rechnungsadresse)]
        public string AdressartRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Straße (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 154, Header = "Straße (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text, Length = 36)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Straße_Rechnungsadresse)]
        public string StraßeRechnungsadresse { get; set; }

        /// <summary>
        ///     Postfach (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 155, Header = "Postfach (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Postfach_Rechnungsadresse)]
        public string PostfachRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Postleitzahl (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 156, Header = "Postleitzahl (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text,
             Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Postleitzahl_Rechnungsadresse)]
        public string PostleitzahlRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Ort (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 157, Header = "Ort (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Ort_Rechnungsadresse)]
        public string OrtRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Land (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 158, Header = "Land (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Land_Rechnungsadresse)]
        public string LandRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Versandzusatz (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 159, Header = "Versandzusatz (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text,
             Length = 50)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Versandzusatz_Rechnungsadresse)]
        public string VersandzusatzRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Adresszusatz (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 160, Header = "Adresszusatz (Rechnungsadresse)", DatevFieldType = DatevFieldType.Text,
             Length = 36)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adresszusatz_Rechnungsadresse)]
        public string AdresszusatzRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Zustellbezeichnung 1 (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 161, Header = "Abw. Zustellbezeichnung 1 (Rechnungsadresse)",
             DatevFieldType = DatevFieldType.Text,
             Length = 50)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Zustellbezeichnung_1_Rechnungsadresse)]
        public string AbwZustellbezeichnung1Rechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Zustellbezeichnung 2 (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 162, Header = "Abw. Zustellbezeichnung 2 (Rechnungsadresse)",
             DatevFieldType = DatevFieldType.Text,
             Length = 36)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Zustellbezeichnung_2_Rechnungsadresse)]
        public string AbwZustellbezeichnung2Rechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Adresse Gültig von (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 163, Header = "Adresse Gültig von (Rechnungsadresse)", DatevFieldType = DatevFieldType.Date,
             Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adresse_Gültig_von_Rechnungsadresse)]
        public DateTime? AdresseGültigVonRechnungsadresse { get; set; }

        /// <summary>
        ///     Abw. Adresse Gültig bis (Rechnungsadresse).
        /// </summary>
        [DatevField(Index = 164, Header = "Adresse Gültig bis (Rechnungsadresse)", DatevFieldType = DatevFieldType.Date,
             Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Adresse_Gültig_bis_Rechnungsadresse)]
        public DateTime? AdresseGültigBisRechnungsadresse { get; set; }

        /// <summary>
        ///     Bankleitzahl 6.
        /// </summary>
        [DatevField(Index = 165, Header = "Bankleitzahl 6", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_6)]
        public string Bankleitzahl6 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 6.
        /// </summary>
        [DatevField(Index = 166, Header = "Bankbezeichnung 6", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_6)]
        public string Bankbezeichnung6 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 6.
        /// </summary>
        [DatevField(Index = 167, Header = "Bank-Kontonummer 6", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_6)]
        public string BankKontonummer6 { get; set; }

        /// <summary>
        ///     Länderkennzeichen 6.
        /// </summary>
        [DatevField(Index = 168, Header = "Länderkennzeichen 6", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_6)]
        public string Länderkennzeichen6 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 6.
        /// </summary>
        [DatevField(Index = 169, Header = "IBAN-Nr. 6", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_6)]
        public string IbanNr6 { get; set; }

        /// <summary>
        ///     IBAN6 korrekt.
        /// </summary>
        [DatevField(Index = 170, Header = "IBAN6 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN6_korrekt)]
        public string Iban6Korrekt { get; set; }
        /// <summary>
        ///     SWIFT-Code 6.
        /// </summary>
        [DatevField(Index = 171, Header = "SWIFT-Code 6", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_6)]
        public string SwiftCode6 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 6.
        /// </summary>
        [DatevField(Index = 172, Header = "Abw. Kontoinhaber 6", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_6)]
        public string AbwKontoinhaber6 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 6.
        /// </summary>
        [DatevField(Index = 173, Header = "Kennz. Hauptbankverb. 6", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_6)]
        public int? KennzHauptbankverb6 { get; set; }

        /// <summary>
        ///     Bankverb 6 Gültig von.
        /// </summary>
        [DatevField(Index = 174, Header = "Bankverb 6 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_6_Gültig_von)]
        public DateTime? Bankverb6GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 6 Gültig bis.
        /// </summary>
        [DatevField(Index = 175, Header = "Bankverb 6 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_6_Gültig_bis)]
        public DateTime? Bankverb6GültigBis { get; set; }

        /// <summary>
        ///     Bankleitzahl 7.
        /// </summary>
        [DatevField(Index = 176, Header = "Bankleitzahl 7", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_7)]
        public string Bankleitzahl7 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 7.
        /// </summary>
        [DatevField(Index = 177, Header = "Bankbezeichnung 7", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_7)]
        public string Bankbezeichnung7 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 7.
        /// </summary>
        [DatevField(Index = 178, Header = "Bank-Kontonummer 7", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_7)]
        public string BankKontonummer7 { get; set; }

        /// <summary>
        ///     Länderkennzeichen 7.
        /// </summary>
        [DatevField(Index = 179, Header = "Länderkennzeichen 7", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_7)]
        public string Länderkennzeichen7 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 7.
        /// </summary>
        [DatevField(Index = 180, Header = "IBAN-Nr. 7", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_7)]
        public string IbanNr7 { get; set; }

        /// <summary>
        ///     IBAN7 korrekt.
        /// </summary>
        [DatevField(Index = 181, Header = "IBAN7 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN7_korrekt)]
        public string Iban7Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 7.
        /// </summary>
        [DatevField(Index = 182, Header = "SWIFT-Code 7", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_7)]
        public string SwiftCode7 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 7.
        /// </summary>
        [DatevField(Index = 183, Header = "Abw. Kontoinhaber 7", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_7)]
        public string AbwKontoinhaber7 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 7.
        /// </summary>
        [DatevField(Index = 184, Header = "Kennz. Hauptbankverb. 7", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_7)]
        public int? KennzHauptbankverb7 { get; set; }

        /// <summary>
        ///     Bankverb 7 Gültig von.
        /// </summary>
        [DatevField(Index = 185, Header = "Bankverb 7 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_7_Gültig_von)]
        public DateTime? Bankverb7GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 7 Gültig bis.
        /// </summary>
        [DatevField(Index = 186, Header = "Bankverb 7 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_7_Gültig_bis)]
        public DateTime? Bankverb7GültigBis { get; set; }

        /// <summary>
        ///     Bankleitzahl 8.
        /// </summary>
        [DatevField(Index = 187, Header = "Bankleitzahl 8", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_8)]
        public string Bankleitzahl8 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 8.
        /// </summary>
        [DatevField(Index = 188, Header = "Bankbezeichnung 8", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_8)]
        public string Bankbezeichnung8 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 8.
        /// </summary>
        [DatevField(Index = 189, Header = "Bank-Kontonummer 8", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_8)]
        public string BankKontonummer8 { get; set; }

        /// <summary>
        ///     Länderkennzeichen 8.
        /// </summary>
        [DatevField(Index = 190, Header = "Länderkennzeichen 8", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_8)]
        public string Länderkennzeichen8 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 8.
        /// </summary>
        [DatevField(Index = 191, Header = "IBAN-Nr. 8", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_8)]
        public string IbanNr8 { get; set; }

        /// <summary>
        ///     IBAN8 korrekt.
        /// </summary>
        [DatevField(Index = 192, Header = "IBAN8 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN8_korrekt)]
        public string Iban8Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 8.
        /// </summary>
        [DatevField(Index = 193, Header = "SWIFT-Code 8", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_8)]
        public string SwiftCode8 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 8.
        /// </summary>
        [DatevField(Index = 194, Header = "Abw. Kontoinhaber 8", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_8)]
        public string AbwKontoinhaber8 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 8.
        /// </summary>
        [DatevField(Index = 195, Header = "Kennz. Hauptbankverb. 8", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_8)]
        public int? KennzHauptbankverb8 { get; set; }

        /// <summary>
        ///     Bankverb 8 Gültig von.
        /// </summary>
        [DatevField(Index = 196, Header = "Bankverb 8 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_8_Gültig_von)]
        public DateTime? Bankverb8GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 8 Gültig bis.
        /// </summary>
        [DatevField(Index = 197, Header = "Bankverb 8 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_8_Gültig_bis)]
        public DateTime? Bankverb8GültigBis { get; set; }

        /// <summary>
        ///     Bankleitzahl 9.
        /// </summary>
        [DatevField(Index = 198, Header = "Bankleitzahl 9", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_9)]
        public string Bankleitzahl9 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 9.
        /// </summary>
        [DatevField(Index = 199, Header = "Bankbezeichnung 9", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_9)]
        public string Bankbezeichnung9 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 9.
        /// </summary>
        [DatevField(Index = 200, Header = "Bank-Kontonummer 9", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_9)]
        public string BankKontonummer9 { get; set; }
        
        /// <summary>
        ///     Länderkennzeichen 9.
        /// </summary>
        [DatevField(Index = 201, Header = "Länderkennzeichen 9", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_9)]
        public string Länderkennzeichen9 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 9.
        /// </summary>
        [DatevField(Index = 202, Header = "IBAN-Nr. 9", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_9)]
        public string IbanNr9 { get; set; }

        /// <summary>
        ///     IBAN9 korrekt.
        /// </summary>
        [DatevField(Index = 203, Header = "IBAN9 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN9_korrekt)]
        public string Iban9Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 9.
        /// </summary>
        [DatevField(Index = 204, Header = "SWIFT-Code 9", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_9)]
        public string SwiftCode9 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 9.
        /// </summary>
        [DatevField(Index = 205, Header = "Abw. Kontoinhaber 9", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_9)]
        public string AbwKontoinhaber9 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 9.
        /// </summary>
        [DatevField(Index = 206, Header = "Kennz. Hauptbankverb. 9", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_9)]
        public int? KennzHauptbankverb9 { get; set; }

        /// <summary>
        ///     Bankverb 9 Gültig von.
        /// </summary>
        [DatevField(Index = 207, Header = "Bankverb 9 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_9_Gültig_von)]
        public DateTime? Bankverb9GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 9 Gültig bis.
        /// </summary>
        [DatevField(Index = 208, Header = "Bankverb 9 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_9_Gültig_bis)]
        public DateTime? Bankverb9GültigBis { get; set; }

        /// <summary>
        ///     Bankleitzahl 10.
        /// </summary>
        [DatevField(Index = 209, Header = "Bankleitzahl 10", DatevFieldType = DatevFieldType.Text, Length = 8)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankleitzahl_10)]
        public string Bankleitzahl10 { get; set; }

        /// <summary>
        ///     Bankbezeichnung 10.
        /// </summary>
        [DatevField(Index = 210, Header = "Bankbezeichnung 10", DatevFieldType = DatevFieldType.Text, Length = 30)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankbezeichnung_10)]
        public string Bankbezeichnung10 { get; set; }

        /// <summary>
        ///     Bank-Kontonummer 10.
        /// </summary>
        [DatevField(Index = 211, Header = "Bank-Kontonummer 10", DatevFieldType = DatevFieldType.Text, Length = 10)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bank_Kontonummer_10)]
        public string BankKontonummer10 { get; set; }

        /// <summary>
        ///     Länderkennzeichen 10.
        /// </summary>
        [DatevField(Index = 212, Header = "Länderkennzeichen 10", DatevFieldType = DatevFieldType.Text, Length = 2)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Länderkennzeichen_10)]
        public string Länderkennzeichen10 { get; set; }

        /// <summary>
        ///     IBAN-Nr. 10.
        /// </summary>
        [DatevField(Index = 213, Header = "IBAN-Nr. 10", DatevFieldType = DatevFieldType.Text, Length = 34)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN_Nr_10)]
        public string IbanNr10 { get; set; }

        /// <summary>
        ///     IBAN10 korrekt.
        /// </summary>
        [DatevField(Index = 214, Header = "IBAN10 korrekt", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_IBAN10_korrekt)]
        public string Iban10Korrekt { get; set; }

        /// <summary>
        ///     SWIFT-Code 10.
        /// </summary>
        [DatevField(Index = 215, Header = "SWIFT-Code 10", DatevFieldType = DatevFieldType.Text, Length = 11)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_SWIFT_Code_10)]
        public string SwiftCode10 { get; set; }

        /// <summary>
        ///     Abw. Kontoinhaber 10.
        /// </summary>
        [DatevField(Index = 216, Header = "Abw. Kontoinhaber 10", DatevFieldType = DatevFieldType.Text, Length = 70)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Abw_Kontoinhaber_zehn)]
        public string AbwKontoinhaber10 { get; set; }

        /// <summary>
        ///     Kennz. Hauptbankverb. 10
        /// </summary>
        [DatevField(Index = 217, Header = "Kennz. Hauptbankverb. 10", DatevFieldType = DatevFieldType.Text, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Kennz_Hauptbankverb_zehn)]
        public int? KennzHauptbankverb10 { get; set; }

        /// <summary>
        ///     Bankverb 10 Gültig von.
        /// </summary>
        [DatevField(Index = 218, Header = "Bankverb 10 Gültig von", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_10_Gültig_von)]
        public DateTime? Bankverb10GültigVon { get; set; }

        /// <summary>
        ///     Bankverb 10 Gültig bis.
        /// </summary>
        [DatevField(Index = 219, Header = "Bankverb 10 Gültig bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Bankverb_10_Gültig_bis)]
        public DateTime? Bankverb10GültigBis { get; set; }

        /// <summary>
        ///     Nummer Fremdsystem.
        /// </summary>
        [DatevField(Index = 220, Header = "Nummer Fremdsystem", DatevFieldType = DatevFieldType.Text, Length = 15)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Nummer_Fremdsystem)]
        public string NummerFremdsystem { get; set; }

        /// <summary>
        ///     Insolvent
        /// </summary>
        [DatevField(Index = 221, Header = "Insolvent", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Insolvent)]
        public int? Insolvent { get; set; }

        /// <summary>
        ///     Mandatsreferenz 1.
        /// </summary>
        [DatevField(Index = 222, Header = "Mandatsreferenz 1", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_1)]
        public string Mandatsreferenz1 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 2.
        /// </summary>
        [DatevField(Index = 223, Header = "Mandatsreferenz 2", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_2)]
        public string Mandatsreferenz2 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 3.
        /// </summary>
        [DatevField(Index = 224, Header = "Mandatsreferenz 3", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_3)]
        public string Mandatsreferenz3 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 4.
        /// </summary>
        [DatevField(Index = 225, Header = "Mandatsreferenz 4", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_4)]
        public string Mandatsreferenz4 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 5.
        /// </summary>
        [DatevField(Index = 226, Header = "Mandatsreferenz 5", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_5)]
        public string Mandatsreferenz5 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 6.
        /// </summary>
        [DatevField(Index = 227, Header = "Mandatsreferenz 6", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_6)]
        public string Mandatsreferenz6 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 7.
        /// </summary>
        [DatevField(Index = 228, Header = "Mandatsreferenz 7", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_7)]
        public string Mandatsreferenz7 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 8.
        /// </summary>
        [DatevField(Index = 229, Header = "Mandatsreferenz 8", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_8)]
        public string Mandatsreferenz8 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 9.
        /// </summary>
        [DatevField(Index = 230, Header = "Mandatsreferenz 9", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_9)]
        public string Mandatsreferenz9 { get; set; }

        /// <summary>
        ///     Mandatsreferenz 10.
        /// </summary>
        [DatevField(Index = 231, Header = "Mandatsreferenz 10", DatevFieldType = DatevFieldType.Text, Length = 35)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mandatsreferenz_10)]
        public string Mandatsreferenz10 { get; set; }

        /// <summary>
        ///     Konto (OPOS).
        /// </summary>
        [DatevField(Index = 232, Header = "Verknüpftes OPOS-Konto", DatevFieldType = DatevFieldType.Text, Length = 9)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Verknüpftes_OPOS_Konto)]
        public string VerknüpftesOposKonto { get; set; }

        /// <summary>
        ///     Mahnsperre bis.
        /// </summary>
        [DatevField(Index = 233, Header = "Mahnsperre bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahnsperre_bis)]
        public DateTime? MahnsperreBis { get; set; }

        /// <summary>
        ///     Lastschriftsperre bis.
        /// </summary>
        [DatevField(Index = 234, Header = "Lastschriftsperre bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Lastschriftsperre_bis)]
        public DateTime? LastschriftsperreBis { get; set; }

        /// <summary>
        ///     Zahlungssperre bis.
        /// </summary>
        [DatevField(Index = 235, Header = "Zahlungssperre bis", DatevFieldType = DatevFieldType.Date, Length = 8,
             DateFormat = "ddMMyyyy")]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Zahlungssperre_bis)]
        public DateTime? ZahlungssperreBis { get; set; }

        /// <summary>
        ///     Gebührenberechnung.
        /// </summary>
        [DatevField(Index = 236, Header = "Gebührenberechnung", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Gebührenberechnung)]
        public int? Gebührenberechnung { get; set; }

        /// <summary>
        ///     Mahngebühr 1.
        /// </summary>
        [DatevField(Index = 237, Header = "Mahngebühr 1", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahngebühr_1)]
        public int? Mahngebühr1 { get; set; }

        /// <summary>
        ///     Mahngebühr 2.
        /// </summary>
        [DatevField(Index = 238, Header = "Mahngebühr 2", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahngebühr_2)]
        public int? Mahngebühr2 { get; set; }

        /// <summary>
        ///     Mahngebühr 3.
        /// </summary>
        [DatevField(Index = 239, Header = "Mahngebühr 3", DatevFieldType = DatevFieldType.Number, Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Mahngebühr_3)]
        public int? Mahngebühr3 { get; set; }

        /// <summary>
        ///     Pauschalenberechnung.
        /// </summary>
        [DatevField(Index = 240, Header = "Pauschalenberechnung", DatevFieldType = DatevFieldType.Number, Length = 1)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Pauschalenberechnung)]
        public int? Pauschalenberechnung { get; set; }

        /// <summary>
        ///     Verzugspauschale 1.
        /// </summary>
        [DatevField(Index = 241, Header = "Verzugspauschale 1", DatevFieldType = DatevFieldType.Number, Length = 6)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Verzugspauschale_1)]
        public int? Verzugspauschale1 { get; set; }

        /// <summary>
        ///     Verzugspauschale 2.
        /// </summary>
        [DatevField(Index = 242, Header = "Verzugspauschale 2", DatevFieldType = DatevFieldType.Number, Length = 6)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Verzugspauschale_2)]
        public int? Verzugspauschale2 { get; set; }

        /// <summary>
        ///     Verzugspauschale 3.
        /// </summary>
        [DatevField(Index = 243, Header = "Verzugspauschale 3", DatevFieldType = DatevFieldType.Number, Length = 6)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.DebitorCreditor_Verzugspauschale_3)]
        public int? Verzugspauschale3 { get; set; }
    }
}
