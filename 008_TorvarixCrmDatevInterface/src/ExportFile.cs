/*
 * Pairs a file name and content bytes with its record count.
 */
namespace Torvarix.Crm.DatevInterface
{
    public class ExportFile
    {
        public string Filename { get; set; }
        public byte[] Bytes { get; set; }
        public int RecordCount { get; set; }
    }
}
