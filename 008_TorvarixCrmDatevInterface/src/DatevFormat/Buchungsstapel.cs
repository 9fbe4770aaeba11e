/*
 * Builds a DATEV booking batch from grouped CRM query results. The list overload groups the
 * queries by type and hands them to the lookup overload. That overload runs three passes in a
 * fixed order: booking records first, then document-info records, then additional-info records.
 * The last two passes attach each child to a booking through its correlation value. The booking
 * pass must run first because the later passes look bookings up in its dictionary. Rows sharing a
 * correlation value are merged with Update instead of creating duplicates.
 */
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
            // Grouping by query type lets each pass read only its own queries; a type with no
            // queries yields an empty group, so that pass simply does nothing.
            Fill(queries.ToLookup(item => item.DatevQueryType, item => item));
        }

        /// <summary>
        /// Fill
        /// </summary>
        public void Fill(ILookup<DatevQueryType, DatevQuery> datevQueries)
        {
            Tools.Trace("Buchungsstapel.Fill - Start");

            #region BuchungsSätze

            Tools.Trace("Buchungsstapel.Fill - BuchungsSätze");
            // Maps each booking correlation value to its record so that later rows and child
            // passes can find it. The object keys are compared with their own Equals.
            var bookings = new Dictionary<object, Buchungssatz>();
            foreach (var datevQuery in datevQueries[DatevQueryType.Buchungssatz])
            {
                foreach (var e in datevQuery.CrmResults.Entities)
                {
                    var correlationValue = datevQuery.GetValue(DatevAttributeType.CorrelationValue, e);
                    // The first row with a given correlation value creates the booking and adds it
                    // to the batch. For example, three rows sharing value X give one Buchungssatz,
                    // which is then updated twice.
                    if (!bookings.ContainsKey(correlationValue))
                    {
                        var child = new Buchungssatz(datevQuery, e, Tools);
                        Add(child);
                        bookings.Add(correlationValue, child);
                    }
                    else
                    {
                        bookings[correlationValue].Update(datevQuery, e);
                    }
                }
            }
            #endregion

            #region BelegInfo

            Tools.Trace("Buchungsstapel.Fill - BelegInfo");
            var documentInfos = new Dictionary<object, Zusatzinformation>();
            foreach (var datevQuery in datevQueries[DatevQueryType.BelegInfo])
            {
                foreach (var e in datevQuery.CrmResults.Entities)
                {
                    var bookingCorrelationValue = datevQuery.GetValue(DatevAttributeType.BelegInfo_BuchungsSatz, e);
                    // A reference value is replaced by its Id so it is compared by Id rather than
                    // as a reference object.
                    if (bookingCorrelationValue is Microsoft.Xrm.Sdk.EntityReference reference)
                    { bookingCorrelationValue = reference.Id; }
                    // Rows whose booking is missing or unknown are traced and skipped rather than
                    // failing the whole fill.
                    if (bookingCorrelationValue == null || !bookings.ContainsKey(bookingCorrelationValue))
                    {
                        Tools.Trace("Buchungsstapel.Fill - Buchungssatz not found: " + bookingCorrelationValue);
                        continue;
                    }

                    var correlationValue = datevQuery.GetValue(DatevAttributeType.CorrelationValue, e);
                    // Document infos are merged per correlation value in their own dictionary, so
                    // later rows update the child already attached instead of adding another.
                    if (!documentInfos.ContainsKey(correlationValue))
                    {
                        var child = new Zusatzinformation(datevQuery, e, Tools);
                        documentInfos.Add(correlationValue, child);
                        bookings[bookingCorrelationValue].Beleginfo.Add(child);
                    }
                    else
                    {
                        documentInfos[correlationValue].Update(datevQuery, e);
                    }
                }
            }
            #endregion

            #region Zusatzinformationen

            Tools.Trace("Buchungsstapel.Fill - Zusatzinformationen");
            // A separate dictionary from the document-info pass, so equal correlation values in
            // the two passes do not collide.
            var additionalInfos = new Dictionary<object, Zusatzinformation>();
            foreach (var datevQuery in datevQueries[DatevQueryType.ZusatzInformationen])
            {
                foreach (var e in datevQuery.CrmResults.Entities)
                {
                    var bookingCorrelationValue = datevQuery.GetValue(DatevAttributeType.ZusatzInformationen_BuchungsSatz, e);
                    if (bookingCorrelationValue is Microsoft.Xrm.Sdk.EntityReference reference)
                    { bookingCorrelationValue = reference.Id; }
                    if (bookingCorrelationValue == null || !bookings.ContainsKey(bookingCorrelationValue))
                    {
                        Tools.Trace("Buchungsstapel.Fill - Buchungssatz not found: " + bookingCorrelationValue);
                        continue;
                    }

                    var correlationValue = datevQuery.GetValue(DatevAttributeType.CorrelationValue, e);
                    if (!additionalInfos.ContainsKey(correlationValue))
                    {
                        var child = new Zusatzinformation(datevQuery, e, Tools);
                        additionalInfos.Add(correlationValue, child);
                        // Additional infos are also Zusatzinformation objects but go into the
                        // booking's Zusatzinformationen list instead of Beleginfo.
                        bookings[bookingCorrelationValue].Zusatzinformationen.Add(child);
                    }
                    else
                    {
                        additionalInfos[correlationValue].Update(datevQuery, e);
                    }
                }
            }
            #endregion
        }
    }
}
