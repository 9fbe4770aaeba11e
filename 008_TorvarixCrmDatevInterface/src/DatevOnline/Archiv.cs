/*
 * Collects invoices and their dependent records from CRM query results and packs them into one zip
 * export. Fill groups the queries by type and creates one invoice per distinct correlation value.
 * It then hangs items, prices, accounting entries, totals, tax lines, payment terms with their
 * bonuses, discounts and rebates, and attached files onto the matching parents through correlation
 * dictionaries. GetExportFile then writes one XML entry per invoice, each attached file under a
 * unique name, and a document.xml index that lists them. Fill has to run before GetExportFile,
 * because the export only reads Rechnungen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using static Torvarix.Crm.DatevInterface.Types;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public class Archiv
    {
        /// <summary>
        /// Fill uses this for tracing, for the configuration that holds the zero-invoice flag, and
        /// for event log entries, so Fill needs a non-null instance.
        /// </summary>
        private readonly Tools _tools;

        public string ConsultantNumber { get; set; }

        public string ClientNumber { get; set; }

        public string ClientName { get; set; }

        /// <summary>
        /// Invoices in export order. Fill appends to this list and GetExportFile writes one entry
        /// per element. A second Fill call appends its invoices after those of the first call.
        /// </summary>
        public List<Rechnung> Rechnungen { get; set; }

        /// <summary>
        /// Starts with an empty invoice list. The three header strings go unchanged into the header
        /// of document.xml.
        /// </summary>
        public Archiv(string clientName, string clientNumber, string consultantNumber, Tools tools)
        {
            Rechnungen = new List<Rechnung>();
            ClientName = clientName;
            ClientNumber = clientNumber;
            ConsultantNumber = consultantNumber;
            _tools = tools;
        }

        /// <summary>
        /// Formats both numbers with the invariant culture so the header text does not depend on
        /// the thread culture.
        /// </summary>
        public Archiv(DatevInterfaceInfos datevInterfaceInfos, Tools tools) : this(
            datevInterfaceInfos.ClientName,
            datevInterfaceInfos.MandantenNummer.ToString(CultureInfo.InvariantCulture),
            datevInterfaceInfos.BeraterNummer.ToString(CultureInfo.InvariantCulture),
            tools)
        { }

        /// <summary>
        /// Builds the index document and the zip in one pass over Rechnungen and returns the zip
        /// bytes under the name archiv.zip. Each call creates a new guid and reads the current
        /// local time, so two exports of the same data differ. The time is written without an
        /// offset.
        /// </summary>
        public ExportFile GetExportFile()
        {
            XNamespace ns = "http://xml.datev.de/bedi/tps/document/v03.0";
            XNamespace xsins = "http://www.w3.org/2001/XMLSchema-instance";
            XElement root = new XElement(ns + "archive",
                new XAttribute("version", "3.0"),
                new XAttribute("guid", Guid.NewGuid()),
                new XAttribute("generatingSystem", "Torvarix AG - CRM DATEV Interface"),
                new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                new XAttribute(xsins + "schemaLocation", "http://xml.datev.de/bedi/tps/document/v03.0 Document_v030.xsd"),
                new XElement(ns + "header",
                    new XElement(ns + "date", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")),
                    new XElement(ns + "consultantNumber", ConsultantNumber),
                    new XElement(ns + "clientNumber", ClientNumber),
                    new XElement(ns + "clientName", ClientName)
                )
            );
            // The content element is attached to root now and filled during the loop. Root is
            // saved only after the loop, so by then it holds one document element per invoice.
            XElement content = new XElement(ns + "content");
            root.Add(content);

            using (MemoryStream memStream = new MemoryStream())
            {
                // leaveOpen is true so memStream stays usable after the archive is disposed.
                // ZipArchive writes its central directory when it is disposed, so the bytes may
                // only be read after this block ends.
                using (ZipArchive archive = new ZipArchive(memStream, ZipArchiveMode.Create, true))
                {
                    // The names in the archive so far; the index is added under its name last.
                    var entryNames = new HashSet<string> { "document.xml" };
                    foreach (Rechnung rechnung in Rechnungen)
                    {
                        // One document element per invoice. Its first extension points to the
                        // invoice's XML entry by InvoiceId and records the direction's name as
                        // InvoiceType; an extension for each attached file is appended below.
                        XElement document = new XElement(ns + "document",
                            new XElement(ns + "extension",
                            new XAttribute(xsins + "type", "Invoice"),
                            new XAttribute("datafile", rechnung.InvoiceId + ".xml"),
                            new XElement(ns + "property",
                                new XAttribute("key", "InvoiceType"),
                                new XAttribute("value", rechnung.InvoiceDirection.ToString())
                            ))
                        );
                        content.Add(document);
                        
                        ZipArchiveEntry invoiceFileEntry = archive.CreateEntry(rechnung.InvoiceId + ".xml");
                        // Reserving the invoice file name means an attachment with the same name,
                        // such as A100.xml, is stored as A100_2.xml instead of sharing the entry
                        // name.
                        entryNames.Add(rechnung.InvoiceId + ".xml");

                        using (Stream filestream = invoiceFileEntry.Open())
                        {
                            rechnung.ToXml().Save(filestream);
                        }

                        // Belege maps file name to content, so names are unique within one
                        // invoice. Different invoices may still bring the same name, which the
                        // renaming below resolves.
                        foreach (KeyValuePair<string, byte[]> file in rechnung.Belege)
                        {
                            // Remove invalid chars from filename
                            Regex regex = new Regex("[^a-zA-Z0-9-_ \\.]");
                            // Every character outside letters, digits, hyphen, underscore, space
                            // and dot becomes an underscore, so "Beleg/1ä.pdf" becomes
                            // "Beleg_1_.pdf". A name already in the archive, from another invoice
                            // or collapsed so, gets a number before its extension: "Beleg_2.pdf".
                            string cleanFilename = regex.Replace(file.Key, "_");
                            string newFilename = cleanFilename;
                            // Add both tests the name and reserves it: it returns false while the
                            // name is taken. The suffix then counts up from 2 on the cleaned base
                            // name until a free name is found. For example, with a.pdf and a_2.pdf
                            // already taken, the result is a_3.pdf.
                            for (int occurrence = 2; !entryNames.Add(newFilename); occurrence++)
                            {
                                newFilename = Path.GetFileNameWithoutExtension(cleanFilename) + "_" + occurrence + Path.GetExtension(cleanFilename);
                            }

                            // The index names the file by the same final name as its zip entry, so
                            // renamed attachments still match.
                            document.Add(new XElement(ns + "extension",
                                new XAttribute(xsins + "type", "File"),
                                new XAttribute("name", newFilename)));

                            ZipArchiveEntry beleg = archive.CreateEntry(newFilename);
                            using (Stream beleg_stream = beleg.Open())
                            {
                                // The bytes are written unchanged; an empty array gives an empty
                                // entry.
                                beleg_stream.Write(file.Value, 0, file.Value.Length);
                            }
                        }
                    }

                    // Written after every invoice has added its document element to content.
                    // Because document.xml was reserved at the start, an attachment called
                    // document.xml is stored as document_2.xml and cannot replace the index.
                    ZipArchiveEntry zipFile = archive.CreateEntry("document.xml");

                    using (Stream filestream = zipFile.Open())
                    {
                        root.Save(filestream);
                    }
                }
                // This point is reached only after the archive was disposed, so ToArray returns
                // the complete zip.
                return new ExportFile()
                {
                    Bytes = memStream.ToArray(),
                    Filename = "archiv.zip"
                };
            }
        }

        /// <summary>
        /// Füllt das Archiv anhand der Datevqueries auf. Kann mehrfach aufgerufen werden.
        /// </summary>
        /// <param name="queries"></param>
        public void Fill(IEnumerable<DatevQuery> queries)
        {
            // Stages run in dependency order: invoices, then items with their prices and
            // accounting entries, totals with their tax lines, payment terms with bonuses,
            // discounts and rebates, and finally files. Each stage finds parents in a dictionary
            // filled by an earlier stage, so moving a stage ahead of its parent would leave every
            // child unmatched. The dictionaries are local to one call, so on repeated calls
            // children attach only to invoices created in the same call. WriteProtokoll is called
            // on each query after its entities are handled.
            _tools.Trace("Archiv.Fill - Start");
            // Groups the queries by type and keeps their input order, so several queries of one
            // type are processed one after another.
            Dictionary<DatevQueryType, List<DatevQuery>> datevQueriesSortedByType = new Dictionary<DatevQueryType, List<DatevQuery>>();
            _tools.Trace("Archiv.Fill - Sorting Queries");
            foreach (DatevQuery query in queries)
            {
                _tools.Trace("Archiv.Fill - Query.Id: " + query.Id + " Query.DatevQueryType: " + query.DatevQueryType);
                if (datevQueriesSortedByType.ContainsKey(query.DatevQueryType))
                {
                    datevQueriesSortedByType[query.DatevQueryType].Add(query);
                }
                else
                {
                    datevQueriesSortedByType.Add(query.DatevQueryType, new List<DatevQuery>() { query });
                }
            }

            // If any of the three mandatory types is missing, this throws before anything is added
            // to Rechnungen. For example, with Invoice and TotalAmount present but no Tax, the
            // second operand is true. All other types are optional and are only read with
            // TryGetValue.
            if (!(datevQueriesSortedByType.ContainsKey(DatevQueryType.Invoice)
                && datevQueriesSortedByType.ContainsKey(DatevQueryType.TotalAmount))
                || !datevQueriesSortedByType.ContainsKey(DatevQueryType.Tax))
            {
                // Kritischer Fehler. Es sollten immer 3 Queries vorliegen, auch wenn die Rechnung leer ist.
                throw new InvalidOperationException("Incomplete data.");
            }

            _tools.Trace("Archiv.Fill - Invoices");
            // Keys are the values returned for CorrelationValue and are compared with Equals. A
            // null correlation value would make the dictionary throw.
            Dictionary<object, Rechnung> rechnungMitCorrelation = new Dictionary<object, Rechnung>();
            foreach (DatevQuery query in datevQueriesSortedByType[DatevQueryType.Invoice])
            {
                foreach (Entity entity in query.CrmResults.Entities)
                {
                    // Only the first entity with a given correlation value becomes an invoice and
                    // receives child records; later rows of the same invoice are skipped.
                    Rechnung xmlRechnung = new Rechnung(query, entity, _tools);
                    object correlationValue = query.GetValue(DatevAttributeType.CorrelationValue, entity);
                    if (!rechnungMitCorrelation.ContainsKey(correlationValue))
                    {
                        Rechnungen.Add(xmlRechnung);
                        rechnungMitCorrelation.Add(correlationValue, xmlRechnung);
                    }
                    else
                    {
                        _tools.Trace("Archiv.Fill - duplicate Invoice found. correlationValue: " + correlationValue);
                    }
                }
                query.WriteProtokoll();
            }

            _tools.Trace("Archiv.Fill - Invoice Items");
            // Only items whose invoice was found are registered here, so prices and accounting
            // entries can only land on items of known invoices.
            Dictionary<object, RechnungsPosition> rechnungspositionenMitCorrelation = new Dictionary<object, RechnungsPosition>();
            if (datevQueriesSortedByType.TryGetValue(DatevQueryType.InvoiceItem, out List<DatevQuery> datevQueriesForInvoiceItems))
            {
                foreach (DatevQuery query in datevQueriesForInvoiceItems)
                {
                    foreach (Entity entity in query.CrmResults.Entities)
                    {
                        RechnungsPosition invoiceItem = new RechnungsPosition(query, entity);
                        _tools.Trace("Archiv.Fill - invoiceItem.Id: " + entity.Id);
                        _tools.Trace("Archiv.Fill - invoiceItem:\n" + invoiceItem);
                        object rechnungCorellationValue = query.GetValue(DatevAttributeType.Rechnungsposition_Rechnung, entity);
                        // A lookup field returns an EntityReference, which would never equal a
                        // plain key. Reducing it to its Id matches a parent only when the parent's
                        // correlation value is that same Guid. Every parent lookup below uses the
                        // same reduction.
                        if (rechnungCorellationValue is EntityReference err)
                        {
                            rechnungCorellationValue = err.Id;
                        }

                        // Items of unknown invoices are traced and dropped.
                        if (!rechnungMitCorrelation.ContainsKey(rechnungCorellationValue))
                        {
                            _tools.Trace("Archiv.Fill - Invoice not found: " + rechnungCorellationValue);
                        }
                        else
                        {
                            // The item joins its invoice before the duplicate check. An item with
                            // a repeated correlation value therefore still appears in the invoice,
                            // but gets no prices or accounting entries; those go to the first item
                            // registered under that value.
                            rechnungMitCorrelation[rechnungCorellationValue].RechnungsPositionen.Add(invoiceItem);

                            object correlationValue = query.GetValue(DatevAttributeType.CorrelationValue, entity);
                            if (!rechnungspositionenMitCorrelation.ContainsKey(correlationValue))
                            {
                                rechnungspositionenMitCorrelation.Add(correlationValue, invoiceItem);
                            }
                            else
                            {
                                _tools.Trace("Archiv.Fill - duplicate Invoice Item found. correlationValue: " + correlationValue);
                            }
                        }
                    }
                    query.WriteProtokoll();
                }

                // This loop sits inside the item branch, so price queries are ignored when no item
                // query exists.
                _tools.Trace("Archiv.Fill - Invoice Items Price");
                // Price queries are optional: without one the invoice items keep no price.
                foreach (DatevQuery query in datevQueriesSortedByType.GetValueOrDefault(DatevQueryType.Price, new List<DatevQuery>()))
                {
                    foreach (Entity entity in query.CrmResults.Entities)
                    {
                        PriceLineAmount priceLineAmount = new PriceLineAmount(query, entity);
                        _tools.Trace("Archiv.Fill - invoiceItem.Id: " + entity.Id);
                        _tools.Trace("Archiv.Fill - PriceLineAmount:\n" + priceLineAmount);
                        object rechnungspositionCorellationValue = query.GetValue(DatevAttributeType.Rechnungsposition_Preis_Rechnungsposition, entity);
                        if (rechnungspositionCorellationValue is EntityReference err)
                        {
                            rechnungspositionCorellationValue = err.Id;
                        }

                        if (!rechnungspositionenMitCorrelation.ContainsKey(rechnungspositionCorellationValue))
                        {
                            _tools.Trace("Archiv.Fill - Invoice Item not found: " + rechnungspositionCorellationValue);
                        }
                        else
                        {
                            rechnungspositionenMitCorrelation[rechnungspositionCorellationValue].PriceLineAmounts.Add(priceLineAmount);
                        }
                    }
                    query.WriteProtokoll();
                }
            }
            _tools.Trace("Archiv.Fill -Invoice Items AccountingInfo");
            // Each accounting entry is built before its parent lookup, so an unmatched row is
            // traced with its full content and then dropped.
            if (datevQueriesSortedByType.TryGetValue(DatevQueryType.AccountingInfo, out List<DatevQuery> datevQueriesForAccountingInfos))
            {
                foreach (DatevQuery query in datevQueriesForAccountingInfos)
                {
                    foreach (Entity entity in query.CrmResults.Entities)
                    {
                        AccountingInfo accountingInfo = new AccountingInfo()
                        {
                            AccountNo = query.GetTextValue(DatevAttributeType.Rechnungsposition_Kontierung_Sachkontonummer, entity),
                            BookingText = query.GetTextValue(DatevAttributeType.Rechnungsposition_Kontierung_Buchungstext, entity),
                            BuCode = query.GetTextValue(DatevAttributeType.Rechnungsposition_Kontierung_BU_Schlüssel, entity),
                            CostAmount = query.GetNumberValue(DatevAttributeType.Rechnungsposition_Kontierung_KOST_Menge, entity),
                            CostCategoryId = query.GetTextValue(DatevAttributeType.Rechnungsposition_Kontierung_KOST1, entity),
                            CostCategoryId2 = query.GetTextValue(DatevAttributeType.Rechnungsposition_Kontierung_KOST2, entity),
                            EUTaxRate = query.GetNumberValue(DatevAttributeType.Rechnungsposition_Kontierung_EU_Steuersatz, entity),
                            ExchangeRate = query.GetNumberValue(DatevAttributeType.Rechnungsposition_Kontierung_Umrechnungskurs, entity)
                        };
                        _tools.Trace("Archiv.Fill - AccountingInfo.Id: " + entity.Id);
                        _tools.Trace("Archiv.Fill - AccountingInfo:\n" + accountingInfo);

                        object rechnungspositionCorellationValue = query.GetValue(DatevAttributeType.Rechnungsposition_Kontierung_Rechnungsposition, entity);
                        if (rechnungspositionCorellationValue is EntityReference err)
                        {
                            rechnungspositionCorellationValue = err.Id;
                        }

                        if (!rechnungspositionenMitCorrelation.ContainsKey(rechnungspositionCorellationValue))
                        {
                            _tools.Trace("Archiv.Fill - Invoice Item not found: " + rechnungspositionCorellationValue);
                        }
                        else
                        {
                            rechnungspositionenMitCorrelation[rechnungspositionCorellationValue].AccountingInfos.Add(accountingInfo);
                        }
                    }
                    query.WriteProtokoll();
                }
            }
            _tools.Trace("Archiv.Fill - Total Amount");
            // Keyed by each total's own correlation value; the tax stage reads this dictionary to
            // find the total that a tax line belongs to.
            Dictionary<object, TotalAmount> totalAmountset = new Dictionary<object, TotalAmount>();
            foreach (DatevQuery query in datevQueriesSortedByType[DatevQueryType.TotalAmount])
            {
                foreach (Entity entity in query.CrmResults.Entities)
                {
                    // The flag counts only when the configuration holds the key, and the stored
                    // value must then be a bool or the cast throws. Without the key, false is
                    // passed.
                    TotalAmount totalAmount = new TotalAmount(query, entity,
                        _tools.Configuration.ContainsKey("NoZeroInvoices")
                        && (bool)_tools.Configuration["NoZeroInvoices"]);
                    _tools.Trace("Archiv.Fill - TotalAmount.Id: " + entity.Id);
                    _tools.Trace("Archiv.Fill - TotalAmount:\n" + totalAmount);
                    object rechnungCorellationValue = query.GetValue(DatevAttributeType.Rechnungsbetrag_Rechnung, entity);
                    if (rechnungCorellationValue is EntityReference err)
                    {
                        rechnungCorellationValue = err.Id;
                    }

                    if (!rechnungMitCorrelation.ContainsKey(rechnungCorellationValue))
                    {
                        _tools.Trace("Archiv.Fill - Invoice not found: " + rechnungCorellationValue);
                    }
                    else
                    {
                        // As with items, a total with a repeated correlation value stays on its
                        // invoice, but its tax lines go to the first total registered under that
                        // value.
                        rechnungMitCorrelation[rechnungCorellationValue].TotalAmounts.Add(totalAmount);

                        object correlationValue = query.GetValue(DatevAttributeType.CorrelationValue, entity);
                        if (!totalAmountset.ContainsKey(correlationValue))
                        {
                            totalAmountset.Add(correlationValue, totalAmount);
                        }
                        else
                        {
                            _tools.Trace("Archiv.Fill - duplicate TotalAmount found. correlationValue: " + correlationValue);
                        }
                    }
                }
                query.WriteProtokoll();
            }

            _tools.Trace("Archiv.Fill - Total Amount Tax");
            foreach (DatevQuery query in datevQueriesSortedByType[DatevQueryType.Tax])
            {
                foreach (Entity entity in query.CrmResults.Entities)
                {
                    TaxLine taxLine = new TaxLine(query, entity);
                    _tools.Trace("Archiv.Fill - TaxLine.Id: " + entity.Id);
                    _tools.Trace("Archiv.Fill - TaxLine:\n" + taxLine);
                    object rechnungCorellationValue = query.GetValue(DatevAttributeType.Steuerposition_RechnungsbetragCorrelation, entity);
                    if (rechnungCorellationValue is EntityReference err)
                    {
                        rechnungCorellationValue = err.Id;
                    }

                    // Tax lines are matched to totals, not to invoices, so a tax line whose total
                    // was dropped for an unknown invoice is dropped too.
                    if (!totalAmountset.ContainsKey(rechnungCorellationValue))
                    {
                        _tools.Trace("Archiv.Fill - TotalAmount not found: " + rechnungCorellationValue);
                    }
                    else
                    {
                        totalAmountset[rechnungCorellationValue].TaxLines.Add(taxLine);
                    }
                }
                query.WriteProtokoll();
            }

            _tools.Trace("Archiv.Fill - PaymentConditions");
            if (datevQueriesSortedByType.TryGetValue(DatevQueryType.PaymentConditions, out List<DatevQuery> datevQueriesForPaymentConditions))
            {
                // This dictionary exists only when payment-term queries exist, which is why bonus,
                // discount and rebate queries are read only inside this branch; without payment
                // terms they are skipped.
                Dictionary<object, PaymentConditions> paymentConditionsSet = new Dictionary<object, PaymentConditions>();
                foreach (DatevQuery query in datevQueriesForPaymentConditions)
                {
                    foreach (Entity entity in query.CrmResults.Entities)
                    {
                        PaymentConditions paymentCondition = new PaymentConditions(query, entity);

                        object rechnungCorellationValue = query.GetValue(DatevAttributeType.Zahlungsbedingungen_Rechnung, entity);
                        if (rechnungCorellationValue is EntityReference err)
                        {
                            rechnungCorellationValue = err.Id;
                        }

                        // Payment terms of unknown invoices are skipped without a trace, unlike
                        // items and totals.
                        if (!rechnungMitCorrelation.ContainsKey(rechnungCorellationValue))
                        {
                            continue;
                        }
                        rechnungMitCorrelation[rechnungCorellationValue].PaymentConditions.Add(paymentCondition);

                        object correlationValue = query.GetValue(DatevAttributeType.CorrelationValue, entity);
                        if (!paymentConditionsSet.ContainsKey(correlationValue))
                        {
                            paymentConditionsSet.Add(correlationValue, paymentCondition);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    query.WriteProtokoll();
                }

                if (datevQueriesSortedByType.TryGetValue(DatevQueryType.Bonus, out List<DatevQuery> datevQueriesForBonus))
                {
                    foreach (DatevQuery query in datevQueriesForBonus)
                    {
                        foreach (Entity entity in query.CrmResults.Entities)
                        {
                            Bonus bonus = new Bonus(query, entity);

                            object internCorrelationValue = query.GetValue(DatevAttributeType.Bonus_Zahlungsbedingungen, entity);
                            if (internCorrelationValue is EntityReference err)
                            {
                                internCorrelationValue = err.Id;
                            }

                            // Bonuses here, and discounts and rebates below, attach to the first
                            // payment term registered under the referenced value. Unmatched rows
                            // are skipped without a trace.
                            if (!paymentConditionsSet.ContainsKey(internCorrelationValue))
                            {
                                continue;
                            }
                            paymentConditionsSet[internCorrelationValue].Bonuses.Add(bonus);
                        }
                        query.WriteProtokoll();
                    }
                }
                if (datevQueriesSortedByType.TryGetValue(DatevQueryType.Discount, out List<DatevQuery> datevQueriesForDiscount))
                {
                    foreach (DatevQuery query in datevQueriesForDiscount)
                    {
                        foreach (Entity entity in query.CrmResults.Entities)
                        {
                            Discount discount = new Discount(query, entity);

                            object internCorrelationValue = query.GetValue(DatevAttributeType.Skonto_Zahlungsbedingungen, entity);
                            if (internCorrelationValue is EntityReference err)
                            {
                                internCorrelationValue = err.Id;
                            }

                            if (!paymentConditionsSet.ContainsKey(internCorrelationValue))
                            {
                                continue;
                            }
                            paymentConditionsSet[internCorrelationValue].Discounts.Add(discount);
                        }
                        query.WriteProtokoll();
                    }
                }
                if (datevQueriesSortedByType.TryGetValue(DatevQueryType.Rebate, out List<DatevQuery> datevQueriesForRebate))
                {
                    foreach (DatevQuery query in datevQueriesForRebate)
                    {
                        foreach (Entity entity in query.CrmResults.Entities)
                        {
                            Rebate rebate = new Rebate(query, entity);

                            object internCorrelationValue = query.GetValue(DatevAttributeType.Rabatt_Zahlungsbedingungen, entity);
                            if (internCorrelationValue is EntityReference err)
                            {
                                internCorrelationValue = err.Id;
                            }

                            if (!paymentConditionsSet.ContainsKey(internCorrelationValue))
                            {
                                continue;
                            }
                            paymentConditionsSet[internCorrelationValue].Rebates.Add(rebate);
                        }
                        query.WriteProtokoll();
                    }
                }
            }

            _tools.Trace("Archiv.Fill - Dokumente");
            if (datevQueriesSortedByType.TryGetValue(DatevQueryType.Document, out List<DatevQuery> datevQueriesForDocuments))
            {
                foreach (DatevQuery query in datevQueriesForDocuments)
                {
                    foreach (Entity entity in query.CrmResults.Entities)
                    {
                        string belegName = query.GetTextValue(DatevAttributeType.Dokument_Filename, entity);
                        // The file content arrives as Base64 text. FromBase64String throws on text
                        // that is not valid Base64, and that exception ends the whole Fill call.
                        byte[] beleg = Convert.FromBase64String(query.GetTextValue(DatevAttributeType.Dokument_File, entity));
                        _tools.Trace("Archiv.Fill - belegName: " + belegName);
                        _tools.Trace("Archiv.Fill - beleg.Lenght: " + beleg.Length);

                        object correlationValue = query.GetValue(DatevAttributeType.Dokument_Rechnung, entity);
                        if (correlationValue is EntityReference err)
                        {
                            correlationValue = err.Id;
                        }

                        // Files of unknown invoices are skipped without a trace or log entry.
                        if (!rechnungMitCorrelation.TryGetValue(correlationValue, out Rechnung rechnung))
                        {
                            continue;
                        }

                        Dictionary<string, byte[]> belegeDerRechnung = rechnung.Belege;
                        // File names are unique per invoice: a second file with the same name is
                        // not stored, the first content stays, and a warning goes to the event
                        // log. The name is kept as given; GetExportFile cleans and numbers it when
                        // writing the zip.
                        if (!belegeDerRechnung.ContainsKey(belegName))
                        {
                            belegeDerRechnung.Add(belegName, beleg);
                        }
                        else
                        {
                            _tools.WriteLogEntry(42, string.Format("Doppelter Beleg: {0} Correlation: {1}", belegName, correlationValue), string.Empty, EventLogEntryType.Warning);
                        }
                    }
                    query.WriteProtokoll();
                }
            }
            _tools.Trace("Archiv.Fill - End");
        }
    }
}
