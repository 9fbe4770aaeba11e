/*
 * Produces the first line of the export file: a semicolon-separated row of format marker, version,
 * data category, format name and version, creation stamp and client settings. Static properties
 * create a preset instance for each data category. Fill copies the period, client and user data
 * from the interface settings and run parameters. ToString then writes every value at a fixed
 * position, leaving empty slots between them.
 */
using System;
using System.Text;

namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    public class Header
    {
        private const string DatevFormatKz = "EXTF";

        private const int Versionsnummer = 510;

        /// <summary>
        /// Set when the instance is built from local time, as 17 digits from year down to
        /// milliseconds; this fits in a long but not in an int.
        /// </summary>
        private readonly long ErzeugtAm = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmssfff"));

        /// <summary>
        /// Category, format name and format version are fixed per instance by the constructor and
        /// come from the static factory properties below.
        /// </summary>
        private readonly int Datenkategorie;

        private readonly string Formatname;

        private readonly int Formatversion;

        public string ExportiertVon { get; set; }

        public int Berater { get; set; }

        public int Mandant { get; set; }

        public DateTime WjBeginn { get; set; }

        public int Sachkontennummernlänge { get; set; }

        public DateTime DatumVon { get; set; }

        public DateTime DatumBis { get; set; }

        public string Bezeichnung { get; set; }

        public string Diktatkürzel { get; set; }

        public Buchungstyp Buchungstyp { get; set; } = Buchungstyp.Finanzbuchführung;

        public Rechnungslegungszweck Rechnungslegungszweck { get; set; }

        public bool Festschreibung { get; set; }

        public string WKZ { get; set; }

        public string Anwendungsinformation { get; set; }

        /// <summary>
        /// Protected, so instances come from the static properties or from subclasses.
        /// </summary>
        protected Header(int datenkategorie, string formatname, int formatversion)
        {
            Datenkategorie = datenkategorie;
            Formatname = formatname;
            Formatversion = formatversion;
        }

        /// <summary>
        /// Copies the settings and returns this, so it can be chained onto a factory property such
        /// as Header.Buchungsstapel.Fill(...).
        /// </summary>
        public Header Fill(DatevInterfaceInfos datevInterfaceInfos, Parameters parameters)
        {
            DatumVon = parameters.StartDate;
            DatumBis = parameters.EndDate;
            WjBeginn = datevInterfaceInfos.WjBeginn;
            WKZ = datevInterfaceInfos.CurrencyCode;
            Berater = datevInterfaceInfos.BeraterNummer;
            Festschreibung = datevInterfaceInfos.FestSchreibung;
            Mandant = datevInterfaceInfos.MandantenNummer;
            Sachkontennummernlänge = datevInterfaceInfos.SachkontenNummernLänge;
            // Keeps at most the first two characters of the nickname; a null nickname stays null
            // and is written as an empty quoted value.
            Diktatkürzel = (parameters.NickName?.Length > 2)
                               ? parameters.NickName.Substring(0, 2)
                               : parameters.NickName;
            Anwendungsinformation = parameters.AccountingNumber;
            // Cuts the name to 30 characters, so a 35-character name keeps its first 30; shorter
            // names and null pass through unchanged.
            Bezeichnung = (datevInterfaceInfos.Name?.Length > 30)
                              ? datevInterfaceInfos.Name.Substring(0, 30)
                              : datevInterfaceInfos.Name;
            ExportiertVon = parameters.UserName;
            return this;
        }

        /// <summary>
        /// Field positions are fixed: each Append(";") closes one slot, and the runs of separators
        /// leave unused slots empty, so adding or removing one shifts every field after it. Dates
        /// are written as yyyyMMdd, the enums as their int values and Festschreibung as 1 or 0.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("\"" + DatevFormatKz + "\"");
            builder.Append(";");
            builder.Append(Versionsnummer);
            builder.Append(";");
            builder.Append(Datenkategorie);
            builder.Append(";");
            builder.Append("\"" + Formatname + "\"");
            builder.Append(";");
            builder.Append(Formatversion);
            builder.Append(";");
            builder.Append(ErzeugtAm);
            builder.Append(";");
            builder.Append(";");
            builder.Append(";");
            builder.Append("\"" + ExportiertVon + "\"");
            builder.Append(";");
            builder.Append(";");
            builder.Append(Berater);
            builder.Append(";");
            builder.Append(Mandant);
            builder.Append(";");
            builder.Append(WjBeginn.ToString("yyyyMMdd"));
            builder.Append(";");
            builder.Append(Sachkontennummernlänge);
            builder.Append(";");
            builder.Append(DatumVon.ToString("yyyyMMdd"));
            builder.Append(";");
            builder.Append(DatumBis.ToString("yyyyMMdd"));
            builder.Append(";");
            builder.Append("\"" + Bezeichnung + "\"");
            builder.Append(";");
            builder.Append("\"" + Diktatkürzel + "\"");
            builder.Append(";");
            builder.Append((int)Buchungstyp);
            builder.Append(";");
            builder.Append((int)Rechnungslegungszweck);
            builder.Append(";");
            builder.Append(Festschreibung ? 1 : 0);
            builder.Append(";");
            builder.Append("\"" + WKZ + "\""); builder.Append(";");
            builder.Append(";");
            builder.Append(";");
            builder.Append(";");
            builder.Append(";");
            builder.Append(";");
            builder.Append("16491");
            builder.Append(";");
            builder.Append(";");
            builder.Append(";");
            builder.Append("\"" + Anwendungsinformation + "\"");

            return builder.ToString();
        }

        /// <summary>
        /// Each access creates a new Header, so values filled into one do not carry over to the
        /// next, and each gets its own creation stamp.
        /// </summary>
        public static Header Buchungsstapel => new Header(21, "Buchungsstapel", 7);

        public static Header WiederkehrendeBuchungen => new Header(65, "Wiederkehrende Buchungen", 2);

        public static Header Buchungstextkonstanten => new Header(67, "Buchungstextkonstanten", 1);

        public static Header Kontenbeschriftungen => new Header(20, "Kontenbeschriftungen", 2);

        public static Header KontoNotizen => new Header(47, "Konto-Notizen", 1);

        public static Header DebitorenKreditoren => new Header(16, "Debitoren/Kreditoren", 4);

        public static Header Textschlüssel => new Header(44, "Textschlüssel", 2);

        public static Header Zahlungsbedingungen => new Header(46, "Zahlungsbedingungen", 2);

        public static Header DiverseAdressen => new Header(48, "Diverse Adressen", 2);

        public static Header AnlagenbuchführungBuchungssatzvorlagen => new Header(
            63,
            "Anlagenbuchführung – Buchungssatzvorlagen",
            1);

        public static Header AnlagenbuchführungFilialen => new Header(
            62,
            "Anlagenbuchführung – Filialen",
            1);
    }
}
