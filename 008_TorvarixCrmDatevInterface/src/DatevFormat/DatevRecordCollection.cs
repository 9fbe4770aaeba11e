/*
 * Holds export rows under one shared Header and renders them as file text: the header line, the
 * column titles taken from the first row, then one data line per row in insertion order. Apart
 * from rendering, the collection members pass straight through to an inner list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public class DatevRecordCollection : ICollection<DatevRecord>
    {
        readonly List<DatevRecord> _records = new List<DatevRecord>();

        public DatevRecordCollection(Tools tools, Header header)
        {
            Tools = tools;
            Header = header;

        }

        protected readonly Tools Tools;

        public Header Header { get; }

        public int Count => _records.Count;

        public bool IsReadOnly => false;

        /// <summary>
        /// Throws when the collection is empty, because the titles come from First(); every row is
        /// written under the first row's titles.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine(Header.ToString());
            builder.AppendLine(_records.First().GetTitles());

            return _records.Aggregate(builder, (sb, s) => sb.AppendLine(s.GetDataLine())).ToString();
        }

        public IEnumerator<DatevRecord> GetEnumerator()
        {
            return _records.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        public void Add(DatevRecord item)
        {
            _records.Add(item);
        }

        public void Clear()
        {
            _records.Clear();
        }

        public bool Contains(DatevRecord item)
        {
            return _records.Contains(item);
        }

        public void CopyTo(DatevRecord[] array, int arrayIndex)
        {
            _records.CopyTo(array, arrayIndex);
        }

        public bool Remove(DatevRecord item)
        {
            return _records.Remove(item);
        }
    }
}
