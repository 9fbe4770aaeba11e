/*
 * Holds one finished export file: its name, its raw bytes and a record count, all set by the
 * caller.
 */
namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    public class ExportFile
    {
        public string Filename { get; set; }

        public byte[] Bytes { get; set; }

        public int RecordCount { get; set; }

        // Constructors

        public ExportFile()
        {
            // nichts zu tun
        }
    }
}
