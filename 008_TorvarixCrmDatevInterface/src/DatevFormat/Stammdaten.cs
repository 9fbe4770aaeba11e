/*
 * Assembles a master-data export of debtor and creditor rows under the Header for that category.
 * Fill reads the entities of each CreditorenDebitoren query and groups them by the correlation
 * value the query supplies. It creates one row per new value and merges later entities with the
 * same value into the existing row through Update. ToString then writes the header line, the
 * column titles and one data line per row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvarix.Crm.DatevInterface.DatevOnline;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public class Stammdaten
    {
        private readonly Tools _tools;

        #region Header
        public Header Header { get; }
        #endregion

        #region CreditorenDebitoren
        public List<CreditorenDebitoren> CreditorenDebitoren { get; }
        #endregion

        public Stammdaten(Tools tools)
        {
            _tools = tools;
            Header = Header.DebitorenKreditoren;
            CreditorenDebitoren = new List<CreditorenDebitoren>();
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(Header.ToString());
            // The titles come from the record type, so a file without entries still has them.
            stringBuilder.AppendLine(new CreditorenDebitoren(_tools).GetTitles());

            return CreditorenDebitoren.Aggregate(
                stringBuilder,
                (sb, s) => sb.AppendLine(s.GetDataLine())).ToString();
        }

        public void Fill(IEnumerable<DatevQuery> queries)
        {
            _tools.Trace("Stammdaten.Fill - Start");
            // Queries of any other type are grouped but never read here.
            var lookup = queries.ToLookup(item => item.DatevQueryType, item => item);

            _tools.Trace("Stammdaten.Fill - BuchungsSätze");
            // Keyed by correlation value across all queries, so entities from different queries
            // with equal values fill one row; rows keep the order in which their value first
            // appeared.
            var crDeDictionary = new Dictionary<object, CreditorenDebitoren>();
            foreach (var datevQuery in lookup[DatevQueryType.CreditorenDebitoren])
            {
                foreach (Entity record in datevQuery.CrmResults.Entities)
                {
                    object correlationValue = datevQuery.GetValue(DatevAttributeType.CorrelationValue, record);
                    if (!crDeDictionary.ContainsKey(correlationValue))
                    {
                        CreditorenDebitoren crDe = new CreditorenDebitoren(datevQuery, record, _tools);
                        this.CreditorenDebitoren.Add(crDe);
                        crDeDictionary.Add(correlationValue, crDe);
                    }
                    else
                    {
                        // The merge only overwrites properties that this entity supplies and adds
                        // the entity to the row's References.
                        crDeDictionary[correlationValue].Update(datevQuery, record);
                    }
                }
            }
        }
    }
}
