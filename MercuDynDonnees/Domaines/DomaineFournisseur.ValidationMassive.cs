/*
 * Sorts the proposals dated on a given day (status above EnCreation) into lists per product, by
 * comparing their rounded base-100 prices with each other and with the product's open-ended
 * tariffs from active suppliers. Products and tariffs are loaded without tracking and linked to
 * the proposals by hand before being projected into tuples. Unless in test mode, one transaction
 * then sends the AValider entries of toRefuser to ValiderPropositionTarif and those of toValider
 * to RefuserPropositionTarif with a target-price message. The three list sizes are returned;
 * toRefuserV is only counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxneRo;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using TrackerEnabledDbContext.Common.Info;
using System.Data.Entity;
using GemBox.Spreadsheet;
using MercuDynDonnees.Modeles;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineFournisseur : Domaine
    {
        /// <summary>
        /// Valider/refuser massivement les propositions
        /// </summary>
        public (int cptValider, int cptRefuser, int cptOk) ValidationMassive(DateTime date, int pourcentage, bool test, bool validerPropoVide = false)
        {
            //On récupère les propositions du jour
            var propositions = ObtenirPropositionsDu(date).AsNoTracking().Where(x => x.Statut > EStatutPropositionTarif.EnCreation).OrderBy(x => x.ProduitId).ToList();
            // Product ids repeat when a product has several proposals; they feed the Contains
            // filters below.
            var produitIds = propositions.Select(x => x.ProduitId).ToList();

            var produits = ContexteDb.Produits.AsNoTracking().Where(x => produitIds.Contains(x.Id)).ToList();
            // Only supplier tariffs of active suppliers whose DateFin is the default end date are
            // kept.
            var tarifs = ContexteDb.Tarifs.AsNoTracking().Where(x => x.TypeTarif == ETypeTarif.Fournisseur && x.Fournisseur.Actif && produitIds.Contains(x.ProduitId) && x.DateFin == ConstantesGeneriques.DateFinParDefaut).ToList();
            // The entities are not tracked, so tariffs and products are attached by hand so that
            // the projection can read x.Produit.Tarifs in memory.
            foreach(var produit in produits)
            {
                produit.Tarifs = tarifs.Where(x => x.ProduitId == produit.Id).ToList();
            }
            foreach(var p in propositions)
            {
                // Single throws unless exactly one loaded product matches, which holds because
                // products were loaded by these same ids.
                p.Produit = produits.Single(x => x.Id == p.ProduitId);
            }

            //Construction des propositions sous forme d'objet light
            var propositionsLight = propositions.Select(x => (x.Id, PrixBase100: Math.Round(x.PrixBase100, 3), x.ProduitId, (x.Produit as Produit).EstTop, x.FournisseurId, x.Statut, 
            Tarifs: x.Produit.Tarifs.Where(y => y.DateFin == ConstantesGeneriques.DateFinParDefaut).OrderBy(y => y.PrixAchat).Select(z => (z.FournisseurId, Math.Round(z.PrixAchat, 3))))).ToList();
            var props = propositionsLight.Select(x => new { x.Id, x.PrixBase100, x.ProduitId, x.FournisseurId, x.Statut }).ToList().Select(x => (x.Id, x.PrixBase100, x.ProduitId, x.FournisseurId, x.Statut)).ToList();

            //Produits disctinct
            var produitiDistinct = propositionsLight.Select(x => x.ProduitId).Distinct().ToList();

            //Tableau des propositions refusées
            var toRefuser = validerPropoVide ? propositionsLight.Where(x => x.PrixBase100 == 0).Select(x => (x.Id, x.Statut)).ToList() : new List<(int, EStatutPropositionTarif)> { };
            // Zero-price proposals go to toRefuser, with their status, when validerPropoVide is
            // set. Otherwise they go to toRefuserV, which is only counted.
            var toRefuserV = !validerPropoVide ? propositionsLight.Where(x => x.PrixBase100 == 0).Select(x => x.Id).ToList() : new List<int> { };

            //Tableau des propositions validées
            var toValider = new List<(int, decimal, EStatutPropositionTarif)> { };

            // Set when a product's best prices fail the delta check. It is reset before skipping
            // to the next product.
            bool found = false;

            foreach (var produitId in produitiDistinct)
            {
                //Prix d'achat
                var produitProposition = propositionsLight.Where(x => x.ProduitId == produitId).Select(y => new { y.ProduitId, y.EstTop, y.Tarifs }).ToList().Select(x => (x.ProduitId, x.EstTop, x.Tarifs)).First();

                // Non-zero prices for this product, cheapest first.
                var listP = props.Where(x => x.ProduitId == produitProposition.ProduitId).OrderBy(x => x.PrixBase100).Where(x => x.PrixBase100 != 0).ToList();
                //Déterminer si prix le plus bas
                if (produitProposition.EstTop)
                {
                    // Products flagged EstTop are handled entirely by ValiderMeilleure.
                    ValiderMeilleure(listP, produitProposition, toRefuser, toValider, true);
                }
                else
                {
                    List<decimal> meilleursPrix;
                    // With more than two proposals the two lowest distinct prices count as best,
                    // otherwise only the lowest. Example: 10, 10, 12, 15 gives [10, 12], and the
                    // three proposals at 10, 10 and 12.
                    if (listP.Count > 2)
                    {
                        meilleursPrix = listP.Where(x => x.PrixBase100 != 0).Select(x => x.PrixBase100).Distinct().Take(2).ToList();
                    }
                    else
                    {
                        meilleursPrix = listP.Where(x => x.PrixBase100 != 0).Select(x => x.PrixBase100).Distinct().Take(1).ToList();
                    }

                    var meilleurePropsQuery = listP.Where(x => meilleursPrix.Contains(x.PrixBase100)).ToList();
                    decimal minIfNotUnderDelta = 0;
                    foreach (var meilleurePropo in meilleurePropsQuery)
                    {
                        // If any best proposal fails VerifierDelta, every proposal of the product
                        // goes to toRefuserV and the product is skipped.
                        if (!VerifierDelta(meilleurePropo, produitProposition, pourcentage))
                        {
                            toRefuserV.AddRange(listP.Select(x => x.Id).ToList());
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        found = false;
                        continue;
                    }

                    foreach (var meilleurePropo in meilleurePropsQuery)
                    {
                        // With one or two proposals, ValiderMeilleure is called once per best
                        // proposal. Otherwise the best proposals themselves are added to
                        // toRefuser.
                        if (listP.Count == 1 || listP.Count == 2)
                        {
                            ValiderMeilleure(listP, produitProposition, toRefuser, toValider, false);
                        }
                        else
                        {
                            toRefuser.Add((meilleurePropo.Id, meilleurePropo.Statut));
                        }

                        // Ends as the highest best price, which is 12 in the example above, and is
                        // used as the target price.
                        if (minIfNotUnderDelta < meilleurePropo.PrixBase100)
                        {
                            minIfNotUnderDelta = meilleurePropo.PrixBase100;
                        }

                    }
                    // Except compares tuples by value. Each remaining proposal goes to toRefuserV
                    // if it fails the delta check, otherwise to toValider with the target price.
                    foreach (var propDessousDelta in listP.Except(meilleurePropsQuery).ToList())
                    {
                        if (!VerifierDelta(propDessousDelta, produitProposition, pourcentage))
                        {
                            toRefuserV.Add(propDessousDelta.Id);
                            continue;
                        }
                        toValider.Add((propDessousDelta.Id, minIfNotUnderDelta, propDessousDelta.Statut));
                    }
                }
            }
            // Test mode only computes the counts.
            if (!test)
            {
                using (var transaction = ContexteDb.Database.BeginTransaction())
                {
                    for (var i = 0; i < toRefuser.Count; i++)
                    {
                        if (toRefuser[i].Item2 == EStatutPropositionTarif.AValider)
                        {
                            ValiderPropositionTarif(toRefuser[i].Item1, false);
                        }
                        // Saves after the first item and then every 200 items. Nothing is final
                        // until Commit; disposing the transaction without committing rolls it
                        // back.
                        if (i % 200 == 0)
                        {
                            ContexteDb.SaveChanges();
                        }
                    }
                    ContexteDb.SaveChanges();
                    for (var i = 0; i < toValider.Count; i++)
                    {
                        if (toValider[i].Item3 == EStatutPropositionTarif.AValider)
                        {
                            // The target price is printed with the current culture. Trailing zeros
                            // and then a trailing comma are trimmed, so 12,500 becomes 12,5.
                            RefuserPropositionTarif(toValider[i].Item1, $"Tarif cible : {toValider[i].Item2.ToString().TrimEnd('0').TrimEnd(',')}", false);
                        }
                        if (i % 200 == 0)
                        {
                            ContexteDb.SaveChanges();
                        }
                    }
                    ContexteDb.SaveChanges();
                    transaction.Commit();
                }
            }
            // Counts in the order toRefuser, toValider, toRefuserV, matching the names cptValider,
            // cptRefuser, cptOk.
            return (toRefuser.Count, toValider.Count, toRefuserV.Count);
        }
    }
}
