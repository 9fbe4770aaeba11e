/*
 * Declares the column metadata placed on record properties: header, position, width, type,
 * decimals and date format. It also holds the settings that spread one collection property over
 * several numbered columns.
 */
using System;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class DatevFieldAttribute : Attribute
    {
        public string Header { get; set; }

        public int Length { get; set; }

        /// <summary>
        /// With decimals the width is Length plus DecimalPlaces plus one more character; for
        /// example, Length 10 with DecimalPlaces 2 gives 13.
        /// </summary>
        public int MaxLength => DecimalPlaces == 0 ? Length : Length + DecimalPlaces + 1;

        public DatevFieldType DatevFieldType { get; set; }

        public int DecimalPlaces { get; set; }

        public bool Required { get; set; }

        public string DateFormat { get; set; }

        public int Index { get; set; }

        public string SubItemMemberName { get; set; }

        public int SubItemCount { get; set; }

        public Type SubItemType { get; set; }

        public int SubItemStep { get; set; }
    }
}
