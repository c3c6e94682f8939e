/*
 * Sorts tariff proposals into validated and refused lists and checks how far a proposal's price
 * strays from a product's reference prices. ValiderMeilleure takes the first non-zero price as the
 * best one and writes its results into lists the caller owns. VerifierDelta tests a single
 * proposal against a percentage limit. ObtenirPropositionsDu builds a query for proposals
 * activated on a date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using IxneRo;
using Dapper;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Fournisseur;
using MercuDynDonnees.Vues.Utilisateur;
using Microsoft.WindowsAzure.Storage.Blob;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineFournisseur : Domaine
    {
        private static void ValiderMeilleure(List<(int, decimal, string, int, EStatutPropositionTarif)> proposProduits,
            (string, bool, IEnumerable<(int, decimal)>) produit, List<(int, EStatutPropositionTarif)> validees, List<(int, decimal, EStatutPropositionTarif)> refusees, bool estTop = true)
        {
            if (!proposProduits.Any()) return;
            // If every proposal's price is 0, First throws InvalidOperationException.
            var meilleurePrix = proposProduits.First(x => x.Item2 != 0).Item2;
            var mieux = proposProduits.Where(x => x.Item2 == meilleurePrix).ToList();
            foreach (var mieuDisant in mieux)
            {
                // SingleOrDefault returns (0,0) when there is no reference price, and throws if
                // two entries share the key.
                var tuple = produit.Item3.SingleOrDefault(x => x.Item1 == mieuDisant.Item4);
                // The proposal is validated if there is no reference price, if the reference is
                // higher than the offer, or if estTop is false.
                if (tuple == default((int, decimal)) || tuple.Item2 > mieuDisant.Item2 || !estTop)
                {
                    validees.Add((mieuDisant.Item1, mieuDisant.Item5));
                    continue;
                }
                if (tuple.Item2 == mieuDisant.Item2)
                {
                    //cas où la proposition est mieuDisante aussi sur a base
                    var minimum = produit.Item3.Select(x => x.Item2).Min();
                    if (tuple.Item2 == minimum) validees.Add((mieuDisant.Item1, mieuDisant.Item5));
                    else
                    {
                        // Example: references {10, 8} and an offer of 10 on reference 10. The
                        // minimum is 8, so the proposal is refused at 8. The lowered meilleurePrix
                        // also applies to later refusals.
                        if (meilleurePrix > minimum) meilleurePrix = minimum;
                        refusees.Add((mieuDisant.Item1, meilleurePrix, mieuDisant.Item5));
                    }
                    continue;
                }
                // When the reference is below the offer, the refusal carries the lower of the two
                // prices.
                refusees.Add((mieuDisant.Item1, meilleurePrix > tuple.Item2 ? tuple.Item2 : meilleurePrix, mieuDisant.Item5));
            }

            //les propos non mieuDisantes sont refusées
            var tecoeur = proposProduits.Except(mieux).ToList();
            if (tecoeur.Any()) refusees.AddRange(tecoeur.Select(x => (x.Item1, meilleurePrix, x.Item5)));
        }

        private bool VerifierDelta((int, decimal, string, int, EStatutPropositionTarif) propo,
            (string, bool, IEnumerable<(int, decimal)>) produit,
            int pourcentage)
        {
            var prix = produit.Item3.SingleOrDefault(x => x.Item1 == propo.Item4);
            // A proposal with no reference price or a price of 0 passes.
            if (prix == default((int, decimal)) || propo.Item2 == 0) return true;
            // Example: an offer of 11 against a reference of 10 gives 10%, which fails a limit of
            // 10 because the comparison is strict.
            return (Math.Abs((propo.Item2 - prix.Item2) / prix.Item2 * 100)) < pourcentage;
        }

        /// <summary>
        /// The dates are matched exactly, including the time of day.
        /// </summary>
        public IQueryable<PropositionTarif> ObtenirPropositionsDu(DateTime date) => ContexteDb.PropositionsTarifs.Where(x => x.DateActivationTarif == date);
    }
}
