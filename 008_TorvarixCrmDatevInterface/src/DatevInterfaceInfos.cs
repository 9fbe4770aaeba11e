/*
 * Carries the settings of one DATEV interface record as GetDatevInterface reads them: advisor and
 * client numbers, fiscal year start, e-mail and note choices, e-mail details, export type and
 * currency code. It has no behavior of its own.
 */
namespace Torvarix.Crm.DatevInterface
{
    using System;
    using Microsoft.Xrm.Sdk;
    using static Torvarix.Crm.DatevInterface.Types;

    public class DatevInterfaceInfos
    {
        public string Name { get; set; }
        public int BeraterNummer { get; set; }
        public string BeraterName { get; set; }
        public int MandantenNummer { get; set; }
        public int SachkontenNummernLänge { get; set; }
        public bool FestSchreibung { get; set; }
        public DateTime WjBeginn { get; set; }
        public string ClientName { get; set; }
        public bool CreateEmail { get; set; }
        public bool CreateNote { get; set; }
        public EntityReference EmailRecipient { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public ExportType ExportType { get; set; }
        public string CurrencyCode { get; set; }
    }
}
