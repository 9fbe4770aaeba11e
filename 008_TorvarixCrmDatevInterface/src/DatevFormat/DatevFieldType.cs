namespace Torvarix.Crm.DatevInterface.DatevFormat
{
    /// <summary>
    /// How a DATEV column is written: quoted text, a number with German decimal comma, a date in
    /// the field's format, an amount without sign, or its sign as "S"/"H".
    /// </summary>
    public enum DatevFieldType
    {
        Text,
        Number,
        Date,
        AbsoluteValue,
        Sign
    }
}
