/*
 * Builds one DATEV export file from CRM query results. Fill merges the rows of several queries
 * into one record per correlation value. ToString then writes the header line, the column titles
 * of the first record and one data line per record, and GetExportFile encodes that text in code
 * page 1252. Records keep the order in which their correlation value was first seen.
 * GetProtokollRecords collects the protocol entities of all records into one queue that the caller
 * owns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvarix.Crm.DatevInterface.DatevOnline;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    /// <summary>
    /// T must have a public constructor taking (DatevQuery, Entity, Tools), which Fill calls by
    /// reflection; without one, Activator throws at the first row.
    /// </summary>
    public class DatevRecordCollection<T> : ICollection<T> where T : DatevRecord
    {
        protected readonly Tools Tools;

        /// <summary>
        /// Kept in insertion order; the first record supplies the title line.
        /// </summary>
        private readonly List<T> _records = new List<T>();

        public Header Header { get; }

        public DatevRecordCollection(Tools tools, Header header)
        {
            this.Tools = tools;
            Header = header;
        }

        /// <summary>
        /// With no records, First throws InvalidOperationException, which is why GetExportFile
        /// returns null for an empty collection instead of calling this.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(Header.ToString());
            stringBuilder.AppendLine(_records.First().GetTitles());

            return _records.Aggregate(stringBuilder, (sb, s) => sb.AppendLine(s.GetDataLine())).ToString();
        }

        public void Fill(IEnumerable<DatevQuery> queries)
        {
            var recordDictionary = new Dictionary<object, T>();

            foreach (DatevQuery datevQuery in queries)
            {
                foreach (Entity record in datevQuery.CrmResults.Entities)
                {
                    // Rows of all queries with the same correlation value fold into one record.
                    // For example, queries A then B, each returning a row with value 10, give one
                    // record built from A's row and updated with B's. Keys compare by Equals, so a
                    // boxed int 10 and a decimal 10 stay apart.
                    object correlationValue = datevQuery.GetValue(DatevAttributeType.CorrelationValue, record);
                    if (!recordDictionary.ContainsKey(correlationValue))
                    {
                        // Each record type is built from its first query row, as the booking batch does.
                        T item = (T)Activator.CreateInstance(typeof(T), datevQuery, record, Tools);
                        _records.Add(item);
                        recordDictionary.Add(correlationValue, item);
                    }
                    else
                    {
                        recordDictionary[correlationValue].Update(datevQuery, record);
                    }
                }
            }
        }

        public int Count => _records.Count;

        public bool IsReadOnly => false;

        public IEnumerator<T> GetEnumerator()
        {
            return _records.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(T item)
        {
            _records.Add(item);
        }

        public void Clear()
        {
            _records.Clear();
        }

        public bool Contains(T item)
        {
            return _records.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _records.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item)
        {
            return _records.Remove(item);
        }

        public ExportFile GetExportFile(string fileName)
        {
            if (this.Count == 0)
            {
                return null;
            }

            // RecordCount counts records only, not the header and title lines; code page 1252
            // comes from CodePagesEncodingProvider, which .NET Core needs for Windows code pages.
            ExportFile result = new ExportFile
                                    {
                                        Filename = fileName,
                                        RecordCount = this.Count,
                                        Bytes = CodePagesEncodingProvider.Instance.GetEncoding(1252).GetBytes(this.ToString()),
                                    };
            return result;
        }

        public void GetProtokollRecords(Queue<Entity> protokollQueue, string protokollName, EntityReference datevExportReference)
        {
            // Each record's queue is drained into the shared one, so a record's entries stay
            // together and in record order, and the returned queues are left empty.
            foreach (var queue in _records.Select(
                         record => record.GetProtocolRecords(protokollName, datevExportReference)))
            {
                while (queue.Any())
                {
                    protokollQueue.Enqueue(queue.Dequeue());
                }
            }
        }
    }
}
