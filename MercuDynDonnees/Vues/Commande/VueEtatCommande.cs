/*
 * Order state as used in list views: the state code, when it was set and, once closed, when it
 * ended.
 */
using MercuDynDonnees.Modeles.Commande;
using System;

namespace MercuDynDonnees.Vues.Commande
{
    public class VueEtatCommandeSimple
    {
        public string Etat { get; set; }

    }

    public class VueEtatCommande : VueEtatCommandeSimple
    {
        public DateTimeOffset AffecteLe { get; set; }
        public DateTimeOffset? TermineLe { get; set; }
    }
}
