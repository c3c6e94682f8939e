using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Linq;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using StackExchange.Profiling.Internal;
using static IxneRo.ConstantesGeneriques;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineFournisseur : Domaine
    {

        /// <summary>
        ///     Obtenir les produits et leur indice (tarifs) pour une gamme ou une famille, en fonctions de paramètres données
        /// </summary>
        /// <param name="familleOuGammeId">Id de la famille ou de la gamme</param>
        /// <param name="fournisseurId">Id du fournisseur (optionnel)</param>
        /// <param name="dateConsideree">Date considérée (optionnel mais requis si l'id du ce dernier est renseignée.</param>
        /// <param name="lectureSeule"></param>
        /// <returns>Liste de tarifs</returns>
        public IQueryable<Tarif> ObtenirTarifsPourFamilleOuGamme(int familleOuGammeId, int? fournisseurId, DateTime? dateConsideree, bool lectureSeule = true)
        {
            IQueryable<Produit> produits;
            // Families are tested first, so an id that exists both as a family and a range is
            // treated as a family.
            if (ContexteDb.Familles.Any(x => x.FamilleId == familleOuGammeId))
            {
                produits = ContexteDb.Produits.OfType<Produit>().Where(x => x.FamilleId == familleOuGammeId);
            }
            else if (ContexteDb.Gammes.Any(x => x.Id == familleOuGammeId))
            {
                // A product linked several times to the range would repeat, hence Distinct.
                produits = (from x in ContexteDb.ProduitGammes.Where(x => x.GammeId == familleOuGammeId) select x.Produit).OfType<Produit>().Distinct();
            }
            else
            {
                // Neither a family nor a range matches, so the caller gets ObjectNotFoundException
                // rather than an empty list.
                throw new ObjectNotFoundException($"Il n'y a pas de famille ou de gamme qui corresponde à l'id {familleOuGammeId}");
            }

            if (lectureSeule)
            {
                produits = produits.AsNoTracking();
            }

            // The final Distinct lets the database drop the product ordering, so the result order
            // is not guaranteed.
            IQueryable<Tarif> retour = (from produit in produits.OrderBy(x=>x.Indice).Include(x=>x.Tarifs)
                from t in produit.Tarifs select t).Distinct();

            if (fournisseurId.HasValue)
            {
                retour = retour.Where(x => x.FournisseurId == fournisseurId.Value);
            }

            if (dateConsideree.HasValue)
            {
                // Both bounds are inclusive: a price ending on the given date still applies.
                retour = retour.Where(x => x.DateDebut <= dateConsideree.Value && x.DateFin >= dateConsideree.Value);
            }

            return retour;
        }

        /// <summary>
        ///     Obtenir les références se rapprochant le plus d'une autre par rapport au code barres et se trouvant dans une autre
        ///     famille
        /// </summary>
        /// <param name="fournisseurId">Id du fournisseurID</param>
        /// <param name="ao">Avec ou sans AO</param>
        /// <param name="dateAO">Si ao activé, doit être rempli</param>
        /// <returns>Liste des références posant problèmes</returns>
        public List<(string Reference, string ProduitId, string FamilleCode)> ObtenirReferencesEnDoublon(int fournisseurId, bool ao, DateTime? dateAO)
        {
            // Tender mode needs a date, so without one the search falls back to the non-tender
            // mode.
            if (!dateAO.HasValue && ao)
            {
                ao = false;
            }

            // The comparison date is the tender date in tender mode, otherwise now; only
            // supplier-type prices are compared.
            List<Tarif> tarifsActual = ObtenirTarifsActifsA(fournisseurId, ao ? dateAO.Value : DateTime.Now, true)
                .Where(x => x.TypeTarif == ETypeTarif.Fournisseur).ToList();
            List<PropositionTarif> proposAAnalyser = ObtenirPropositionsPourRechercheDoublons(fournisseurId, ao, dateAO);

            // Passing false keeps proposals without a reference and closed ones, so the release
            // check in the loop sees every pending change.
            List<PropositionTarif> proposAutreDate = ObtenirPropositionsPourRechercheDoublons(fournisseurId, false, DateTime.Now, false);
            // A proposal clashes when another product in the same analysed set carries the same
            // reference for the same activation date; self-matches are excluded by comparing
            // ProduitId.
            List<(string Reference, string ProduitId, string FamilleCode)> retour = proposAAnalyser
               .Where(x => proposAAnalyser.Any(z => z.ProduitId != x.ProduitId && z.Reference == x.Reference && z.DateActivationTarif == x.DateActivationTarif))
               .Select(x => (x.Reference, x.ProduitId, x.Produit.Famille.Code)).Distinct().ToList();


            foreach (PropositionTarif propo in proposAAnalyser)
            {
                // Permet de déterminer si l'article était déjà d'actualité à ce moment là.
                Tarif tarif = tarifsActual.FirstOrDefault(t => t.Reference == propo.Reference && t.ProduitId != propo.ProduitId && !proposAutreDate.Exists(x => x.ProduitId == t.ProduitId && x.DateActivationTarif <= propo.DateActivationTarif && x.Reference != propo.Reference));
                if (tarif != null)
                {
                    // The clash is dropped when the other product already has a proposal, active
                    // no later than this one, that moves it to a different reference, since the
                    // reference will have been released by then.
                    if (!proposAutreDate.Exists(x => x.ProduitId == tarif.ProduitId && x.DateActivationTarif <= propo.DateActivationTarif && x.Reference != propo.Reference))
                    {
                        retour.Add((propo.Reference, propo.ProduitId, propo.Produit.Famille.Code));
                    }
                }

            }
            return retour.Distinct().OrderBy(x => x.Reference).ToList();
        }

        List<PropositionTarif> ObtenirPropositionsPourRechercheDoublons(int fournisseurId, bool ao, DateTime? dateAO, bool avecReferenceUniquement = true)
        {
            // Only future activations are kept, and only when the product itself is valid on the
            // activation date.
            IQueryable<PropositionTarif> retour = ContexteDb.PropositionsTarifs.Include(x => x.Produit.Famille)
                .Where(x => x.FournisseurId == fournisseurId && x.DateActivationTarif >= DateTime.Now && x.Produit.DateDebut <= x.DateActivationTarif && x.Produit.DateFin >= x.DateActivationTarif);
            if (dateAO.HasValue)
            {
                // With ao the search keeps only the call-for-tender date; without it that date is
                // excluded, so the two modes never overlap when a date is given.
                retour = ao ? retour.Where(x => x.DateActivationTarif == dateAO.Value) : retour.Where(x => x.DateActivationTarif != dateAO.Value);
            }

            // This filter runs in memory after ToList because EstPropositionCloture is evaluated
            // on loaded objects; references are only required for families whose technical sheet
            // is optional.
            return avecReferenceUniquement ? retour.ToList().Where(x => !x.EstPropositionCloture && (x.Produit.Famille.FicheTechniqueObligatoire || (!x.Produit.Famille.FicheTechniqueObligatoire && !string.IsNullOrEmpty(x.Reference)))).ToList() : retour.ToList();
        }

        /// <summary>
        ///     Obtenir les tarifs en fonction de la date souhaitée
        /// </summary>
        /// <param name="fournisseurId">Id fournisseur</param>
        /// <param name="date">Date</param>
        /// <param name="lectureSeule">Si true, ne suit pas les changements pour engeristrer en base</param>
        /// <returns>Liste de tarifs</returns>
        public IQueryable<Tarif> ObtenirTarifsActifsA(int fournisseurId, DateTime date, bool lectureSeule)
        {
            return ObtenirTarifsActifsA(date, lectureSeule).Include(x => x.Produit).Where(x => fournisseurId == x.FournisseurId);
        }

        /// <summary>
        ///     Obtenir la liste des tarrifs à la date demandée.
        /// </summary>
        /// <param name="date">Date</param>
        /// <param name="lectureSeule">Mode lecture seule</param>
        /// <returns>Liste de tarifs avec leurs produits et fournisseurs</returns>
        public IQueryable<Tarif> ObtenirTarifsActifsA(DateTime date, bool lectureSeule)
        {
            IQueryable<Tarif> retour = ContexteDb.Tarifs.Include(x => x.Produit);
            if (lectureSeule)
            {
                retour = retour.AsNoTracking();
            }
            // A price is active only when both the price and its product are valid on the date,
            // with inclusive bounds.
            return retour.Where(x => x.DateDebut <= date && x.DateFin >= date && x.Produit.DateDebut <= date && x.Produit.DateFin >= date);
        }

        public IQueryable<Industriel> ObtenirIndustriels()
        {
            return ContexteDb.Industriels.Include(x => x.DepotFournisseurs).AsNoTracking();
        }

        /// <summary>
        ///     Permet d'identifier et de valider toutes les propositions de tarifs identiques au tarifs actuels.
        /// </summary>
        /// <param name="dateActivation">Date d'activation considérée</param>
        public void ValiderIdentique(DateTime dateActivation)
        {
            // Everything is loaded untracked; approval goes through ValiderPropositionTarif by id,
            // so these entities are not saved directly.
            var propositionToutFournisseurs = ContexteDb.PropositionsTarifs.AsNoTracking().Where(x => x.DateActivationTarif == dateActivation && x.Statut == EStatutPropositionTarif.AValider).ToList();
            // Only open-ended prices, those ending on DateFinParDefaut, count as current.
            List<Tarif> listeTarifAComparer = ContexteDb.Tarifs.AsNoTracking().Where(x => x.DateFin == DateFinParDefaut).ToList();
            List<ProduitFicheTech> fichesTech = ContexteDb.FichesTechniques.AsNoTracking().ToList();
            foreach (PropositionTarif proposition in propositionToutFournisseurs)
            {
                // SingleOrDefault throws if a supplier has two open-ended prices for the same
                // product.
                Tarif tarif = listeTarifAComparer.SingleOrDefault(x => x.FournisseurId == proposition.FournisseurId && x.ProduitId == proposition.ProduitId);
                // With no current price and a zero PCB the proposal is approved without further
                // checks.
                if (tarif == null && proposition.PCB == 0)
                {
                    ValiderPropositionTarif(proposition.Id);
                    continue;
                }

                if (tarif == null || tarif.PCB != proposition.PCB || tarif.Marque != proposition.Marque || tarif.PrixAchat != proposition.PrixBase100)
                {
                    continue;
                }

                // An empty proposed split is treated as unchanged; only a given value must match.
                if (!proposition.RepartitionUpParUc.IsNullOrWhiteSpace() && tarif.RepartitionUpParUc != proposition.RepartitionUpParUc)
                {
                    continue;
                }

                if (tarif.Designation != proposition.Designation)
                {
                    continue;
                }

                ProduitFicheTech docTech = fichesTech.SingleOrDefault(x => x.Reference == proposition.Reference && x.FournisseurId == proposition.FournisseurId);

                // A proposed sheet must be a link and equal the path stored for this reference and
                // supplier; with no stored sheet the null path never matches a non-empty value.
                if (!proposition.FicheTech.IsNullOrWhiteSpace())
                {
                    if (!proposition.EstLienFicheTech)
                    {
                        continue;
                    }

                    if (proposition.FicheTech != docTech?.Chemin)
                    {
                        continue;
                    }
                }

                ValiderPropositionTarif(proposition.Id);
            }
        }

    }
}
