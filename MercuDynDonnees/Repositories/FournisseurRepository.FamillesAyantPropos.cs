/*
 * Reads price proposals for two supplier tasks. One gathers the product families and ranges
 * touched by proposals that pass a minimum status, optional future-only and exact activation-date
 * filters, and an optional supplier. The other checks one supplier's proposals against its
 * technical sheets and its prices in force today, and pairs each failing proposal with a French
 * reason. Both read with AsNoTracking, so the entities they return are not tracked by the context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using IxneRo.Exceptions.Metier;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Fournisseur;
using MoreLinq;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        /// <summary>
        /// EM = en modif : statutMinimum = EnCreation
        /// EV = en validation : statutMinimum = AValider
        /// PA = valider, en attente : statutMinimum = Validee
        /// AP : statutMinimum = Appliquee
        /// </summary>
        public List<FamilleOuGamme> ObtenirFamillesOuGammesAyantPropos(bool onlyFuture, DateTime? dateActivation, EStatutPropositionTarif statutMinimum = EStatutPropositionTarif.EnCreation, int fournisseurId = -1)
        {
            // The contradiction is rejected before any query runs, because a date of today or
            // earlier combined with onlyFuture could never match a proposal.
            if (dateActivation.HasValue && onlyFuture && dateActivation.Value <= DateTime.Today)
            {
                throw new ErreurMetierException(
                    "Vous ne demandez que des propositions avec une date d'activation dans le futur mais la date d'activation choisie n'est pas dans le futur.");
            }

            // The >= comparison relies on the enum's numeric order, so a minimum status also
            // admits every status with a higher value.
            var query = ContexteDb.PropositionsTarifs.AsNoTracking().Where(x => x.Statut >= statutMinimum);
            if (onlyFuture)
            {
                query = query.Where(x => x.DateActivationTarif > DateTime.Today);
            }
            if (dateActivation != null)
            {
                query = query.Where(x => x.DateActivationTarif == dateActivation);
            }
            // The default of -1, or any id of zero or below, leaves all suppliers in.
            if (fournisseurId > 0)
            {
                query = query.Where(x => x.FournisseurId == fournisseurId);
            }

            var produits = query.Select(x => x.Produit).Distinct();
            var codes = new List<FamilleOuGamme>();
            // Families are added first and ranges after them. The two kinds are deduplicated
            // separately, never against each other.
            produits.Select(x => x.Famille).Distinct().ForEach(x => codes.Add(new FamilleOuGamme(x)));
            // The filtered proposal query is reused as a subquery, so a range is included when any
            // of its linked products has a matching proposal.
            ContexteDb.ProduitGammes.AsNoTracking().Where(x => query.Select(y => y.ProduitId).Contains(x.ProduitId)).Select(x => x.Gamme).Distinct().ForEach(x => codes.Add(new FamilleOuGamme(x)));

            return codes;
        }

        public List<(PropositionTarif, string)> ObtenirPropositionsEtRaisonInvalidite(int fournisseurId, List<PropositionTarif> propositions)
        {
            // Single throws when the supplier is missing from the standard supplier list.
            var fournisseur = ObtenirFournisseursStandards(false, true).Single(x => x.FournisseurId == fournisseurId);
            bool peutFluctuerAuDelaDe50Pourcent = false;
            // When the flag is absent, the 50% price-change rule applies.
            if (fournisseur.DonneesSupplementairesJSon.TryGetValue("PEUT_FLUCTUER_AU_DELA_DE_50%", out var valeur))
            {
                peutFluctuerAuDelaDe50Pourcent = Convert.ToBoolean(valeur);
            }

            // Loaded once and reused for every proposal in the loop.
            var fichesTech = ContexteDb.FichesTechniques.AsNoTracking().Where(x => x.FournisseurId == fournisseurId).ToList();

            var invalidites = new List<(PropositionTarif, string)>();
            foreach (var propo in propositions)
            {
                // The tariff in force today. SingleOrDefault throws if two tariffs for the product
                // overlap today.
                var tarifActuel = ContexteDb.Tarifs.AsNoTracking()
                    .SingleOrDefault(x =>
                        x.FournisseurId == fournisseurId &&
                        x.ProduitId == propo.ProduitId && x.DateDebut <= DateTime.Today && x.DateFin >= DateTime.Today);

                if (!propo.EstLienFicheTech)
                {
                    if (string.IsNullOrWhiteSpace(propo.FicheTech))
                    {
                        // A proposal with no sheet path passes only if the supplier already has a
                        // sheet with the same reference.
                        if (fichesTech.All(x => x.Reference != propo.Reference))
                        {
                            invalidites.Add((propo,
                                $"La référence {propo.Reference} n'a pas de fiche technique associée et il n'y a pas de tarif en cours sur la même référence avec une fiche technique associée. Merci d'ajouter une fiche technique."));
                        }
                    }
                    else if (propo.FicheTech.ToLower().Split('/', '\\').Last().Split('.').First() != propo.Reference.ToLower().Replace("/", ""))
                    {
                        // The file name, lowercased and stripped of folders and everything from
                        // its first dot, must equal the lowercased reference without slashes. For
                        // example, reference "AB/12" gives "ab12", which matches "docs/AB12.pdf".
                        invalidites.Add((propo,
                            $"Le chemin de la fiche technique associée à la référence {propo.Reference} ne correspond pas à la référence. Merci de mettre à jour la fiche technique."));
                    }
                }
                else if (tarifActuel != null && tarifActuel.Reference != propo.Reference)
                {
                    // For a linked sheet, the check applies only when the reference differs from
                    // the current tariff's reference. Reusing the current reference's sheet path
                    // is then flagged.
                    var ficheTechActuelle =
                        fichesTech.SingleOrDefault(x => x.Reference == tarifActuel.Reference && x.FournisseurId == fournisseurId);
                    if (ficheTechActuelle != null && ficheTechActuelle.Chemin == propo.FicheTech)
                    {
                        invalidites.Add((propo,
                            $"Le chemin de la fiche technique associée à la référence {propo.Reference} est le même que celui du tarif en cours alors que référence est différente. Merci de mettre à jour la fiche technique."));
                    }
                }

                if (tarifActuel != null && !peutFluctuerAuDelaDe50Pourcent)
                {
                    // Relative change in percent against the current purchase price. For example,
                    // 10 to 16 is 60% and is flagged, while 10 to 14 is 40% and passes. A proposal
                    // can collect several reasons, each as a separate entry.
                    if (Math.Abs((((propo.PrixBase100 - tarifActuel.PrixAchat) / tarifActuel.PrixAchat) * 100)) > 50)
                    {
                        invalidites.Add((propo,
                            $"La référence {propo.Reference} a une fluctuation supérieure à 50% par rapport au tarif actuel, c'est sans doute une erreur. Si ce n'est pas le cas, merci de contacter le service achats."));
                    }
                }
            }

            // The list is empty when every proposal passes.
            return invalidites;
        }
    }
}
