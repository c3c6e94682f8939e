/*
 * Runs two analyses over the active families and the suppliers returned by FournisseurRep. The
 * first lists mandatory products (those whose extra data has "CM-OBLIG" set to true) that a
 * supplier does not price at Date1. The second compares each supplier's purchase price for each
 * product between Date1 and Date2. Both methods fill an empty supplier or family id list in the
 * given parameters with every supplier or every active family. They write these ids into the
 * caller's object, so the caller sees the filled lists after the call.
 */
using IxneRo.Interface;
using MercuDynDonnees.Modeles.Analyses;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MercuDynDonnees.Domaines
{
    public class DomaineAnalyse : Domaine
    {
        #region Constructeur
        public DomaineAnalyse(MercuDynContexte contexteDb, IIdentityService identiteService) : base(contexteDb, identiteService)
        {
        }
        #endregion

        #region Analyse

        public List<ResultatAnalyse> AnalyseCMReponseObligatoire(ParametrageAnalyse parametres)
        {
            // Date1 is nullable, and both repository calls below need a date to pick the prices
            // and products in force.
            if (parametres.Date1 == null)
            {
                throw new ArgumentNullException("Date1", "Il faut indiquer une date");
            }

            var tFournisseurs = FournisseurRep.ObtenirStandardsAbstrait(true, false, true, true, false).OfType<Fournisseur>().ToList();
            var tFamilles = ContexteDb.Familles.AsNoTracking()
                .Where(x => x.Actif)
                .ToList()
                ;

            // Filling the caller's own list means a later call with the same object no longer
            // treats it as "all".
            if (!parametres.FournisseursIds.Any())
            {
                parametres.FournisseursIds.AddRange(tFournisseurs.Select(x => x.FournisseurId));
            }
            if (!parametres.FamillesIds.Any())
            {
                parametres.FamillesIds.AddRange(tFamilles.Select(x => x.FamilleId));
            }

            var tRetour = new List<ResultatAnalyse>();


            foreach (var familleId in parametres.FamillesIds)
            {
                // ToList loads the products before the dictionary lookup, so the "CM-OBLIG" filter
                // runs in memory. The Where is left lazy, so it filters the loaded list again for
                // each supplier.
                var tPOPourFamille = ProduitRep.ObtenirListeProduitPourFamilleOuGamme(familleId, parametres.Date1)
                    .ToList()
                    .Where(x => x.DonneesSupplementairesJSon.ContainsKey("CM-OBLIG") && x.DonneesSupplementairesJSon["CM-OBLIG"] == bool.TrueString)
                    ;

                foreach (var fournisseurId in parametres.FournisseursIds)
                {
                    var tProduitIdDonnesParFournisseur = FournisseurRep.ObtenirTarifPourFamille(
                        familleId, fournisseurId, parametres.Date1)
                        .Select(x => x.ProduitId)
                        .ToList();

                    // A supplier with no price at all for the family is skipped, so it is not
                    // reported as missing every mandatory product of that family.
                    if (tProduitIdDonnesParFournisseur.Any())
                    {
                        foreach (var produitObligatoire in tPOPourFamille)
                        {
                            // Each mandatory product without a price line from this supplier gives
                            // one result, so a product can appear once per supplier.
                            if (!tProduitIdDonnesParFournisseur.Contains(produitObligatoire.Id))
                            {
                                // Si un produit n'est pas dans cette liste il faut le notifier
                                tRetour.Add(new ResultatAnalyse()
                                {
                                    Fournisseur = tFournisseurs.SingleOrDefault(x => x.FournisseurId == fournisseurId),
                                    Famille = produitObligatoire.Famille ?? tFamilles.SingleOrDefault(x => x.FamilleId == familleId),
                                    Produit = produitObligatoire,
                                });
                            }
                        }
                    }
                }
            }

            return tRetour;
        }

        /// <summary>
        /// Analyse l'evolution des tarifs entre deux dates
        /// </summary>
        /// <param name="parametres">Paramètres à utiliser</param>
        public List<ResultatEvoTarif> AnalyseEvolutionTarifs(ParametrageAnalyse parametres)
        {
            if (parametres.Date1 == null)
            {
                throw new ArgumentNullException("Date1", "Il faut indiquer une date de départ");
            }
            if (parametres.Date2 == null)
            {
                throw new ArgumentNullException("Date2", "Il faut indiquer une deuxième date");
            }

            var tRetour = new List<ResultatEvoTarif>();
            var tFournisseurs = FournisseurRep.ObtenirStandardsAbstrait(true, false, true, true, false).OfType<Fournisseur>().ToList();
            var tFamilles = ContexteDb.Familles.AsNoTracking()
                .Where(x => x.Actif)
                .ToList()
                ;
            if (!parametres.FournisseursIds.Any())
            {
                parametres.FournisseursIds.AddRange(tFournisseurs.Select(x => x.FournisseurId));
            }
            if (!parametres.FamillesIds.Any())
            {
                parametres.FamillesIds.AddRange(tFamilles.Select(x => x.FamilleId));
            }

            // Only items at the Produit hierarchy level in the selected families are kept, once
            // for each date.
            var tProduitDate1 = ProduitRep.ObtenirListeProduitGlobal(parametres.Date1, true, true)
                .Where(x => parametres.FamillesIds.Contains(x.FamilleId) && x.Hierarchie == EHierarchieProduit.Produit)
                .ToList();

            var tProduitDate2 = ProduitRep.ObtenirListeProduitGlobal(parametres.Date2, true, true)
                .Where(x => parametres.FamillesIds.Contains(x.FamilleId) && x.Hierarchie == EHierarchieProduit.Produit)
                .ToList();

            // A product present at both dates is reduced to one id by Select and Distinct.
            foreach (var produitId in tProduitDate1.Union(tProduitDate2)
                .OrderBy(x => x.FamilleId)
                .ThenBy(x => x.Designation)
                .Select(x => x.Id)
                .Distinct())
            {
                var tPDate1 = tProduitDate1.FirstOrDefault(x => x.Id == produitId);
                var tPDate2 = tProduitDate2.FirstOrDefault(x => x.Id == produitId);
                // The Date1 version is used for the family and the description, and the Date2 one
                // only when the product is new.
                var tProduit = tPDate1 ?? tPDate2;
                if (tProduit != null)
                {
                    // If the product is absent at a date, an empty list stands in, so every
                    // supplier reads as having no price at that date.
                    var tTarifsDate1 = tPDate1 == null ? new List<Modeles.Tarifs.Tarif>() : FournisseurRep.ObtenirTarifsPourProduit(produitId, parametres.Date1.Value, parametres.FournisseursIds);
                    var tTarifsDate2 = tPDate2 == null ? new List<Modeles.Tarifs.Tarif>() : FournisseurRep.ObtenirTarifsPourProduit(produitId, parametres.Date2.Value, parametres.FournisseursIds);

                    foreach (var fournisseurId in parametres.FournisseursIds)
                    {
                        var tTarifDate1 = tTarifsDate1.FirstOrDefault(x => x.FournisseurId == fournisseurId);
                        var tTarifDate2 = tTarifsDate2.FirstOrDefault(x => x.FournisseurId == fournisseurId);

                        if (tTarifDate1 != null || tTarifDate2 != null)
                        {
                            double? tPourcentageEvo = null;
                            // The percentage is set only when both prices exist and the old one is
                            // not zero. For example, 2.00 going to 2.50 gives (0.50 / 2.00) * 100
                            // = 25.
                            if (tTarifDate1 != null && tTarifDate1.PrixAchat != decimal.Zero && tTarifDate2 != null)
                            {
                                tPourcentageEvo = (double)((tTarifDate2.PrixAchat - tTarifDate1.PrixAchat) / tTarifDate1.PrixAchat) * 100;
                            }
                            // An unchanged price gives 0 and is dropped. If both prices exist and
                            // the old one is zero, the percentage stays null, null is not equal to
                            // 0, and the row is kept. The text is then "Tarif modifié", "Tarif
                            // supprimé" when the price is gone at Date2, or "Nouveau tarif" when
                            // it is missing at Date1.
                            if (tTarifDate1 == null || tTarifDate2 == null || tPourcentageEvo != 0)
                            {
                                tRetour.Add(new ResultatEvoTarif()
                                {
                                    Fournisseur = tFournisseurs.SingleOrDefault(x => x.FournisseurId == fournisseurId),
                                    Famille = tFamilles.SingleOrDefault(x => x.FamilleId == tProduit.FamilleId),
                                    Produit = tProduit,
                                    Texte = tTarifDate1 != null ? (tTarifDate2 != null ? (tPourcentageEvo != 0 ? "Tarif modifié" : "") : "Tarif supprimé") : "Nouveau tarif",
                                    TarifDate1 = tTarifDate1,
                                    TarifDate2 = tTarifDate2,
                                    PourcentageEvolution = tPourcentageEvo
                                });
                            }
                        }
                    }
                }
            }

            return tRetour;
        }

        #endregion
    }
}
