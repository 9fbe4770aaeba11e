namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    // Code lists of the DATEV format; the values are the codes written into the files.

    /// <summary>
    /// Header field "Buchungstyp".
    /// </summary>
    public enum Buchungstyp
    {
        Finanzbuchführung = 1,
        Jahresabschluss = 2
    }

    /// <summary>
    /// Header field "Rechnungslegungszweck"; 0 is independent of the purpose.
    /// </summary>
    public enum Rechnungslegungszweck
    {
        Unabhängig = 0,
        Handelsrecht = 30,
        Kalkulatorik = 40,
        Steuerrecht = 50,
        IFRS = 64
    }

    /// <summary>
    /// Booking field "Sachverhalt".
    /// </summary>
    public enum Sachverhalt
    {
        Mahnzins = 31,
        Mahngebühr = 40
    }

    /// <summary>
    /// Booking fields "Sachverhalt L+L"; the code of the mapping is written as it is.
    /// </summary>
    public enum SachverhaltLL
    {
    }

    /// <summary>
    /// Booking field "Zahlweise".
    /// </summary>
    public enum Zahlweise
    {
        Lastschrift = 1,
        Mahnung = 2,
        Zahlung = 3
    }

    /// <summary>
    /// Booking field "Skontotyp"; the code of the mapping is written as it is.
    /// </summary>
    public enum Skontotyp
    {
    }
}
