/*
 * Marks an invoice as incoming or outgoing; Incoming, at zero, is the enum's default value.
 */
using Torvarix.Crm.DatevInterface.DatevOnline;

namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    public enum InvoiceDirection
    {
        Incoming = 0,
        Outgoing = 1
    }
}
