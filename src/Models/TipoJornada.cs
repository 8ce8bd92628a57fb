/*
 * Lists three workday kinds, with underlying values Diurna 0, Nocturna 1 and Mixta 2.
 */
using System.Runtime.CompilerServices;

namespace ROLPAGOS360.Models
{
    public enum TipoJornada { Diurna, Nocturna, Mixta }
}
