/*
 * Extension helpers for collections: clearing and testing sync state on ObjetSynchro items, and
 * repairing Indice values on command lines.
 */
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using IxneRo;

namespace MercuDynDonnees.Helpers
{
    public static class Extensions
    {
        public static void NettoyerSynchronisation(this IEnumerable<ObjetSynchro> liste)
        {
            foreach (var d in liste) d.NettoyerSynchro();
        }

        public static bool AChange(this IEnumerable<ObjetSynchro> liste)
        {
            return liste.Any(x => x.EstLigneChangee);
        }

        public static void CorrectionsIndicesSiNecessaire(this IEnumerable<ILigneCommande> lignes)
        {
            // Any zero index triggers a full renumbering 1..n in enumeration order, so indices 0,
            // 5, 0 become 1, 2, 3.
            if (lignes.Any(x => x.Indice == 0))
            {
                for (int i = 1; i <= lignes.Count(); i++)
                {
                    lignes.ElementAt(i - 1).Indice = i;
                }
            }

            // Afterwards every other line that shares line i's Indice gets a new value from
            // ObtenirNouvelIndice.
            for (int i = 0; i < lignes.Count(); i++)
            {
                var ligne = lignes.ElementAt(i);

                foreach (var ligneSuivante in lignes.Where(x => x.Id != ligne.Id && x.Indice == ligne.Indice))
                    ligneSuivante.Indice = IxneRo.Extensions.ObtenirNouvelIndice(lignes);
            }
        }
    }
}
