/*
 * Wraps a one-letter tax code in a closed set: four static properties build instances holding "I",
 * "K", "P" or "S", Parse maps those letters back, and ToString returns the letter.
 */
namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public class Versteuerungsart
    {
        private string _value;

        private Versteuerungsart() { }

        public override string ToString()
        {
            return _value;
        }

        public static Versteuerungsart Parse(string input)
        {
            switch (input)
            {
                case "I": return Versteuerungsart.IstVersteuerung;
                case "K": return Versteuerungsart.KeineUmsatzsteuerrechnung;
                case "P": return Versteuerungsart.Pauschalierung;
                case "S": return Versteuerungsart.SollVersteuerung;
                // Any other input, including lower case or null, yields null.
                default: return null;
            }
        }

        /// <summary>
        /// Each read builds a new object and Equals is not overridden, so compare ToString results
        /// rather than references.
        /// </summary>
        public static Versteuerungsart IstVersteuerung { get { return new Versteuerungsart { _value = "I" }; } }
        public static Versteuerungsart KeineUmsatzsteuerrechnung { get { return new Versteuerungsart { _value = "K" }; } }
        public static Versteuerungsart Pauschalierung { get { return new Versteuerungsart { _value = "P" }; } }
        public static Versteuerungsart SollVersteuerung { get { return new Versteuerungsart { _value = "S" }; } }
    }
}
