namespace Torvarix.Crm.DatevInterface.DatevOnline
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class that represents invoice type of the <see href="http://xml.datev.de/bedi/tps/invoice/v030">http://xml.datev.de/bedi/tps/invoice/v030</see> DATEV Online XML Schema
    /// </summary>
    public class InvoiceType
    {
        /// <summary>
        /// The allowed values
        /// </summary>
        private static readonly string[] AllowedValues =
        {
            "Abschlagsrechnung",
            "Bargutschrift",
            "Barrechnung",
            "Gutschrift § 14 UStG",
            "Gutschrift/Rechnungskorrektur",
            "Rechnung",
            "Schlussrechnung"
        };

        /// <summary>
        /// The name of the invoice type
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// Initializes a new instance of the <see cref="InvoiceType"/> class.
        /// </summary>
        /// <param name="name">The name of the invoice type</param>
        private InvoiceType(string name)
        {
            this._name = name;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The name is returned unchanged, so it is the exact text written for the invoice
            // type.
            return this._name;
        }

        /// <summary>
        /// Parses the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>new <see cref="InvoiceType"/> instance</returns>
        /// <exception cref="ArgumentOutOfRangeException">value</exception>
        public static InvoiceType Parse(string value)
        {
            // A null value is not in the list, so it also ends in ArgumentOutOfRangeException.
            if (AllowedValues.Contains(value))
            {
                return new InvoiceType(value);
            }

            throw new ArgumentOutOfRangeException(nameof(value));
        }

        /// <summary>
        /// Tries to parse the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="result">The result.</param>
        /// <returns>wheather the parser was successful</returns>
        public static bool TryParse(string value, out InvoiceType result)
        {
            // On failure the out value is always null, so callers must check the returned flag
            // before using it.
            result = null;

            if (!AllowedValues.Contains(value))
            {
                return false;
            }

            // Each successful parse creates a new instance, so it is not reference-equal to the
            // matching static field.
            result = new InvoiceType(value);

            return true;
        }

        /// <summary>
        /// The invoice type is abschlagsrechnung
        /// </summary>
        public static InvoiceType Abschlagsrechnung = new InvoiceType("Abschlagsrechnung");

        /// <summary>
        /// The invoice type is bargutschrift
        /// </summary>
        public static InvoiceType Bargutschrift = new InvoiceType("Bargutschrift");

        /// <summary>
        /// The invoice type is barrechnung
        /// </summary>
        public static InvoiceType Barrechnung = new InvoiceType("Barrechnung");

        /// <summary>
        /// The invoice type is gutschrift § 14 ustg
        /// </summary>
        public static InvoiceType GutschriftP14 = new InvoiceType("Gutschrift § 14 UStG");

        /// <summary>
        /// The invoice type is gutschrift rechnungskorrektur
        /// </summary>
        public static InvoiceType GutschriftRechnungskorrektur = new InvoiceType("Gutschrift/Rechnungskorrektur");

        /// <summary>
        /// The invoice type is rechnung
        /// </summary>
        public static InvoiceType Rechnung = new InvoiceType("Rechnung");

        /// <summary>
        /// The invoice type is schlussrechnung
        /// </summary>
        public static InvoiceType Schlussrechnung = new InvoiceType("Schlussrechnung");
    }
}
