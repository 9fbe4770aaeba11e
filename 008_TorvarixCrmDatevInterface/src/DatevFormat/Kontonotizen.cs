/*
 * Defines one account-note row: account number, plain note text and formatted note text at columns
 * 1 to 3, with both text columns allowing a Length of 32000. The constructor fills the row from
 * one CRM entity through the query attributes.
 */
using Torvarix.Crm.DatevInterface.DatevOnline;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public sealed class Kontonotizen : DatevRecord
    {
        [DatevFieldAttribute(
            Index = 1,
            DatevFieldType = DatevFieldType.Number,
            Header = "Konto",
            Length = 9,
            Required = true)]
        [DatevQueryAttribute(DatevAttributeType = DatevAttributeType.Kontonotizen_Konto)]
        public int Konto { get; set; }

        [DatevFieldAttribute(
            Index = 2,
            DatevFieldType = DatevFieldType.Text,
            Header = "Notizinhalt",
            Length = 32000)]
        [DatevQueryAttribute(DatevAttributeType = DatevAttributeType.Kontonotizen_Notizinhalt)]
        public string Notizinhalt { get; set; }

        [DatevFieldAttribute(
            Index = 3,
            DatevFieldType = DatevFieldType.Text,
            Header = "Notizinhalt mit Formatierungen",
            Length = 32000)]
        [DatevQueryAttribute(DatevAttributeType = DatevAttributeType.Kontonotizen_Notizinhalt_mit_Formatierungen)]
        public string NotizinhaltFormatiert { get; set; }

        /// <summary>
        /// Further entities can be merged afterwards with Update; each one is added to References
        /// for the protocol records.
        /// </summary>
        public Kontonotizen(DatevQuery datevQuery, Entity record, Tools tools) : base(tools)
        {
            Tools.Trace("Kontonotizen.ctor - Start");
            Update(datevQuery, record);
        }
    }
}
