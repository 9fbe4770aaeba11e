/*
 * Flags enum; Stammdaten combines both master-data kinds.
 */
using System;

namespace Torvarix.Crm.DatevInterface
{
    [Flags]
    public enum DatendateiTyp
    {
        Unknown = 0,
        Buchungssätze = 1,
        DebitorKreditor = 2,
        Konten = 4,
        Stammdaten = DebitorKreditor | Konten
    }
}
