/*
 * Covers the online export, which packs one XML file per invoice plus a document.xml index into a
 * zip archive attached to the export as archiv.zip. Archive opens that note from a run's result,
 * Entry parses one archive entry as XML, and Mapping and Export work as in the CSV export tests.
 * Most tests load the base scenario, remove or edit query and mapping rows, and check what the
 * archive then holds or leaves out, or the failure message when no invoice can be built.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using PluginHost;
using Xunit;

namespace Torvarix.Tests
{
    public class DatevOnlineTests
    {
        /// <summary>
        /// Lookups must use these namespaces: invoice files and the index use different ones, and
        /// an unqualified name finds nothing.
        /// </summary>
        static readonly XNamespace Invoice = "http://xml.datev.de/bedi/tps/invoice/v030";
        static readonly XNamespace Document = "http://xml.datev.de/bedi/tps/document/v03.0";

        static ZipArchive Archive(HostResult result)
        {
            // Single fails if no note or several notes are named archiv.zip.
            var note = result.Records("annotation").Single(annotation => (string)annotation["filename"] == "archiv.zip");
            // The archive reads from an in-memory copy of the decoded body; callers dispose it
            // with using.
            return new ZipArchive(new MemoryStream(Convert.FromBase64String((string)note["documentbody"])));
        }

        /// <summary>
        /// GetEntry gives null for an unknown name, so a missing entry ends in a
        /// NullReferenceException rather than a failed assertion.
        /// </summary>
        static XElement Entry(ZipArchive archive, string name) => XElement.Load(archive.GetEntry(name).Open());

        static JsonObject Mapping(JsonObject scenario, int field) =>
            scenario["records"].AsArray().Select(record => record.AsObject())
                .Single(record => (string)record["logicalName"] == "donau_datevattribute" && (int?)record["attributes"]["donau_datev_attribute_opt"]?["option"] == field);

        static Entity Export(HostResult result) => result.Records("donau_datev_export").Single();

        [Fact]
        public void Online_WritesTheInvoiceArchive()
        {
            var result = Scenario.Run("008-online.json");

            Assert.Null(result.Error);
            // The two invoices in the scenario give a record count of 2.
            Assert.Equal(2, Export(result)["donau_record_count_int"]);
            using var archive = Archive(result);
            // Invoice files come first, in query order, and document.xml is the last entry.
            Assert.Equal(new[] { "RE-2025-000123.xml", "RE-2025-000124.xml", "document.xml" }, archive.Entries.Select(entry => entry.FullName));
            var index = Entry(archive, "document.xml");
            // The index header carries the adviser number, and each invoice file is listed through
            // the datafile attribute of an extension element.
            Assert.Equal("1234567", index.Element(Document + "header").Element(Document + "consultantNumber").Value);
            Assert.Equal(new[] { "RE-2025-000123.xml", "RE-2025-000124.xml" }, index.Descendants(Document + "extension").Select(extension => (string)extension.Attribute("datafile")));
            var invoice = Entry(archive, "RE-2025-000123.xml");
            var info = invoice.Element(Invoice + "invoice_info");
            // Invoice dates are written in ISO year-month-day form, unlike the dates in the CSV
            // header.
            Assert.Equal(new[] { "2025-12-05", "Rechnung", "RE-2025-000123" }, new[] { (string)info.Attribute("invoice_date"), (string)info.Attribute("invoice_type"), (string)info.Attribute("invoice_id") });
            Assert.Equal("Fabrikam GmbH", (string)invoice.Element(Invoice + "invoice_party").Element(Invoice + "address").Attribute("name"));
            Assert.Equal(new[] { "Beratung", "Schulung" }, invoice.Elements(Invoice + "invoice_item_list").Select(item => (string)item.Attribute("description_short")));
            var total = invoice.Element(Invoice + "total_amount");
            // Trace: net 1000.00 plus tax 190.00 gives gross 1190.00; unlike the CSV files,
            // amounts use a decimal point.
            Assert.Equal("1190.00", (string)total.Attribute("total_gross_amount_excluding_third-party_collection"));
            Assert.Equal("1000.00", (string)total.Attribute("net_total_amount"));
            Assert.Equal("190.00", (string)total.Element(Invoice + "tax_line").Attribute("tax_amount"));
            // One protocol record per invoice and a single mail are written, as with the CSV
            // exports.
            Assert.Equal(2, result.Records("donau_datevprotocol").Length);
            Assert.Single(result.Records("email"));
        }

        [Fact]
        public void Online_WithoutTotalAmountQueryFails()
        {
            // Without the total amount query the export fails with the nothing-to-export message.
            var export = Export(Scenario.Run("008-online-incomplete.json"));

            Assert.Equal(946410001, export.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.Equal("Keine Datensätze zu Exportieren.", export["donau_error_message_str"]);
        }

        [Fact]
        public void Online_InvoiceTypeAndDirectionComeFromTheMapping()
        {
            var scenario = Scenario.Load("008-online.json");
            // Invoice type and direction come from the mapping defaults; setting them changes the
            // second invoice's type and every property value in the index.
            Mapping(scenario, 946410101)["attributes"]["donau_default_value_str"] = "Gutschrift/Rechnungskorrektur";
            Mapping(scenario, 946410105)["attributes"]["donau_default_value_str"] = "Incoming";
            using (var archive = Archive(Scenario.Run(scenario)))
            {
                Assert.Equal("Gutschrift/Rechnungskorrektur", (string)Entry(archive, "RE-2025-000124.xml").Element(Invoice + "invoice_info").Attribute("invoice_type"));
                Assert.All(Entry(archive, "document.xml").Descendants(Document + "property"), property => Assert.Equal("Incoming", (string)property.Attribute("value")));
            }

            // A type the export does not accept drops every invoice, again ending with nothing to
            // export.
            Mapping(scenario, 946410101)["attributes"]["donau_default_value_str"] = "Quittung";
            Assert.Equal("Keine Datensätze zu Exportieren.", Export(Scenario.Run(scenario))["donau_error_message_str"]);
        }

        [Fact]
        public void Online_TaxLinesBelongToTheirTotalsAndLeaveOutZeros()
        {
            var scenario = Scenario.Load("008-online.json");
            // Mapping the tax amount to the fixed value 0 makes each tax line leave out its
            // tax_amount attribute.
            Mapping(scenario, 946415003)["attributes"]["donau_crm_attribute_name_str"] = null;
            Mapping(scenario, 946415003)["attributes"]["donau_default_value_str"] = "0";

            using var archive = Archive(Scenario.Run(scenario));

            // The second invoice keeps a single tax line, whose net amount is still written.
            var taxLine = Assert.Single(Entry(archive, "RE-2025-000124.xml").Element(Invoice + "total_amount").Elements(Invoice + "tax_line"));
            Assert.Equal("250.50", (string)taxLine.Attribute("net_price_line_amount"));
            Assert.Null(taxLine.Attribute("tax_amount"));
        }

        [Fact]
        public void Online_LeavesOutWhatIsNotMapped()
        {
            var scenario = Scenario.Load("008-online.json");
            var records = scenario["records"].AsArray();
            // No price query, no recipient name, and neither item description nor currency values.
            records.Remove(records.Single(record => (string)record["id"] == "5f6a7b8c-0000-4000-8000-000000000050"));
            records.Remove(Mapping(scenario, 946410202));
            Mapping(scenario, 946411003)["attributes"]["donau_crm_attribute_name_str"] = null;
            Mapping(scenario, 946414006)["attributes"]["donau_crm_attribute_name_str"] = null;

            var result = Scenario.Run(scenario);

            // Unmapped values do not fail the export; both invoices are still written.
            Assert.Equal(2, Export(result)["donau_record_count_int"]);
            using var archive = Archive(result);
            var invoice = Entry(archive, "RE-2025-000123.xml");
            // Missing values drop the element or attribute entirely instead of writing empty ones.
            Assert.Null(invoice.Element(Invoice + "invoice_party"));
            Assert.Equal(2, invoice.Elements(Invoice + "invoice_item_list").Count(item => item.Attribute("description_short") == null));
            Assert.Null(invoice.Element(Invoice + "total_amount").Attribute("currency"));
        }

        [Fact]
        public void Online_DocumentsWithTheSameNameGetEntriesOfTheirOwn()
        {
            var scenario = Scenario.Load("008-online.json");
            var records = scenario["records"].AsArray();
            var interfaceId = (string)records.Single(record => (string)record["logicalName"] == "donau_datevinterface")["id"];
            // Adds a documents query over annotations, type 946420000 and correlated by
            // annotationid, on the same interface as the invoice queries.
            records.Add(JsonNode.Parse($$"""{ "logicalName": "donau_datevquery", "id": "5f6a7b8c-0000-4000-8000-000000000090", "attributes": { "statecode": { "option": 0 }, "donau_datevinterfaceid": { "ref": { "entity": "donau_datevinterface", "id": "{{interfaceId}}" } }, "donau_query_type_opt": { "option": 946420000 }, "donau_name_str": "Belege", "donau_correlation_attribute_str": "annotationid", "donau_fetchxml_str": "<fetch><entity name='annotation'><attribute name='annotationid' /><attribute name='filename' /><attribute name='documentbody' /><attribute name='objectid' /></entity></fetch>" } }"""));
            // Maps each annotation's object, file name and body onto the three document fields.
            foreach (var (field, column) in new[] { (946420001, "objectid"), (946420002, "filename"), (946420003, "documentbody") })
            {
                records.Add(JsonNode.Parse($$"""{ "logicalName": "donau_datevattribute", "attributes": { "donau_datevqueryid": { "ref": { "entity": "donau_datevquery", "id": "5f6a7b8c-0000-4000-8000-000000000090" } }, "donau_datev_attribute_opt": { "option": {{field}} }, "donau_crm_attribute_name_str": "{{column}}" } }"""));
            }
            // Gives each invoice one note named Beleg.pdf whose body is the invoice id's bytes, so
            // the two files differ in content.
            foreach (var invoiceId in new[] { "7b8c9d0e-0000-4000-8000-000000000001", "7b8c9d0e-0000-4000-8000-000000000002" })
            {
                records.Add(JsonNode.Parse($$"""{ "logicalName": "annotation", "attributes": { "filename": "Beleg.pdf", "documentbody": "{{Convert.ToBase64String(Guid.Parse(invoiceId).ToByteArray())}}", "objectid": { "ref": { "entity": "invoice", "id": "{{invoiceId}}" } } } }"""));
            }

            using var archive = Archive(Scenario.Run(scenario));

            // Each document follows its invoice; the second Beleg.pdf gets the suffix _2 so the
            // two entries keep distinct names.
            Assert.Equal(new[] { "RE-2025-000123.xml", "Beleg.pdf", "RE-2025-000124.xml", "Beleg_2.pdf", "document.xml" }, archive.Entries.Select(entry => entry.FullName));
            // Extensions without a name attribute are filtered out, leaving only the two document
            // names.
            Assert.Equal(new[] { "Beleg.pdf", "Beleg_2.pdf" }, Entry(archive, "document.xml").Descendants(Document + "extension").Select(extension => (string)extension.Attribute("name")).Where(name => name != null));
        }

        [Fact]
        public void Online_DuplicateInvoiceRowsGiveOneInvoice()
        {
            var scenario = Scenario.Load("008-online.json");
            // Picks the invoice query by its name; some rows have no attributes, hence the
            // null-conditional.
            var query = scenario["records"].AsArray().First(record => (string)record["attributes"]?["donau_name_str"] == "Rechnungen");
            // Joining the lines repeats each invoice once per line.
            query["attributes"]["donau_fetchxml_str"] = ((string)query["attributes"]["donau_fetchxml_str"]).Replace("</entity></fetch>", "<link-entity name='invoicedetail' from='invoiceid' to='invoiceid' alias='Line'><attribute name='lineitemnumber' /></link-entity></entity></fetch>");

            var result = Scenario.Run(scenario);

            // Repeated rows collapse per invoice: two invoices, two XML files plus the index, and
            // the first invoice lists its two items once each.
            Assert.Equal(2, Export(result)["donau_record_count_int"]);
            using var archive = Archive(result);
            Assert.Equal(3, archive.Entries.Count);
            Assert.Equal(2, Entry(archive, "RE-2025-000123.xml").Elements(Invoice + "invoice_item_list").Count());
        }

        [Fact]
        public void RetrieveMultiple_RequestRunsTheExport()
        {
            // A RetrieveMultiple on the export runs the whole export, and the answer is the row
            // count as text.
            var result = Scenario.Run("008-retrievemultiple.json");

            Assert.Equal("3", result.Answer());
            var note = Assert.Single(result.Records("annotation"));
            Assert.StartsWith("EXTF_Buchungsstapel_2025-12_", (string)note["filename"]);
            Assert.Single(result.Records("email"));
        }

        [Fact]
        public void RetrieveMultiple_OtherQueriesAreLeftAlone()
        {
            var result = Scenario.Run("008-retrievemultiple-other.json");

            // A query the export does not handle comes back with its entity collection as
            // returned, and no answer or file is made.
            Assert.Equal("DATEV Export", ((EntityCollection)result.Context.OutputParameters["BusinessEntityCollection"]).Entities.Single()["donau_name_str"]);
            Assert.Null(result.Answer());
            Assert.Empty(result.Records("annotation"));
        }
    }
}
