/*
 * Wraps a fixed set of two-letter booking-type codes in a class with a private constructor. Values
 * therefore come only from the seven static properties, or from Parse, which maps a code string
 * back to one of them. ToString returns the stored code.
 */
namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public class BuchungsSatzTyp
    {
        private string _value;

        private BuchungsSatzTyp()
        {
        }


        public override string ToString()
        {
            return _value;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so null, lowercase or any unlisted string falls
        /// through to return null. For example, "sr" yields null while "SR" yields Schlussrechnung.
        /// </summary>
        public static BuchungsSatzTyp Parse(string input)
        {
            switch (input)
            {
                case "AA":
                    return Angeforderte_Anzahlung_Abschlagsrechnung;
                case "AG":
                    return Erhaltene_Anzahlung_Geldeingang;
                case "AV":
                    return Erhaltene_Anzahlung_Verbindlichkeit;
                case "SR":
                    return Schlussrechnung;
                case "SU":
                    return Schlussrechnung_Umbuchung;
                case "SG":
                    return Schlussrechnung_Geldeingang;
                case "SO":
                    return Sonstige;
            }

            return null;
        }

        /// <summary>
        /// Each read of a property builds a new instance, and Equals is not overridden, so two
        /// values with the same code are different objects. Compare them through ToString.
        /// </summary>
        public static BuchungsSatzTyp Angeforderte_Anzahlung_Abschlagsrechnung => new BuchungsSatzTyp {_value = "AA"};

        public static BuchungsSatzTyp Erhaltene_Anzahlung_Geldeingang => new BuchungsSatzTyp {_value = "AG"};

        public static BuchungsSatzTyp Erhaltene_Anzahlung_Verbindlichkeit => new BuchungsSatzTyp {_value = "AV"};

        public static BuchungsSatzTyp Schlussrechnung => new BuchungsSatzTyp {_value = "SR"};

        public static BuchungsSatzTyp Schlussrechnung_Umbuchung => new BuchungsSatzTyp {_value = "SU"};

        public static BuchungsSatzTyp Schlussrechnung_Geldeingang => new BuchungsSatzTyp { _value = "SG" };

        public static BuchungsSatzTyp Sonstige => new BuchungsSatzTyp {_value = "SO"};
    }
}
