/*
 * Runs as the plugin behind a custom API on the DATEV export record. It checks the call, reads the
 * record's credentials, date range and interface reference, and hands them to ExportManager. The
 * result goes back onto the same record: the record count and completion time on success, or the
 * error message plus a trace log attachment on failure. Exceptions from the export are caught
 * here, so the call completes either way. Only missing parameters reach the caller as an
 * exception.
 */
namespace Torvarix.Crm.DatevInterface
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using static Torvarix.Crm.DatevInterface.Types;

    public class CustomApi : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            // A fresh Tools instance on every call, held only by this call, because plugin
            // instances can be reused across executions and must not keep per-call state.
            var tools = new Tools(serviceProvider);

            //Ensure, Entity is Datev Export
            if (tools.ServiceContext.PlugInContext.PrimaryEntityName != "donau_datev_export")
            {
                return;
            }

            //Pipeline = Main,  Stage = MainOperation, Mode = Synchron
            if (tools.ServiceContext.PlugInContext.MessageName != "donau_api_datevinterface_export")
            {
                return;
            }

            if (tools.ServiceContext.PlugInContext.Stage != 30)
            {
                return;
            }

            if (tools.ServiceContext.PlugInContext.Mode != 0)
            {
                return;
            }

            // Init is called only after all four filter checks have passed, so calls that are
            // ignored return before it runs.
            tools.Init();

            var entityReference = new EntityReference(tools.ServiceContext.PlugInContext.PrimaryEntityName, tools.ServiceContext.PlugInContext.PrimaryEntityId);
            // All columns are loaded because several fields are read below; the owner reference
            // also supplies the name passed on as UserName.
            var datevExportRecord = tools.ServiceContext.CrmOrganizationService.Retrieve(entityReference.LogicalName, entityReference.Id, new ColumnSet(true));

            var password = datevExportRecord.GetAttributeValue<string>("donau_password_str");
            var nickName = datevExportRecord.GetAttributeValue<string>("donau_nickname_str");
            var accountingNumber = datevExportRecord.GetAttributeValue<string>("donau_accounting_number_str");
            var protokoll = datevExportRecord.GetAttributeValue<bool?>("donau_protocol_bit");
            var ownerName = datevExportRecord.GetAttributeValue<EntityReference>("ownerid")?.Name;

            var timeRangeStart = datevExportRecord.GetAttributeValue<DateTime?>("donau_start_dat");
            var timeRangeEnd = datevExportRecord.GetAttributeValue<DateTime?>("donau_end_dat");
            var datevId = datevExportRecord.GetAttributeValue<EntityReference>("donau_datevinterfaceid")?.Id;

            // Start, end and interface are required, while nickname, password, accounting number
            // and protocol may be null, and a null protocol flag becomes false. This throw comes
            // before the try block, so the export record gets no error status for it.
            if (timeRangeStart == null || timeRangeEnd == null || datevId == null)
            {
                throw new
                    InvalidPluginExecutionException(OperationStatus.Failed, "Missing Parameter");
            }

            try
            {
                var exportManager = new ExportManager(tools);

                var recordCount = exportManager.Process(new Parameters
                {
                    AccountingNumber = accountingNumber,
                    DatevExportReference = entityReference,
                    DatevId = datevId.Value,
                    EndDate = timeRangeEnd.Value,
                    NickName = nickName,
                    Password = password,
                    Protocol = protokoll.GetValueOrDefault(),
                    StartDate = timeRangeStart.Value,
                    UserName = ownerName
                });

                // On success the export record gets state 1 with status 2, the number of exported
                // records and the UTC completion time.
                tools.ServiceContext.CrmOrganizationService.Update(new Entity(entityReference.LogicalName,
                    entityReference.Id)
                {
                    ["donau_record_count_int"] = recordCount,
                    ["donau_completed_on_dat"] = DateTime.UtcNow,
                    ["statecode"] = new OptionSetValue(1),
                    ["statuscode"] = new OptionSetValue(2)
                });
            }
            catch (Exception e)
            {
                // Every exception from the export ends here, including ExportManager's "no
                // records" and "no output" cases. It is logged, stored on the record with its own
                // status code and not rethrown.
                tools.WriteLogEntry(1000, e.Message, e.StackTrace, EventLogEntryType.Error);
                tools.ServiceContext.CrmOrganizationService.Update(new Entity(entityReference.LogicalName,
                    entityReference.Id)
                {
                    ["donau_error_message_str"] = e.Message,
                    ["statecode"] = new OptionSetValue(1),
                    ["statuscode"] = new OptionSetValue(946410001)
                });
                // The trace collected so far is attached to the export record so the failure can
                // be followed there.
                tools.CreateTraceLogAttachment(entityReference);
            }

            // Written on both the success and the failure path, since the catch block does not
            // rethrow.
            tools.WriteLogEntry(0, "TraceLog", string.Empty, EventLogEntryType.Information);
        }
    }
}
