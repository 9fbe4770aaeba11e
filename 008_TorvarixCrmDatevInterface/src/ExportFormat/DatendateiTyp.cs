/*
 * Flag values for data file types; Stammdaten (6) equals DebitorKreditor | Konten.
 */
using System;

namespace Torvarix.Crm.DatevInterface.ExportFormat
{
    [Flags]
    public enum DatendateiTyp
    {
        Unknown = 0,
        Buchungssätze = 1,
        DebitorKreditor = 2,
        Konten = 4,
        Stammdaten = 6
    }
}
