/*
 * Reorders items that implement IAvecIndice by rewriting their Indice values in place: chosen
 * items move one step down or up by swapping with their nearest neighbour, a collection can be
 * renumbered from 1, or one item can be placed at an exact position.
 */
using System.Collections.Generic;
using System.Linq;
using IxneRo.Interface;

namespace IxneRo.Helpers
{
    public static class SurIndice
    {
        /// <summary>
        /// The order of aDeplacer matters: with A=2, B=3, C=4, passing [B, A] gives C=2, A=3, B=4,
        /// while [A, B] swaps A and B twice and leaves them unchanged. The first item with nothing
        /// below it stops the whole loop.
        /// </summary>
        public static void DeplacementBas(IList<IAvecIndice> aDeplacer, IEnumerable<IAvecIndice> ienumEntiere)
        {
            List<IAvecIndice> liste = ienumEntiere.ToList();

            foreach (var produitSelectionne in aDeplacer)
            {
                IAvecIndice produitDessous =
                    liste.OrderBy(y => y.Indice).FirstOrDefault(x => x.Indice > produitSelectionne.Indice);

                if (produitDessous == null)
                    break;

                EchangerIndice(produitSelectionne, produitDessous);
            }
        }

        private static void EchangerIndice(IAvecIndice selection, IAvecIndice deplace)
        {
            int indiceDe = selection.Indice;
            selection.Indice = deplace.Indice;
            deplace.Indice = indiceDe;
        }

        /// <summary>
        /// Mirror of DeplacementBas: each item swaps with the item having the highest Indice below
        /// its own, and the same order rule applies in reverse.
        /// </summary>
        public static void DeplacementHaut(IList<IAvecIndice> aDeplacer, IEnumerable<IAvecIndice> ienumEntiere)
        {
            var liste = ienumEntiere.ToList();

            foreach (var produitSelectionne in aDeplacer)
            {
                var produitDessous =
                    liste.OrderByDescending(y => y.Indice).FirstOrDefault(x => x.Indice < produitSelectionne.Indice);

                if (produitDessous == null)
                    break;

                EchangerIndice(produitSelectionne, produitDessous);
            }
        }

        public static void RecalculerIndex(this IEnumerable<IAvecIndice> ienumEntiere)
        {
            int i = 0;
            var l = ienumEntiere.ToList();
            foreach (var produit in l)
            {
                // Numbers the items 1 to n in enumeration order, not in their current Indice
                // order.
                produit.Indice = ++i;
            }
        }

        /// <summary>
        /// Permet de déplacer un élément à un indice exact sans casser les autres indices déjà existants
        /// </summary>
        /// <param name="ienumEntiere"></param>
        /// <param name="elt"></param>
        /// <param name="indice"></param>
        public static void DeplacerEltAIndice(IEnumerable<IAvecIndice> ienumEntiere, IAvecIndice elt, int indice)
        {
            elt.Indice = indice;

            // Moving D to 2 among A=1, B=2, C=3, D=4: the others, sorted A, B, C, get 1, skip 2,
            // then take 3 and 4. An indice beyond the count skips nothing and leaves a gap.
            var lst = ienumEntiere.Where(x => x != elt).OrderBy(y => y.Indice).ToList();

            int i = 1;
            foreach (var l in lst)
            {
                if (i == indice) i++;
                l.Indice = i++;
            }
        }
    }
}
