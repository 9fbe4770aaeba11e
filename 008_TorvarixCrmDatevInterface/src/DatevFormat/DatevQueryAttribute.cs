/*
 * Tags a property with the attribute type used to read its value from a query result; a property
 * may carry several such tags.
 */
using System;
using Torvarix.Crm.DatevInterface.DatevOnline;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class DatevQueryAttribute : Attribute
    {
        public DatevAttributeType DatevAttributeType { get; set; }
    }
}
