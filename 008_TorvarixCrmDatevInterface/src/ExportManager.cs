/*
 * Builds a DATEV export for one request. It loads the interface settings, runs the interface's
 * stored FetchXML queries for the requested period, and turns the results into either CSV files or
 * an online archive. It then delivers them as an e-mail with attachments, notes on the export
 * record, or both. Protocol entities gathered along the way wait in one queue and are created only
 * at the end of Process, after delivery. Process is the entry point, and every other method works
 * through the same Tools service context.
 */
namespace Torvarix.Crm.DatevInterface
{
    using Torvarix.Crm.DatevInterface.DatevFormat;
    using Torvarix.Crm.DatevInterface.DatevOnline;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Client;
    using static Torvarix.Crm.DatevInterface.Types;

    /// <summary>
    /// Manager to Export Datev Accounting-Stapel and Stammdaten 
    /// </summary>
    public class ExportManager
    {
        private readonly Tools _tools;
        /// <summary>
        /// Holds protocol records and their annotations in creation order, with each protocol row
        /// queued before the notes that point to it. Draining front to back therefore creates
        /// parents first. Process empties the queue at the end.
        /// </summary>
        private readonly Queue<Entity> _protokollRecords= new Queue<Entity>();

        public ExportManager(Tools tools)
        {
            tools.Trace($"ExportManager - ctor Start");
            _tools = tools;
            tools.Trace($"ExportManager - ctor Ende");
        }

        /// <summary>
        /// Returns the number of exported records: the sum of the CSV files' RecordCount, or the
        /// invoice count of the online archive. Every path that yields no file ends in
        /// InvalidOperationException, including ExportType.None and an online export whose filling
        /// failed.
        /// </summary>
        public int Process(Parameters parameters)
        {
            _tools.Trace($"ExportManager.Process - Start");
            var files =  new List<ExportFile>();
            var datevInterfaceInfos = GetDatevInterface(parameters);

            var recordCount = 0;

            switch (datevInterfaceInfos.ExportType)
            {
                case ExportType.Csv:
                    files.AddRange(GetDatevCsvExportFiles(datevInterfaceInfos, parameters));
                    recordCount = files.Sum(item => item.RecordCount);
                    break;
                case ExportType.Online:
                    var archive = GetDatevOnlineExport(datevInterfaceInfos, parameters);
                    if (archive != null)
                    {
                        files.Add(archive.GetExportFile());
                        // Counts invoices, not files, because a single archive file holds them
                        // all.
                        recordCount = archive.Rechnungen.Count;
                    }
                    break;
                case ExportType.None:
                    break;
                default:
                    // An option value stored on the interface record that matches none of the
                    // cases above ends the export here.
                    throw new ArgumentOutOfRangeException("ExportType");
            }

            if (!files.Any())
            {
                _tools.Trace($"ExportManager.Process - keine Datensätze zu Exportieren");
                _tools.Trace($"ExportManager.Process - Ende");
                throw new InvalidOperationException("Keine Datensätze zu Exportieren.");
            }

            _tools.Trace($"ExportManager.Process - Create Export Files");
            _tools.Trace($"ExportManager.Process - Filecount: {files.Count}");

            // E-mail and note are independent of each other; GetDatevInterface has already ensured
            // at least one of them is enabled.
            if (datevInterfaceInfos.CreateEmail)
            {
                _tools.Trace($"ExportManager.Process - Create E-Mail");
                CreateEmail(files, datevInterfaceInfos, parameters);
            }

            if (datevInterfaceInfos.CreateNote)
            {
                _tools.Trace($"ExportManager.Process - Create Note");
                foreach (var item in files)
                {
                    _tools.CreateFileAttachment(item.Bytes, item.Filename, parameters.DatevExportReference);
                }
            }

            _tools.Trace($"ExportManager.Process - Protocol Records Count: {_protokollRecords.Count}");
            // Protocol records are created last, so they exist only if the e-mail and note steps
            // above did not throw.
            while (_protokollRecords.Any())
            {
                _tools.ServiceContext.CrmOrganizationService.Create(_protokollRecords.Dequeue());
            }

            _tools.Trace($"ExportManager.Process - Ende");
            return recordCount;
        }

