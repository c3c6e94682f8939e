/*
 * Supplier kind flags: Standard and Local can combine, and Aucun is zero.
 */
using System;

namespace MercuDynDonnees.Modeles.Enums
{
    [Flags]
    public enum TypeFournisseur
    {
        Aucun = 0,
        Standard = 1,
        Local = 2
    }
}
