/*
 * Turns one CRM record into an invoice model and then into an XML invoice element. The second
 * constructor reads every value through the supplied DatevQuery. It fills the header fields
 * directly. It builds the accounting block and each of six participants only when that block's key
 * attribute appears in the query's DatevAttributes. ToXml runs after construction or manual
 * population: it checks four required header values, then builds the root element, appending
 * optional blocks and the five collections in a fixed order. The Tools instance is used only for
 * trace output, and the collections are created empty up front so that ToXml can loop over them
 * without null checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xrm.Sdk;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    /// <summary>
    /// Invoice model holding header values, up to six participants, optional accounting data and
    /// lists of repeated child blocks; every part that ToXml emits is rendered by that part's own
    /// ToXml.
    /// </summary>
    public class Rechnung
    {
        /// <summary>
        /// Reference back to the CRM record the values were read from; ToXml does not write it.
        /// </summary>
        public EntityReference SourceRecord { get; set; }
        /// <summary>
        /// Set by Enum.Parse in the record constructor; ToXml does not emit it.
        /// </summary>
        public InvoiceDirection InvoiceDirection { get; set; }
        /// <summary>
        /// Required: ToXml throws when this has no value, and writes only its date part as
        /// invoice_date.
        /// </summary>
        public DateTime? InvoiceDate { get; set; }
        public InvoiceType InvoiceType { get; set; }
        /// <summary>
        /// Required: ToXml throws when this has no value; written as delivery_date in the
        /// invoice_info element.
        /// </summary>
        public DateTime? Deliverydate { get; set; }
        /// <summary>
        /// Required: ToXml rejects null, empty or whitespace-only values.
        /// </summary>
        public String InvoiceId { get; set; }
        /// <summary>
        /// Read from the attribute for the invoice number a credit note refers to, but ToXml never
        /// writes it.
        /// </summary>
        public String DraweeNo { get; set; }
        public AccountingInfo AccountingInfo { get; set; }
        /// <summary>
        /// The delivery period is emitted only when both this and DeliveryDateEnd have values; one
        /// of them alone is dropped without an error.
        /// </summary>
        public DateTime? DeliveryDateStart { get; set; }
        public DateTime? DeliveryDateEnd { get; set; }
        /// <summary>
        /// Required: must contain a non-whitespace character, and is copied into the root's
        /// generator_info attribute.
        /// </summary>
        public String GeneratorInfo { get; set; }
        /// <summary>
        /// Written as invoice_party directly after invoice_info; null means the element is left
        /// out.
        /// </summary>
        public InvoiceParticipant InvoiceParty { get; set; }
        /// <summary>
        /// Written as invoice_recipient after the delivery period when not null.
        /// </summary>
        public InvoiceParticipant InvoiceRecipient { get; set; }
        /// <summary>
        /// Written as delivery_party after invoice_recipient when not null.
        /// </summary>
        public InvoiceParticipant DeliveryParty { get; set; }
        /// <summary>
        /// Written as delivery_recipient after delivery_party when not null.
        /// </summary>
        public InvoiceParticipant DeliveryRecipient { get; set; }
        /// <summary>
        /// Written as supplier_party directly after invoice_party when not null.
        /// </summary>
        public InvoiceParticipant SupplierParty { get; set; }
        /// <summary>
        /// Written as supplier_issuer, the last participant element, when not null.
        /// </summary>
        public InvoiceParticipant SupplierIssuer { get; set; }
        /// <summary>
        /// The five lists are never filled by the constructors; callers add items before calling
        /// ToXml, which emits them in list order.
        /// </summary>
        public List<PaymentConditions> PaymentConditions { get; set; }
        public List<AdditionalInfoHeader> AdditionalInfoHeaders { get; set; }
        public List<RechnungsPosition> RechnungsPositionen { get; set; }
        public List<TotalAmount> TotalAmounts { get; set; }
        public List<AdditionalInfoFooter> AdditionalInfoFooters { get; set; }

        /// <summary>
        /// Filename, content
        /// </summary>
        public Dictionary<String, Byte[]> Belege { get; set; }

        /// <summary>
        /// Tracing helper supplied by the caller; the record constructor calls it throughout, so it
        /// must not be null there.
        /// </summary>
        private readonly Tools _tools;
        /// <summary>
        /// Creates every collection as an empty list or dictionary, so ToXml's foreach loops add
        /// nothing instead of throwing when no items were added.
        /// </summary>
        public Rechnung(Tools tools)
        {
            this.RechnungsPositionen = new List<RechnungsPosition>();
            this.Belege = new Dictionary<String, Byte[]>();
            this.PaymentConditions = new List<PaymentConditions>();
            this.AdditionalInfoHeaders = new List<AdditionalInfoHeader>();
            this.RechnungsPositionen = new List<RechnungsPosition>();
            this.TotalAmounts = new List<TotalAmount>();
            this.AdditionalInfoFooters = new List<AdditionalInfoFooter>();
            _tools = tools;

        }
        /// <summary>
        /// Chains to the basic constructor first, so the collections and _tools exist before any
        /// value is read from the record.
        /// </summary>
        public Rechnung(DatevQuery datevQuery, Entity record, Tools tools) : this(tools)
        {
            // The trace lines dereference datevQuery.Id and record.Id, so a null query or record
            // throws NullReferenceException before any property is set.
            _tools.Trace("Rechnung.ctor - Start");
            _tools.Trace("Rechnung.ctor - datevQuery: " + datevQuery.Id);
            _tools.Trace("Rechnung.ctor - record: " + record.Id);

            // Keeps only a reference (logical name and id) to the source entity rather than the
            // entity itself.
            this.SourceRecord = record.ToEntityReference();
            // Header values are read one by one through the query's typed getters, each followed
            // by a trace of the value that was read.
            this.GeneratorInfo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Allgemein_Absenderinformation, record);
            _tools.Trace("Rechnung.ctor - GeneratorInfo: " + this.GeneratorInfo);
            this.Deliverydate = datevQuery.GetDateTimeValue(DatevOnline.DatevAttributeType.Rechnung_Lieferungsdatum, record);
            _tools.Trace("Rechnung.ctor - Deliverydate: " + this.Deliverydate);
            this.DraweeNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnung_RechnungsnummeraufdiesichdieGutschriftbezieht, record);
            _tools.Trace("Rechnung.ctor - DraweeNo: " + this.DraweeNo);
            this.InvoiceDate = datevQuery.GetDateTimeValue(DatevOnline.DatevAttributeType.Rechnung_Rechnungsdatum, record);
            _tools.Trace("Rechnung.ctor - InvoiceDate: " + this.InvoiceDate);
            this.InvoiceId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnung_Rechnungsnummer, record);
            _tools.Trace("Rechnung.ctor - InvoiceId: " + this.InvoiceId);
            // The invoice type is read as text and converted by InvoiceType.Parse; its ToString
            // result later becomes the invoice_type attribute.
            this.InvoiceType = DatevOnline.InvoiceType.Parse(datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnung_Rechnungsart, record));
            _tools.Trace("Rechnung.ctor - InvoiceType: " + this.InvoiceType);
            this.DeliveryDateEnd = datevQuery.GetDateTimeValue(DatevOnline.DatevAttributeType.Rechnung_Lieferzeitraum_bis, record);
            _tools.Trace("Rechnung.ctor - DeliveryDateEnd: " + this.DeliveryDateEnd);
            this.DeliveryDateStart = datevQuery.GetDateTimeValue(DatevOnline.DatevAttributeType.Rechnung_Lieferzeitraum_von, record);
            _tools.Trace("Rechnung.ctor - DeliveryDateStart: " + this.DeliveryDateStart);

            // Enum.Parse with this overload is case-sensitive and accepts a member name or a
            // numeric string; null input throws ArgumentNullException, and empty or unmatched text
            // throws ArgumentException, which aborts the whole construction.
            this.InvoiceDirection = (InvoiceDirection)Enum.Parse(typeof(InvoiceDirection), datevQuery.GetTextValue(DatevOnline.DatevAttributeType.InvoiceDirection, record));
            _tools.Trace("Rechnung.ctor - InvoiceDirection: " + this.InvoiceDirection);
            // The accounting block exists only when the booking-text attribute is mapped in the
            // query; the other accounting attributes are then read whether or not they are mapped.
            if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.Rechnung_Kontierung_Buchungstext))
            {
                // Cost quantity, EU tax rate and exchange rate go through GetNumberValue, while
                // the account, BU key and both cost categories are read as text.
                this.AccountingInfo = new AccountingInfo()
                {
                    AccountNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnung_Kontierung_Sachkontonummer, record),
                    BookingText = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnung_Kontierung_Buchungstext, record),
                    BuCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnung_Kontierung_BU_Schlüssel, record),
                    CostAmount = datevQuery.GetNumberValue(DatevOnline.DatevAttributeType.Rechnung_Kontierung_KOST_Menge, record),
                    CostCategoryId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnung_Kontierung_KOST1, record),
                    CostCategoryId2 = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnung_Kontierung_KOST2, record),
                    EUTaxRate = datevQuery.GetNumberValue(DatevOnline.DatevAttributeType.Rechnung_Kontierung_EU_Steuersatz, record),
                    ExchangeRate = datevQuery.GetNumberValue(DatevOnline.DatevAttributeType.Rechnung_Kontierung_Umrechnungskurs, record),
                };
                // The trace concatenates the object's ToString output after a line break.
                _tools.Trace("Rechnung.ctor - AccountingInfo:\n" + this.AccountingInfo);
            }



            // Each participant block is gated on its Name attribute being mapped; without it the
            // participant stays null and ToXml omits its element.
            if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.Lieferungsempfänger_Name))
            {
                // "Address = { ... }" is a nested object initializer: it assigns into the Address
                // instance the participant already holds rather than creating one, so
                // InvoiceParticipant must create Address itself or this line throws
                // NullReferenceException.
                this.DeliveryParty = new InvoiceParticipant()
                {
                    VatId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Umsatzsteuer_ID, record),
                    TaxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Steuernummer, record),
                    Address =
                    {
                        BoxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Postfach, record),
                        City = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Ort, record),
                        Country = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Land, record),
                        EMail = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_E_Mail, record),
                        Fax = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Fax, record),
                        Gln = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_GlobalLocationNumber, record),
                        Name = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Name, record),
                        PartyId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Kundennummer, record),
                        Phone = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Telefon, record),
                        Street = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Straße, record),
                        Zip = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_PLZ, record),
                    }
                };
                // A bank account is attached only when the bank-name attribute is mapped; the
                // other bank fields are read alongside it.
                if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.Lieferungsempfänger_NamederBank))
                {

                    // Adds to the participant's existing Accounts collection, which is therefore
                    // expected to be initialized by InvoiceParticipant; at most one account is
                    // added here.
                    this.DeliveryParty.Accounts.Add(
                        new Account()
                        {
                            BankAccount = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Kontonummer, record),
                            BankCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_Bankleitzahl, record),
                            BankCountry = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_LandderBank, record),
                            BankName = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_NamederBank, record),
                            Iban = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_IBAN, record),
                            SwiftCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Lieferungsempfänger_SWIFT_Code, record),
                        }
                    );

                }
                // Traces the finished participant, including any account added above.
                _tools.Trace("Rechnung.ctor - DeliveryParty:\n" + this.DeliveryParty);
            }




            // Same pattern as the delivery party, using the deviating delivery-recipient
            // attributes, and stored as DeliveryRecipient.
            if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.AbweichenderLieferungsempfänger_Name))
            {
                // Unlike the issuer and recipient parties, the deviating participants set no
                // BpAccountNo.
                this.DeliveryRecipient = new InvoiceParticipant()
                {
                    VatId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Umsatzsteuer_ID, record),
                    TaxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Steuernummer, record),
                    Address =
                    {
                        BoxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Postfach, record),
                        City = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Ort, record),
                        Country = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Land, record),
                        EMail = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_E_Mail, record),
                        Fax = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Fax, record),
                        Gln = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_GlobalLocationNumber, record),
                        Name = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Name, record),
                        PartyId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Kundennummer, record),
                        Phone = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Telefon, record),
                        Street = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Straße, record),
                        Zip = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_PLZ, record),
                    }
                };
                // Bank data for the deviating delivery recipient, gated on its own bank-name
                // attribute.
                if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.AbweichenderLieferungsempfänger_NamederBank))
                {

                    // Adds the single account for this participant to its existing Accounts
                    // collection.
                    this.DeliveryRecipient.Accounts.Add(
                        new Account()
                        {
                            BankAccount = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Kontonummer, record),
                            BankCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_Bankleitzahl, record),
                            BankCountry = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_LandderBank, record),
                            BankName = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_NamederBank, record),
                            Iban = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_IBAN, record),
                            SwiftCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderLieferungsempfänger_SWIFT_Code, record),
                        }
                    );

                }
                // Traces the finished deviating delivery recipient.
                _tools.Trace("Rechnung.ctor - DeliveryRecipient:\n" + this.DeliveryRecipient);
            }




            // The invoice issuer becomes SupplierParty; it is gated on the issuer Name attribute.
            if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.Rechnungsaussteller_Name))
            {
                // Also sets BpAccountNo from the business-partner account attribute, which only
                // the issuer and recipient parties read.
                this.SupplierParty = new InvoiceParticipant()
                {
                    VatId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Umsatzsteuer_ID, record),
                    TaxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Steuernummer, record),
                    BpAccountNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_KontonummerdesGeschäftspartners, record),
                    Address =
                    {
                        BoxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Postfach, record),
                        City = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Ort, record),
                        Country = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Land, record),
                        EMail = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_E_Mail, record),
                        Fax = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Fax, record),
                        Gln = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_GlobalLocationNumber, record),
                        Name = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Name, record),
                        PartyId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Kundennummer, record),
                        Phone = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Telefon, record),
                        Street = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Straße, record),
                        Zip = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_PLZ, record),
                    }
                };
                // Bank data for the issuer, gated on its bank-name attribute.
                if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.Rechnungsaussteller_NamederBank))
                {

                    // Adds the single issuer account to the existing Accounts collection.
                    this.SupplierParty.Accounts.Add(
                        new Account()
                        {
                            BankAccount = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Kontonummer, record),
                            BankCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_Bankleitzahl, record),
                            BankCountry = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_LandderBank, record),
                            BankName = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_NamederBank, record),
                            Iban = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_IBAN, record),
                            SwiftCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsaussteller_SWIFT_Code, record),
                        }
                    );

                }
                // Traces the finished SupplierParty.
                _tools.Trace("Rechnung.ctor - SupplierParty:\n" + this.SupplierParty);
            }



            // The deviating issuer becomes SupplierIssuer and is emitted as supplier_issuer.
            if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.AbweichenderRechnungsaussteller_Name))
            {
                // No BpAccountNo here, matching the other deviating participants.
                this.SupplierIssuer = new InvoiceParticipant()
                {
                    VatId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Umsatzsteuer_ID, record),
                    TaxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Steuernummer, record),
                    Address =
                    {
                        BoxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Postfach, record),
                        City = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Ort, record),
                        Country = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Land, record),
                        EMail = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_E_Mail, record),
                        Fax = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Fax, record),
                        Gln = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_GlobalLocationNumber, record),
                        Name = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Name, record),
                        PartyId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Kundennummer, record),
                        Phone = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Telefon, record),
                        Street = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Straße, record),
                        Zip = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_PLZ, record),
                    }
                };
                // Bank data for the deviating issuer, gated on its own bank-name attribute.
                if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.AbweichenderRechnungsaussteller_NamederBank))
                {

                    // Adds the single account to the deviating issuer's existing Accounts
                    // collection.
                    this.SupplierIssuer.Accounts.Add(
                        new Account()
                        {
                            BankAccount = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Kontonummer, record),
                            BankCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_Bankleitzahl, record),
                            BankCountry = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_LandderBank, record),
                            BankName = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_NamederBank, record),
                            Iban = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_IBAN, record),
                            SwiftCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsaussteller_SWIFT_Code, record),
                        }
                    );

                }
                // Traces the finished SupplierIssuer.
                _tools.Trace("Rechnung.ctor - SupplierIssuer:\n" + this.SupplierIssuer);

            }


            // The invoice recipient becomes InvoiceParty, emitted as invoice_party right after
            // invoice_info.
            if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.Rechnungsempfänger_Name))
            {
                // Sets BpAccountNo from the recipient's business-partner account attribute, like
                // SupplierParty does.
                this.InvoiceParty = new InvoiceParticipant()
                {
                    VatId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Umsatzsteuer_ID, record),
                    TaxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Steuernummer, record),
                    BpAccountNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_KontonummerdesGeschäftspartners, record),
                    Address =
                    {
                        BoxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Postfach, record),
                        City = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Ort, record),
                        Country = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Land, record),
                        EMail = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_E_Mail, record),
                        Fax = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Fax, record),
                        Gln = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_GlobalLocationNumber, record),
                        Name = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Name, record),
                        PartyId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Kundennummer, record),
                        Phone = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Telefon, record),
                        Street = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Straße, record),
                        Zip = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_PLZ, record),
                    }
                };
                // Bank data for the recipient, gated on its bank-name attribute.
                if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.Rechnungsempfänger_NamederBank))
                {

                    // Adds the single recipient account to the existing Accounts collection.
                    this.InvoiceParty.Accounts.Add(
                        new Account()
                        {
                            BankAccount = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Kontonummer, record),
                            BankCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_Bankleitzahl, record),
                            BankCountry = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_LandderBank, record),
                            BankName = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_NamederBank, record),
                            Iban = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_IBAN, record),
                            SwiftCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.Rechnungsempfänger_SWIFT_Code, record),
                        }
                    );

                }
                // Traces the finished InvoiceParty.
                _tools.Trace("Rechnung.ctor - InvoiceParty:\n" + this.InvoiceParty);
            }



            // The deviating invoice recipient becomes InvoiceRecipient, emitted as
            // invoice_recipient.
            if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.AbweichenderRechnungsempfänger_Name))
            {
                // The deviating recipient sets VAT id, tax number and address, but no BpAccountNo.
                this.InvoiceRecipient = new InvoiceParticipant()
                {
                    VatId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Umsatzsteuer_ID, record),
                    TaxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Steuernummer, record),
                    Address =
                    {
                        BoxNo = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Postfach, record),
                        City = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Ort, record),
                        Country = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Land, record),
                        EMail = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_E_Mail, record),
                        Fax = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Fax, record),
                        Gln = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_GlobalLocationNumber, record),
                        Name = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Name, record),
                        PartyId = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Kundennummer, record),
                        Phone = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Telefon, record),
                        Street = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Straße, record),
                        Zip = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_PLZ, record),
                    }
                };
                // Bank data for the deviating recipient, gated on its own bank-name attribute.
                if (datevQuery.DatevAttributes.ContainsKey(DatevAttributeType.AbweichenderRechnungsempfänger_NamederBank))
                {

                    // Adds the single account to the deviating recipient's existing Accounts
                    // collection.
                    this.InvoiceRecipient.Accounts.Add(
                        new Account()
                        {
                            BankAccount = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Kontonummer, record),
                            BankCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_Bankleitzahl, record),
                            BankCountry = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_LandderBank, record),
                            BankName = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_NamederBank, record),
                            Iban = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_IBAN, record),
                            SwiftCode = datevQuery.GetTextValue(DatevOnline.DatevAttributeType.AbweichenderRechnungsempfänger_SWIFT_Code, record),
                        }
                    );

                }
                // Traces the finished InvoiceRecipient.
                _tools.Trace("Rechnung.ctor - InvoiceRecipient:\n" + this.InvoiceRecipient);
            }

            // Reaching this trace means every mapped block was built without an exception.
            _tools.Trace("Rechnung.ctor - End");
        }

        /// <summary>
        /// Builds a new XElement tree on every call from the current property values; the model is
        /// not changed, and the result is not validated against the schema named in schemaLocation.
        /// </summary>
        public XElement ToXml()
        {
            // The checks run in this order and the first failure throws, so a model missing both
            // dates reports only the invoice date.
            if (!this.InvoiceDate.HasValue)
            {
                throw new InvalidOperationException("Invoicedate missing.");
            }
            if (!this.Deliverydate.HasValue)
            {
                throw new InvalidOperationException("Deliverydate missing.");
            }

            // IsNullOrWhiteSpace rejects "", "   " and null alike.
            if (String.IsNullOrWhiteSpace(this.GeneratorInfo))
            {
                throw new InvalidOperationException("GeneratorInfo missing.");
            }
            if (String.IsNullOrWhiteSpace(this.InvoiceId))
            {
                throw new InvalidOperationException("InvoiceId missing.");
            }

            // Every element created in this method is placed in this namespace; the attributes
            // stay unqualified except schemaLocation.
            XNamespace xmlns = "http://xml.datev.de/bedi/tps/invoice/v030";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            // The root starts with fixed descriptive attributes, the xsi prefix declaration,
            // invoice_info and the two main parties; an InvoiceParty or SupplierParty that is null
            // yields null content, which XElement ignores.
            XElement invoice = new XElement(xmlns + "invoice",
                                    new XAttribute("description", "DATEV Import invoices"),
                                    new XAttribute("version", "3.0"),
                                    new XAttribute("generating_system", "Torvarix AG - CRM DATEV Interface"),
                                    new XAttribute("generator_info", this.GeneratorInfo),
                                    new XAttribute("xml_data", "Kopie nur zur Verbuchung berechtigt nicht zum Vorsteuerabzug"),
                                    new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                                    new XAttribute(xsi + "schemaLocation", "http://xml.datev.de/bedi/tps/invoice/v030 Belegverwaltung_online_invoice_v030.xsd"),
                                    new XElement(xmlns + "invoice_info",
                                        new XAttribute("invoice_date", this.InvoiceDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                                        new XAttribute("invoice_type", this.InvoiceType.ToString()),
                                        new XAttribute("delivery_date", this.Deliverydate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                                        new XAttribute("invoice_id", this.InvoiceId)
                                ),

                                this.InvoiceParty?.ToXml("invoice_party"),
                                this.SupplierParty?.ToXml("supplier_party")
                                );


            // Accounting data follows the two main parties when it was built.
            if (this.AccountingInfo != null)
            {
                invoice.Add(this.AccountingInfo.ToXml());
            }

            // Dates are written as "yyyy-MM-dd" with the invariant culture and the time of day is
            // dropped: month 3 and day 5 become "03" and "05", whatever the thread culture.
            if (this.DeliveryDateStart.HasValue && this.DeliveryDateEnd.HasValue)
            {
                invoice.Add(new XElement(xmlns + "delivery_period",
                                        new XAttribute("delivery_date_start", this.DeliveryDateStart.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                                        new XAttribute("delivery_date_end", this.DeliveryDateEnd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                                        ));
            }

            // The remaining participants are appended in this fixed order after the delivery
            // period; reordering these blocks changes the element order of the output.
            if (this.InvoiceRecipient != null)
            {
                invoice.Add(this.InvoiceRecipient.ToXml("invoice_recipient"));
            }
            if (this.DeliveryParty != null)
            {
                invoice.Add(this.DeliveryParty.ToXml("delivery_party"));
            }
            if (this.DeliveryRecipient != null)
            {
                invoice.Add(this.DeliveryRecipient.ToXml("delivery_recipient"));
            }
            if (this.SupplierIssuer != null)
            {
                invoice.Add(this.SupplierIssuer.ToXml("supplier_issuer"));
            }


            // The collections follow the participants in this order, each emitted in list order;
            // an empty list adds nothing, and a null item throws NullReferenceException.
            foreach (var pc in this.PaymentConditions)
            {
                invoice.Add(pc.ToXml());
            }
            // Header info blocks come after all payment conditions.
            foreach (var aih in this.AdditionalInfoHeaders)
            {
                invoice.Add(aih.ToXml());
            }
            // Invoice lines come after the header info blocks.
            foreach (var rp in this.RechnungsPositionen)
            {
                invoice.Add(rp.ToXml());
            }
            // Totals come after all invoice lines.
            foreach (var ta in this.TotalAmounts)
            {
                invoice.Add(ta.ToXml());
            }
            // Footer info blocks are appended last.
            foreach (var aif in this.AdditionalInfoFooters)
            {
                invoice.Add(aif.ToXml());
            }



            // Returns the root element only; callers wrap or save it as needed.
            return invoice;
        }

    }
}