        /// <summary>
        /// Fills an Archiv from the online query set. When protocolling is on, it queues one
        /// protocol record per invoice plus one annotation per attached document. Any exception
        /// while filling or protocolling is traced and turned into a null result, which Process
        /// then reports as nothing to export.
        /// </summary>
        public Archiv GetDatevOnlineExport(DatevInterfaceInfos datevInterfaceInfos, Parameters parameters)
        {
            _tools.Trace($"ExportManager.GetDatevOnlineExport - Start");

            var local = new Archiv(datevInterfaceInfos, _tools);

            var querys = GetDatevQueries(datevInterfaceInfos, parameters);
            try
            {
                local.Fill(querys);

                // Protocol records produced by the queries themselves are moved first, so they are
                // created before the per-invoice ones.
                if (parameters.Protocol)
                {
                    foreach (var item in querys)
                    {
                        while (item.ProtokollRecords.Any())
                        {
                            _protokollRecords.Enqueue(item.ProtokollRecords.Dequeue());
                        }
                    }

                    foreach (var rechnung in local.Rechnungen)
                    {
                        _tools.Trace($"ExportManager.GetBuchungssätze - Protokollierung");
                        // The id is chosen here so the annotations below can point to the protocol
                        // record before it exists in CRM.
                        var protokollRecordId = Guid.NewGuid();
                        var protokoll = new Entity("donau_datevprotocol", protokollRecordId)
                        {
                            ["donau_name"] = $"{datevInterfaceInfos.Name} - {DateTime.UtcNow:s}",
                            ["donau_entitaetsname_str"] = rechnung.SourceRecord.LogicalName,
                            ["donau_entitaetsid_str"] = rechnung.SourceRecord.Id.ToString()
                        };

                        _protokollRecords.Enqueue(protokoll);

                        // The invoice XML is built once and copied into the note text of each of
                        // its documents.
                        var xml = rechnung.ToXml();

                        // Each Beleg pairs a file name with content bytes, which go into the note
                        // body as base64.
                        foreach (var file in rechnung.Belege)
                        {
                            var annotation = new Entity("annotation")
                            {
                                ["documentbody"] = Convert.ToBase64String(file.Value),
                                ["filename"] = file.Key,
                                ["isdocument"] = true,
                                ["objectid"] = new EntityReference("donau_datevprotocol", protokollRecordId),
                                ["objecttypecode"] = "donau_datevprotocol",
                                ["subject"] = DateTime.UtcNow.ToString("o"),
                                ["notetext"] = xml.ToString()
                            };

                            _protokollRecords.Enqueue(annotation);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _tools.Trace(e.Message);
                return null;
            }

            _tools.Trace($"ExportManager.GetDatevOnlineExport - Ende");
            return local;
        }

        /// <summary>
        /// Builds up to four CSV files, one for each query type that has at least one active query:
        /// booking batch, business partner master data, account labels and account notes. Each file
        /// gets its own header from the interface settings. It is named from a prefix, the
        /// accounting number and the local time in sortable form (yyyy-MM-ddTHH:mm:ss), and it
        /// queues its protocol records when requested.
        /// </summary>
        public IEnumerable<ExportFile> GetDatevCsvExportFiles(DatevInterfaceInfos datevInterfaceInfos, Parameters parameters)
        {
            _tools.Trace($"ExportManager.GetDatevCsvExportFiles - Start");
            var files = new List<ExportFile>();

            // Grouping by query type lets each block below test for its own type and take only its
            // own queries.
            var querys = GetDatevQueries(datevInterfaceInfos, parameters)?.ToLookup(item => item.DatevQueryType, item => item);

            if (querys == null)
            {
                return files;
            }

            if (querys.Contains(DatevQueryType.Buchungssatz))
            {
                var local = new Buchungsstapel(_tools);
                local.Header.Fill(datevInterfaceInfos, parameters);
                // The booking batch receives the whole lookup, while the master-data collections
                // below receive only the queries of their own type.
                local.Fill(querys);

                var localFile = local.GetExportFile($"EXTF_Buchungsstapel_{parameters.AccountingNumber}_{DateTime.Now:s}.csv");
                // A null file is skipped, so that type adds neither a file nor a record count.
                if (localFile != null)
                {
                    files.Add(localFile);
                }

                if (parameters.Protocol)
                {
                    local.GetProtokollRecords(_protokollRecords, "EXTF_Buchungsstapel", parameters.DatevExportReference);
                }

            }

            if (querys.Contains(DatevQueryType.CreditorenDebitoren))
            {
                var local = new DatevRecordCollection<CreditorenDebitoren>(_tools, Header.DebitorenKreditoren.Fill(datevInterfaceInfos, parameters));
                _tools.Trace($"ExportManager.GetDatevCsvExportFiles - CreditorenDebitoren");
                local.Fill(querys[DatevQueryType.CreditorenDebitoren]);
                var localFile = local.GetExportFile($"EXTF_GP_Stamm_{parameters.AccountingNumber}_{DateTime.Now:s}.csv");
                if (localFile != null)
                {
                    files.Add(localFile);
                }

                if (parameters.Protocol)
                {
                    local.GetProtokollRecords(_protokollRecords, "EXTF_GP_Stamm", parameters.DatevExportReference);
                }
            }

            if (querys.Contains(DatevQueryType.Kontenbeschriftungen))
            {
                var local = new DatevRecordCollection<Kontenbeschriftung>(_tools, Header.Kontenbeschriftungen.Fill(datevInterfaceInfos, parameters));
                _tools.Trace($"ExportManager.GetDatevCsvExportFiles - Kontenbeschriftungen");
                local.Fill(querys[DatevQueryType.Kontenbeschriftungen]);
                var localFile = local.GetExportFile($"EXTF_SKBeschrift_{parameters.AccountingNumber}_{DateTime.Now:s}.csv");
                if (localFile != null)
                {
                    files.Add(localFile);
                }

                if (parameters.Protocol)
                {
                    local.GetProtokollRecords(_protokollRecords, "EXTF_SKBeschrift", parameters.DatevExportReference);
                }
            }

            if (querys.Contains(DatevQueryType.Kontonotizen))
            {
                var local = new DatevRecordCollection<Kontonotizen>(_tools, Header.KontoNotizen.Fill(datevInterfaceInfos, parameters));
                _tools.Trace($"Stammdaten.Fill - Kontonotizen");
                local.Fill(querys[DatevQueryType.Kontonotizen]);
                var localFile = local.GetExportFile($"EXTF_KtoNotiz_{parameters.AccountingNumber}_{DateTime.Now:s}.csv");
                if (localFile != null)
                {
                    files.Add(localFile);
                }
                if (parameters.Protocol)
                {
                    local.GetProtokollRecords(_protokollRecords, "EXTF_KtoNotiz", parameters.DatevExportReference);
                }
            }

            return files;
        }

        /// <summary>
        /// Loads the active queries of the interface for its export type: the online export takes
        /// the query types below 946450000, the CSV export those from 946450000 on.
        /// </summary>
        private List<DatevQuery> GetDatevQueries(DatevInterfaceInfos datevInterfaceInfos, Parameters parameters)
        {
            // Keeps only active queries of the requested interface whose type falls in the range
            // for the export type. With ExportType.Online the operator is lt, so a query of type
            // 946450000 itself belongs to the CSV side.
            var fetchXml = $"<fetch mapping='logical' version='1.0'><entity name='donau_datevquery'><all-attributes /><filter>"
                           + $"<condition attribute='statecode' operator='eq' value='0' />"
                           + $"<condition attribute='donau_datevinterfaceid' operator='eq' value='{parameters.DatevId}' />"
                           + $"<condition attribute='donau_query_type_opt' operator='{(datevInterfaceInfos.ExportType == ExportType.Online ? "lt" : "ge")}' value='946450000' /></filter></entity></fetch>";

            var queryRecords = _tools.ServiceContext.CrmOrganizationService.RetrieveMultiple(new FetchExpression(fetchXml));
            var querys = new List<DatevQuery>();

            foreach (var record in queryRecords.Entities)
            {
                _tools.Trace($"ExportManager.GetDatevCsvExport - Query.Id: {record.Id}");

                // Type, FetchXML and correlation attribute are each required; a query missing any
                // of them is skipped rather than failing the export.
                if (!record.Contains("donau_query_type_opt") || !record.Contains("donau_fetchxml_str")
                    || !record.Contains("donau_correlation_attribute_str"))
                {
                    _tools.Trace($"ExportManager.GetDatevCsvExport - invalid Query");
                    continue;
                }

                var queryType = (DatevQueryType)record.GetAttributeValue<OptionSetValue>("donau_query_type_opt").Value;
                _tools.Trace($"ExportManager.GetDatevCsvExport - Query.queryType: {queryType}");

                // Every $$$begin$$$ and $$$end$$$ in the stored FetchXML becomes StartDate or
                // EndDate in the sortable "s" format, yyyy-MM-ddTHH:mm:ss, without an offset.
                var fetch = record.GetAttributeValue<string>("donau_fetchxml_str")
                    .Replace("$$$begin$$$", parameters.StartDate.ToString("s"))
                    .Replace("$$$end$$$", parameters.EndDate.ToString("s"));

                _tools.Trace($"ExportManager.GetDatevCsvExport - Query.fetchXml: {fetch}");

                // GetAttributeValue<bool> gives false when the disable-paging attribute is absent,
                // so that flag defaults to false.
                var local = new DatevQuery(record.Id, fetch,
                    record.GetAttributeValue<string>("donau_correlation_attribute_str"), queryType, _tools,
                    record.GetAttributeValue<bool>("donau_disable_paging_bit"))
                {
                    WriteProtocol = parameters.Protocol && record.Contains("donau_protocol_attribute_str"),
                    QueryName = datevInterfaceInfos.Name,
                    ProtocolFieldName = record.GetAttributeValue<string>("donau_protocol_attribute_str")
                };

                // With interface name "Main" and query name "Invoices" the result is "Main -
                // Invoices"; without a query name the interface name stands alone.
                if (record.Contains("donau_name_str"))
                {
                    local.QueryName =
                        $"{datevInterfaceInfos.Name} - {record.GetAttributeValue<string>("donau_name_str")}";
                }

                querys.Add(local);
            }

            return querys;
        }

        /// <summary>
        /// Get DatevInterface
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns>Einstellungen der Datev-Schnittstelle</returns>
        private DatevInterfaceInfos GetDatevInterface(Parameters parameters)
        {
            _tools.Trace($"ExportManager.GetDatevInterface - Start");

            var local = new DatevInterfaceInfos();

            _tools.Trace($"ExportManager.GetDatevInterface - Retrieve DatevInterface Record");
            var datevInterface = _tools.ServiceContext.CrmOrganizationService.Retrieve("donau_datevinterface",
                parameters.DatevId, new ColumnSet(true));

            // Without this attribute ExportType keeps the enum's default value.
            if (datevInterface.Contains("donau_exporttype_opt"))
            {
                local.ExportType = (ExportType)datevInterface.GetAttributeValue<OptionSetValue>("donau_exporttype_opt").Value;
            }

            if (datevInterface.Contains("donau_emailcreate_bit"))
            {
                // E-mail details are read only when e-mail creation is on. The subject falls back
                // to "DatevExport", while recipient and body stay null when absent.
                local.CreateEmail = (bool)datevInterface["donau_emailcreate_bit"];

                if (local.CreateEmail)
                {
                    _tools.Trace($"ExportManager.GetDatevInterface - Create E-Mail");
                    if (datevInterface.Contains("donau_emailtoid"))
                    {
                        local.EmailRecipient = (EntityReference)datevInterface["donau_emailtoid"];

                        _tools.Trace($"ExportManager.GetDatevInterface - E-Mail Recipient: {local.EmailRecipient.Id}({local.EmailRecipient.LogicalName})");
                    }

                    if (datevInterface.Contains("donau_emailsubject_str"))
                    {
                        local.EmailSubject = (string)datevInterface["donau_emailsubject_str"];
                    }
                    else
                    {
                        local.EmailSubject = "DatevExport";
                    }

                    _tools.Trace($"ExportManager.GetDatevInterface - E-Mail Subject: {local.EmailSubject}");

                    if (datevInterface.Contains("donau_emailbody_str"))
                    {
                        local.EmailBody = (string)datevInterface["donau_emailbody_str"];
                        _tools.Trace("ExportManager.GetDatevInterface - E-Mail Body" + local.EmailBody);
                    }
                }
            }

            // A missing note flag reads as false.
            local.CreateNote = datevInterface.GetAttributeValue<bool>("donau_notecreate_bit");

            // Rejects settings whose files would have no destination, before any query runs.
            if (!local.CreateEmail && !local.CreateNote)
            {
                _tools.Trace($"ExportManager.GetDatevInterface - keine Ausgabe möglich");
                _tools.Trace($"ExportManager.GetDatevInterface - Ende");
                throw new InvalidOperationException("keine Ausgabe möglich.");
            }

            if (datevInterface.Contains("donau_name_str"))
            {
                local.Name = (string)datevInterface["donau_name_str"];
            }

            // These four values are indexed and cast without a Contains check, so the interface
            // record must carry them.
            local.BeraterNummer = (int)datevInterface["donau_beraternummer_int"];
            local.BeraterName = (string)datevInterface["donau_beratername_str"];
            local.MandantenNummer = (int)datevInterface["donau_mandatennummer_int"];
            local.SachkontenNummernLänge = (int)datevInterface["donau_sachkontonummernlaenge_int"];
            // Festschreibung comes from the Commit key of the plugin configuration, not from the
            // record, and is false when that key is absent.
            local.FestSchreibung = _tools.Configuration.ContainsKey("Commit") && (bool)_tools.Configuration["Commit"];

            DateTime fiscalYearStart;
            if (datevInterface.Contains("donau_fiscal_year_start_dat"))
            {
                var utcFiscalYearStart = (DateTime)datevInterface["donau_fiscal_year_start_dat"];
                // The stored value is moved to local time with ToLocalTime before being rolled
                // forward below.
                fiscalYearStart = utcFiscalYearStart.ToLocalTime();
            }
            else
            {
                var fetch = "<fetch mapping='logical' version='1.0'><entity name='organization'><attribute name='fiscalcalendarstart' /></entity></fetch>";
                // Falls back to the organization's fiscal calendar start. If no organization row
                // has one, FirstOrDefault yields DateTime.MinValue and the loop below walks
                // forward from there.
                var fiscalYearStartList = _tools.ServiceContext.CrmOrganizationService.RetrieveMultiple(new FetchExpression(fetch)).Entities.Where(item => item.Contains("fiscalcalendarstart")).Select(item => (DateTime)item["fiscalcalendarstart"]);

                fiscalYearStart = fiscalYearStartList.FirstOrDefault();
            }

            _tools.Trace($"ExportManager.GetDatevInterface - fiscalYearStart: {fiscalYearStart:R}");
            _tools.Trace($"ExportManager.GetDatevInterface - parameters.StartDate: {parameters.StartDate:R}");

            // Advances in whole years until the next anniversary would pass StartDate, comparing
            // dates only. This leaves the latest fiscal-year start on or before StartDate. For
            // example, a start three years and two months before StartDate moves three times and
            // ends two months before it, while a start after StartDate is left unchanged.
            while (fiscalYearStart.AddYears(1).Date <= parameters.StartDate.Date)
            {
                fiscalYearStart = fiscalYearStart.AddYears(1);
            }

            _tools.Trace($"ExportManager.GetDatevInterface - fiscalYearStart: {fiscalYearStart}");

            local.WjBeginn = fiscalYearStart;

            if (datevInterface.Contains("donau_mandatenname_str"))
            {
                local.ClientName = (string)datevInterface["donau_mandatenname_str"];
            }
            else
            {
                // Without a client name, the client number as text is used.
                local.ClientName = local.MandantenNummer.ToString();
            }

            // CurrencyCode stays null unless a currency is linked and its ISO code is set.
            if (datevInterface.Contains("donau_transactioncurrencyid"))
            {
                var currencyReference = (EntityReference)datevInterface["donau_transactioncurrencyid"];
                var currency = _tools.ServiceContext.CrmOrganizationService.Retrieve(currencyReference.LogicalName, currencyReference.Id, new ColumnSet(new[] { "isocurrencycode" }));

                if (currency.Contains("isocurrencycode"))
                {
                    local.CurrencyCode = (string)currency["isocurrencycode"];
                }
            }

            _tools.Trace($"ExportManager.GetDatevInterface - Validation passed");
            _tools.Trace($"ExportManager.GetDatevInterface - Ende");

            return local;
        }

        /// <summary>
        /// Creates one e-mail regarding the export record, sent from the executing user, with every
        /// export file attached. The e-mail is created first because each attachment needs its id.
        /// </summary>
        private void CreateEmail(IEnumerable<ExportFile> files, DatevInterfaceInfos datevInterfaceInfos, Parameters parameters)
        {
            _tools.Trace($"ExportManager.CreateEmail - Start");
            var email = new Entity("email")
            {
                ["subject"] = ReplacePlaceholders(datevInterfaceInfos.EmailSubject, parameters)
            };

            if (!string.IsNullOrWhiteSpace(datevInterfaceInfos.EmailBody))
            {
                email["description"] = ReplacePlaceholders(datevInterfaceInfos.EmailBody, parameters);
            }

            if (datevInterfaceInfos.EmailRecipient != null)
            {
                // The To party is added only when a recipient is configured; otherwise the e-mail
                // has a sender but no recipient.
                email["to"] = new EntityCollection(new[]
                {
                    new Entity("activityparty")
                    {
                        ["partyid"] = datevInterfaceInfos.EmailRecipient
                    }
                });
            }

            email["from"] = new EntityCollection(new[]
            {
                new Entity("activityparty")
                {
                    ["partyid"] = new EntityReference("systemuser", _tools.CrmUser.UserId)
                }
            });

            email["regardingobjectid"] = parameters.DatevExportReference;

            var emailId = _tools.ServiceContext.CrmOrganizationService.Create(email);

            _tools.Trace($"ExportManager.CreateEmail - EmailId: {emailId}");

            foreach (var file in files)
            {
                _tools.Trace($"ExportManager.CreateEmail - FileName: {file.Filename}");
                _tools.CreateEmailAttachment(file.Bytes, file.Filename, emailId);
            }
            _tools.Trace($"ExportManager.CreateEmail - Ende");
        }

        /// <summary>
        /// Fills the four e-mail placeholders. Start and end become short dates ("d") in the
        /// executing user's culture, and nickname and accounting number are inserted as given.
        /// </summary>
        private string ReplacePlaceholders(string text, Parameters parameters)
        {
            text = text.Replace("$$$begin$$$", parameters.StartDate.ToString("d", _tools.CrmUser.CultureInfo));
            text = text.Replace("$$$end$$$", parameters.EndDate.ToString("d", _tools.CrmUser.CultureInfo));
            text = text.Replace("$$$nn$$$", parameters.NickName);
            text = text.Replace("$$$en$$$", parameters.AccountingNumber);

            return text;
        }
    }
}
