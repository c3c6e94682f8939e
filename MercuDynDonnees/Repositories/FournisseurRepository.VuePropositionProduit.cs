using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Fournisseur;
using MoreLinq;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        /// <summary>
        /// Appliqué sur une liste de proposition de tarif issu des règles de calcul des tarifs
        /// permet de sélectionner les propositions applicables au produit et en donne la vue
        /// </summary>
        /// <param name="fournisseurs">liste des fournisseurs</param>
        /// <param name="propositions">propositions de tarifs à évaluer</param>
        /// <param name="fournisseurIdExclu">le fournisseur à exclure si -1 ne pas exclure</param>
        /// <param name="produit">produit concerné</param>
        /// <param name="toutTarifs">pour la vitesse <paramref name="toutTarifs"/>, une collection qui contient tous les tarifs </param>
        /// <param name="avecComparaison">true pour obtenir les écarts par rapport aux anciens tarifs
        ///  et le surcout par rapport au prix moyen des autres fournisseurs I/ pour l'instant déclenche uniquement en mode prix standard/</param>
        /// <returns></returns>
        public List<VuePropositionTarif> ObtenirVuePropositionPourProduit(List<Fournisseur> fournisseurs, List<PropositionTarif> propositions, int fournisseurIdExclu, IProduitIdFamilleId produit, List<Tarif> toutTarifs, bool avecComparaison = false)
        {
            // Proposals still pending for this product: not refused, not being deactivated,
            // activation date still in the future, and not from the excluded supplier.
            List<PropositionTarif> users;

            // When no proposals are passed in, they are read untracked from the database;
            // otherwise the given list is filtered in memory with the same conditions.
            IQueryable<PropositionTarif> dbset;
            if (propositions == null)
            {
                dbset = ContexteDb.PropositionsTarifs.AsNoTracking();
            }
            else
            {
                dbset = propositions.AsQueryable();
            }
            users = dbset.Where(x => x.ProduitId == produit.Id && x.Statut != EStatutPropositionTarif.EnCoursDesactivation &&  // -- En cours désactivation
                        x.Statut != EStatutPropositionTarif.Refusee &&  // -- Refusée
                // exclut les dates dépassés
                        x.DateActivationTarif > DateTimeOffset.Now
                // -- Proposition pour le tarif actuel traitée avec une date dépassée -> Ne pas prendre en compte
                        && x.FournisseurId != fournisseurIdExclu
                        )
            .ToList();
            var resultatTarifs = new List<VuePropositionTarif>();
            if (fournisseurs != null)
            {
                // An exclusion of -1 matches no supplier, so in that case every supplier is kept.
                var fournisseursSansExclu = fournisseurs?.Where(x => x.FournisseurId != fournisseurIdExclu).ToList();
                // Current prices are loaded at most once, on the first supplier that has no
                // pending proposal.
                List<Tarif> tarifs = null;
                foreach (var fournisseur in fournisseursSansExclu)
                {
                    // A supplier with pending proposals gets one view per proposal, so it can
                    // appear several times in the result.
                    if (users.Exists(x => x.FournisseurId == fournisseur.FournisseurId))
                    {
                        users.Where(x => x.FournisseurId == fournisseur.FournisseurId).ForEach(x =>
                        {
                            resultatTarifs.Add(VuePropositionTarif.DePropositionTarif(x));
                        });
                    }
                    else
                    {
                        if (tarifs == null)
                        {
                            if(toutTarifs != null)
                            {
                                tarifs = toutTarifs.Where(x => x.DateDebut <= DateTimeOffset.Now && x.DateFin >= DateTimeOffset.Now
                            && x.ProduitId == produit.Id).ToList();
                            }
                            else
                            {
                                tarifs = ContexteDb.Tarifs.AsNoTracking().Where(x => x.DateDebut <= DateTimeOffset.Now && x.DateFin >= DateTimeOffset.Now
                            && x.ProduitId == produit.Id).ToList();
                            }
                        }
                        // SingleOrDefault throws if a supplier has two prices valid at the same
                        // time for this product.
                        var tarif = tarifs.SingleOrDefault(x => x.FournisseurId == fournisseur.FournisseurId);
                        // A supplier with neither a proposal nor a current price gets no view at
                        // all.
                        if (tarif != null)
                        {

                            var ficheT = ObtenirFicheTechniqueCache(tarif.Reference, tarif.FournisseurId, true);
                            resultatTarifs.Add(new VuePropositionTarif(tarif, ficheT));
                        }
                    }
                }


                foreach (var tarif in resultatTarifs)
                {
                    // Single throws if the supplier is missing from the full list or appears twice
                    // in it.
                    tarif.RaisonSociale = fournisseurs.Single(x => x.FournisseurId == tarif.FournisseurId).RaisonSociale;
                    // Reset on every view so the comparison below only runs when current prices
                    // were reloaded for this view, that is, only for a supplier without a pending
                    // proposal.
                    tarifs = null;
                    // Si la proposition de statut activé en dépit de sa date est chargée dans la collection l'utiliser sinon charger le prix actuel du tarif
                    var tarifTmp = new List<VuePropositionTarif>(resultatTarifs);
                    if (users.Exists(x => x.ProduitId == tarif.ProduitId && x.FournisseurId == tarif.FournisseurId))
                    {
                        users.Where(x => x.ProduitId == tarif.ProduitId && x.FournisseurId == tarif.FournisseurId).ForEach(x =>
                        {
                            tarifTmp.Add(VuePropositionTarif.DePropositionTarif(x));
                        });
                    }
                    else
                    {
                        if (toutTarifs != null)
                        {
                            tarifs = toutTarifs.Where(x => x.DateDebut <= DateTimeOffset.Now && x.DateFin >= DateTimeOffset.Now && x.ProduitId == produit.Id).ToList();

                        }
                        else
                        {
                            tarifs = ContexteDb.Tarifs.AsNoTracking().Where(x => x.DateDebut <= DateTimeOffset.Now && x.DateFin >= DateTimeOffset.Now && x.ProduitId == produit.Id).ToList();
                        }
                        Tarif tarifT = tarifs.SingleOrDefault(x => x.FournisseurId == tarif.FournisseurId);
                        if (tarifT != null)
                        {
                            var fiche = ObtenirFicheTechniqueCache(tarifT.Reference, tarifT.FournisseurId, true);
                            tarifTmp.Add(new VuePropositionTarif(tarifT, fiche));
                        }
                    }
                    // The old price comes from the prices valid now, so the gap compares the view
                    // price with the current purchase price.
                    if (avecComparaison && tarifs != null)
                    {
                        var ancienTarif = tarifs.SingleOrDefault(x => x.ProduitId == tarif.ProduitId &&
                            x.FournisseurId == tarif.FournisseurId &&
                            (x.DateDebut) <= DateTimeOffset.Now &&
                            (x.DateFin) >= DateTimeOffset.Now
                            );
                        if (ancienTarif != null)
                        {
                            // For example, a price of 110 against a purchase price of 100 gives a
                            // gap of 10, that is 10 %.
                            var ecartAncienTarif = tarif.Prix - ancienTarif.PrixAchat;
                            // A purchase price of zero makes this division throw.
                            tarif.EcartAncienTarifs = new KeyValuePair<decimal, decimal>(ecartAncienTarif, ecartAncienTarif / ancienTarif.PrixAchat * 100);
                            // Only other suppliers with a positive price count towards the
                            // average.
                            var moyenneTarif = tarifTmp.Where(x => x.ProduitId == tarif.ProduitId && x.FournisseurId != tarif.FournisseurId &&
                            x.Prix > 0).ToList();
                            decimal ecartMoyenne = default(decimal);
                            // With no other supplier to compare, the gap from the average stays at
                            // zero.
                            if (moyenneTarif.Count > 0)
                            {
                                ecartMoyenne = tarif.Prix - moyenneTarif.Where(x => x.FournisseurId != tarif.FournisseurId).Average(x => x.Prix);
                            }
                            // The surcharge percentage is taken against this supplier's old
                            // purchase price, not against the average: a price of 110 against an
                            // average of 100 with an old price of 80 gives 10 and 12.5 %.
                            tarif.EcartMoyenne = new KeyValuePair<decimal, decimal>(ecartMoyenne, ecartMoyenne / ancienTarif.PrixAchat * 100);
                        }
                    }
                }
            }

            return resultatTarifs;
        }

    }

}
