using System.Collections.Generic;
using System.Linq;
using Torvarix.Crm.DatevInterface.DatevOnline;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    /// <summary>
    /// DATEV Buchungsstapel
    /// </summary>
    public class Buchungsstapel : DatevRecordCollection<Buchungssatz>
    {
        /// <summary>
        /// Standardkonstruktor
        /// </summary>
        public Buchungsstapel(Tools tools) : base(tools, Header.Buchungsstapel)
        {
        }

        /// <summary>
        /// Fill
        /// </summary>
        public void Fill(IEnumerable<DatevQuery> queries)
        {
            // Grouping by query type lets each section below read only its own queries; a type
            // with no queries yields an empty sequence, so its section simply does nothing.
            Fill(queries.ToLookup(item => item.DatevQueryType, item => item));
        }

        /// <summary>
        /// Fill
        /// </summary>
        public void Fill(ILookup<DatevQueryType, DatevQuery> datevQueries)
        {
            Tools.Trace("Buchungsstapel.Fill - Start");

            #region BuchungsSätze

            // The bookings must be collected first, because the document details and additional
            // information below are attached only to bookings already in this dictionary.
            Tools.Trace("Buchungsstapel.Fill - BuchungsSätze");
            var correlationItems1 = new Dictionary<object, Buchungssatz>();
            foreach (var datevQuery in datevQueries[DatevQueryType.Buchungssatz])
            {
                foreach (var e in datevQuery.CrmResults.Entities)
                {
                    // The correlation value is a dictionary key, so it must not be null;
                    // ContainsKey would throw on a null key.
                    var correlationValue = datevQuery.GetValue(DatevAttributeType.CorrelationValue, e);
                    if (!correlationItems1.ContainsKey(correlationValue))
                    {
                        var child = new Buchungssatz(datevQuery, e, Tools);
                        Add(child);
                        correlationItems1.Add(correlationValue, child);
                    }
                    else
                    {
                        // Rows with the same correlation value, from one query or from several,
                        // are merged into a single booking instead of adding a duplicate.
                        correlationItems1[correlationValue].Update(datevQuery, e);
                    }
                }
            }
            #endregion

            #region BelegInfo

            Tools.Trace("Buchungsstapel.Fill - BelegInfo");
            // Document details have their own dictionary, so a correlation value that also occurs
            // among the additional information below stays a separate record.
            var correlationItems2 = new Dictionary<object, Zusatzinformation>();
            foreach (var datevQuery in datevQueries[DatevQueryType.BelegInfo])
            {
                foreach (var e in datevQuery.CrmResults.Entities)
                {
                    var correlationValue1b = datevQuery.GetValue(DatevAttributeType.BelegInfo_BuchungsSatz, e);
                    // A lookup field comes back as an EntityReference; only its Id is used as the
                    // key into the bookings.
                    if (correlationValue1b is Microsoft.Xrm.Sdk.EntityReference)
                    { correlationValue1b = (correlationValue1b as Microsoft.Xrm.Sdk.EntityReference)?.Id; }
                    // Entries without a parent booking are traced and skipped rather than failing
                    // the whole batch.
                    if (correlationValue1b == null || !correlationItems1.ContainsKey(correlationValue1b))
                    {
                        Tools.Trace("Buchungsstapel.Fill - Buchungssatz not found: " + correlationValue1b);
                        continue;
                    }

                    var correlationValue2 = datevQuery.GetValue(DatevAttributeType.CorrelationValue, e);
                    if (!correlationItems2.ContainsKey(correlationValue2))
                    {
                        var child = new Zusatzinformation(datevQuery, e, Tools);
                        correlationItems2.Add(correlationValue2, child);
                        // A detail is attached to its booking only once, when first seen; later
                        // rows with the same correlation value only update it.
                        correlationItems1[correlationValue1b].Beleginfo.Add(child);
                    }
                    else
                    {
                        correlationItems2[correlationValue2].Update(datevQuery, e);
                    }
                }
            }
            #endregion

            #region Zusatzinformationen

            Tools.Trace("Buchungsstapel.Fill - Zusatzinformationen");
            // The additional information is grouped by the same rules as the document details, in
            // a dictionary of its own.
            var correlationItems3 = new Dictionary<object, Zusatzinformation>();
            foreach (var datevQuery in datevQueries[DatevQueryType.ZusatzInformationen])
            {
                foreach (var e in datevQuery.CrmResults.Entities)
                {
                    var correlationValue1b = datevQuery.GetValue(DatevAttributeType.ZusatzInformationen_BuchungsSatz, e);
                    if (correlationValue1b is Microsoft.Xrm.Sdk.EntityReference)
                    { correlationValue1b = (correlationValue1b as Microsoft.Xrm.Sdk.EntityReference)?.Id; }
                    if (correlationValue1b == null || !correlationItems1.ContainsKey(correlationValue1b))
                    {
                        Tools.Trace("Buchungsstapel.Fill - Buchungssatz not found: " + correlationValue1b);
                        continue;
                    }

                    var correlationValue2 = datevQuery.GetValue(DatevAttributeType.CorrelationValue, e);
                    if (!correlationItems3.ContainsKey(correlationValue2))
                    {
                        var child = new Zusatzinformation(datevQuery, e, Tools);
                        correlationItems3.Add(correlationValue2, child);
                        correlationItems1[correlationValue1b].Zusatzinformationen.Add(child);
                    }
                    else
                    {
                        correlationItems3[correlationValue2].Update(datevQuery, e);
                    }
                }
            }
            #endregion
        }
    }
}
