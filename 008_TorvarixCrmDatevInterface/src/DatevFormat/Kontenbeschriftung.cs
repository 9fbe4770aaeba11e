/*
 * Defines one account-label row with account number, label and language id at columns 1 to 3. Each
 * property carries a field attribute for output and a query attribute naming the value to read.
 * The constructor fills the properties from one CRM entity through Update right away.
 */
using Torvarix.Crm.DatevInterface.DatevOnline;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public sealed class Kontenbeschriftung : DatevRecord
    {
        // Konto!
        [DatevField(
            Index = 1,
            DatevFieldType = DatevFieldType.Number,
            Header = "Konto",
            Length = 8,
            Required = true)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Kontenbeschriftungen_Konto)]
        public int Konto { get; set; }

        // Kontenbeschriftung!
        [DatevField(
            Index = 2,
            DatevFieldType = DatevFieldType.Text,
            Header = "Kontenbeschriftung",
            Length = 40)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Kontenbeschriftungen_Kontenbeschriftung)]
        public string Beschriftung { get; set; }

        // Sprach-ID!
        [DatevField(
            Index = 3,
            DatevFieldType = DatevFieldType.Text,
            Header = "Sprach-ID",
            Length = 5)]
        [DatevQuery(DatevAttributeType = DatevAttributeType.Kontenbeschriftungen_SprachId)]
        public string SprachId { get; set; }

        /// <summary>
        /// Update runs after the base constructor has stored Tools, which Update needs for tracing
        /// and for converting dates.
        /// </summary>
        public Kontenbeschriftung(DatevQuery datevQuery, Entity record, Tools tools) : base(tools)
        {
            Tools.Trace("Buchungssatz.ctor - Start");
            this.Update(datevQuery, record);
        }
    }
}
