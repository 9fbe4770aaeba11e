/*
 * A DatevRecord holding one type-and-content pair; each property carries two DatevQuery
 * attributes, so it is tied to both a BelegInfo and a ZusatzInformationen attribute type.
 */
using Microsoft.Xrm.Sdk;
using Torvarix.Crm.DatevInterface.DatevOnline;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public class Zusatzinformation : DatevRecord
    {
        [DatevQuery(DatevAttributeType = Torvarix.Crm.DatevInterface.DatevOnline.DatevAttributeType.BelegInfo_Art)]
        [DatevQuery(DatevAttributeType = Torvarix.Crm.DatevInterface.DatevOnline.DatevAttributeType.ZusatzInformationen_Art)]
        public string Art { get; set; }

        [DatevQuery(DatevAttributeType = Torvarix.Crm.DatevInterface.DatevOnline.DatevAttributeType.BelegInfo_Inhalt)]
        [DatevQuery(DatevAttributeType = Torvarix.Crm.DatevInterface.DatevOnline.DatevAttributeType.ZusatzInformationen_Inhalt)]
        public string Inhalt { get; set; }

        public Zusatzinformation(Tools tools)
            : base(tools)
        { }

        /// <summary>
        /// Chains to the tools constructor first, so the base is set up before the inherited Update
        /// receives the query and record.
        /// </summary>
        public Zusatzinformation(DatevQuery datevQuery, Entity record, Tools tools)
            : this(tools)
        {
            this.Update(datevQuery, record);
        }
    }
}
