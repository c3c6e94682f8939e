/*
 * Reads current prices and handles price proposals, ERP depots and supplier images for the
 * supplier domain. The current-price and image queries run straight on ContexteDb through Entity
 * Framework, loading related data with Include and skipping change tracking when read-only access
 * is asked for. The other methods pass their work to FournisseurRep. Where rights or authorship
 * matter, they add the current user's id and admin flag from IdentiteService. The proposal methods
 * run in order: create or update, send for validation, then validate or refuse.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using IxneRo.Exceptions;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Fournisseur;
using MercuDynDonnees.Vues.Mercuriale;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineFournisseur : Domaine
    {
        /// <summary>
        /// Keeps active products whose validity window contains now, narrowed to one family if
        /// given. It then keeps those products' prices whose own window contains now, narrowed to
        /// one supplier if given. Products belonging to the excluded ranges are removed only after
        /// the query has run.
        /// </summary>
        public List<Tarif> ObtenirTarifsCourantPour(int? fournisseurId, int? familleId, List<int> idGammesAExclure,
            bool lectureSeule)
        {
            var produits = ContexteDb.ProduitsReferences
                .Include(x => x.Tarifs)
                .Where(produit =>
                    produit.DateDebut <= DateTimeOffset.Now && produit.DateFin >= DateTimeOffset.Now
                                                            && produit.Actif);
            if (familleId.HasValue)
            {
                produits = produits.Where(x => x.FamilleId == familleId);
            }

            // Stays null when no ranges are given, so the in-memory exclusion below is skipped.
            List<string> idProduitAExclure = null;
            if (idGammesAExclure != null)
            {
                // Gathers the ids of the products in the excluded ranges as of today's date, for
                // the same supplier filter.
                idProduitAExclure = ProduitRep.ObtenirProduitsGammes(fournisseurId, idGammesAExclure,
                    DateTimeOffset.Now.Date, true).Select(x => x.Id).ToList();
            }

            // Distinct keeps a price reached through more than one product row from appearing
            // twice.
            var tarifs = produits
                .SelectMany(produit => produit.Tarifs)
                .Distinct().Where(tarif =>
                    tarif.DateDebut <= DateTimeOffset.Now && tarif.DateFin >= DateTimeOffset.Now);
            if (fournisseurId.HasValue)
            {
                tarifs = tarifs.Where(tarif => tarif.FournisseurId == fournisseurId);
            }

            // Prices loaded without tracking are detached, so changes made to them are not saved
            // by the context.
            if (lectureSeule)
            {
                tarifs = tarifs.AsNoTracking();
            }

            var lstTarif = tarifs.ToList();
            // Filtering happens in memory on ProduitId. For example, if the list holds "A", every
            // price for product A is dropped, and an empty list keeps everything.
            if (idProduitAExclure != null && idProduitAExclure.Any())
            {
                lstTarif.RemoveAll(t => idProduitAExclure.Contains(t.ProduitId));
            }

            
            return lstTarif;
        }

        /// <summary>
        /// Works like ObtenirTarifsCourantPour, but restricts products to those linked to the range
        /// through ProduitGammes and has no exclusion step. A range with no linked products gives
        /// an empty list.
        /// </summary>
        public List<Tarif> ObtenirTarifsCourantsPourGamme(int? fournisseurId, int gammeId, bool lectureSeule)
        {
            // The id list is loaded first, so the Contains below becomes a list of constants in
            // the product query.
            var ids = ContexteDb.ProduitGammes.Where(x => x.GammeId == gammeId).Select(x => x.ProduitId).ToList();
            var produits = ContexteDb.ProduitsReferences
                .Include(x => x.Tarifs)
                .Where(produit => ids.Contains(produit.Id) &&
                                  produit.DateDebut <= DateTimeOffset.Now && produit.DateFin >= DateTimeOffset.Now
                                                    && produit.Actif);

            var tarifs = produits
                .SelectMany(produit => produit.Tarifs)
                .Distinct().Where(tarif =>
                    tarif.DateDebut <= DateTimeOffset.Now && tarif.DateFin >= DateTimeOffset.Now);
            if (fournisseurId.HasValue)
            {
                tarifs = tarifs.Where(x => x.FournisseurId == fournisseurId.Value);
            }

            if (lectureSeule)
            {
                tarifs = tarifs.AsNoTracking();
            }

            return tarifs.ToList();
        }

        /// <summary>
        /// Exclus un produit d'un dépot. Important, utiliser UNIQUEMENT pour les ERP
        /// </summary>
        /// <param name="depotId">ID du depot</param>
        /// <param name="tarifId">ID du tarif à exclure</param>
        /// <returns>Le nb de depots affectés</returns>
        public int ExclureProduitPourDepot(int depotId, string tarifId)
        {
            return FournisseurRep.ExclureProduitPourDepot(depotId, tarifId);
        }

        /// <summary>
        /// Permet de changer la reference constructeur d'un produit d'un depot. Important, utiliser UNIQUEMENT pour les ERP
        /// </summary>
        /// <param name="depotId">ID du depot</param>
        /// <param name="tarifId">ID du tarif</param>
        /// <returns>Le nb de depots affectés</returns>
        public int ChangerReferenceProduitPourDepot(int depotId, string tarifId, string nouvelleReference)
        {
            return FournisseurRep.ChangerReferenceProduitPourDepot(depotId, tarifId, nouvelleReference);
        }

        /// <summary>
        /// Returns the query without running it, so callers can add filters before it executes.
        /// </summary>
        public IQueryable<DepotFournisseur> ObtenirDepotsERP(bool lectureSeule)
        {
            var q = ContexteDb.DepotFournisseurs.Where(x => x.ActifERP);
            return lectureSeule ? q.AsNoTracking() : q;
        }


        /// <summary>
        /// Ajoute une fiche technique pour la proposition
        /// </summary>
        /// <param name="fichierFicheTechnique">le fichier source</param>
        /// <param name="propo">La proposition</param>
        public (ErreurPropositionTarif erreur, PropositionTarif proposition) AjouterPropositionEtFicheTechnique(
            string fichierFicheTechnique, PropositionTarif propo, string cheminStockageFtProposition)
        {
            // The storage folder is required even when no technical sheet file is given.
            if (string.IsNullOrWhiteSpace(cheminStockageFtProposition))
            {
                throw new NullReferenceException("DFO-002: Dossier de Stockage FT pour proposition non indiqué");
            }

            // With no file path, the proposal is saved without touching FicheTech.
            if (!string.IsNullOrWhiteSpace(fichierFicheTechnique))
            {
                if (!File.Exists(fichierFicheTechnique))
                {
                    throw new NonTrouveException("DFO-001: Fichier fiche technique non trouvé");
                }

                // FicheTech becomes a lowercase relative path built from the supplier id and the
                // proposal reference. For example, supplier 12, reference "AB-1" and file "x.PDF"
                // give "12\ab-1.pdf" with a Windows separator.
                var dossierFournisseur = $"{propo.FournisseurId}";
                var nomFichier = propo.Reference + Path.GetExtension(fichierFicheTechnique);
                propo.FicheTech = Path.Combine(dossierFournisseur, nomFichier).ToLowerInvariant();
            }

            // The proposal is saved before any upload, and the source file path is passed to the
            // repository too.
            var resultat = AjouterOuModifierPropositionTarif(propo, fichierFicheTechnique);
            // The upload and the deletion of the local file happen only when the saved price is
            // valid and a file was given. Otherwise the source file stays where it is.
            if (resultat.erreur.TarifValide && !string.IsNullOrWhiteSpace(fichierFicheTechnique))
            {
                //Si la proposition est bien validée on enregistre le nouveau fichier avec le bon nom
                var fileInfo = new FileInfo(fichierFicheTechnique);
                // The stored name is FicheTech placed under the "Props\" prefix, so it matches the
                // path saved on the proposal.
                FournisseurRep.GestionFichierFt.Upload(fileInfo.FullName, "Props\\" + propo.FicheTech);
                fileInfo.Delete();
            }

            return resultat;
        }

        public List<Fournisseur> ObtenirFournisseursAyantPropos(bool auMoinsAValider, bool auPlusNonTerminees,
            DateTime? dateActivation)
        {
            return FournisseurRep.ObtenirFournisseursAyantPropos(auMoinsAValider, auPlusNonTerminees, dateActivation);
        }


        public ResultatOperation AjouterOuModifierPropositions(IEnumerable<PropositionTarif> propos,
            Action eventUnTraite, int batchSize)
        {
            return FournisseurRep.AjouterPropos(propos, eventUnTraite, batchSize);
        }

        public List<VueDetailTarif> ObtenirPropositionTarifsMercuPourFamille(int familleId, int fournisseurId,
            string taux)
        {
            // Only Mercu admins may read this; anyone else gets UnauthorizedAccessException.
            if (!IdentiteService.EstAdminSurMercu)
                throw new UnauthorizedAccessException();
            return FournisseurRep.ObtenirPropositionTarifMercuPour(familleId, fournisseurId, taux);
        }

        public IQueryable<PropositionTarif> ObtenirPropositionsPour(int? fournisseurId, bool onlyFuture,
            int familleOuGammeId = -1)
        {
            // A familleOuGammeId of -1 is the default passed when no family or range is chosen.
            return FournisseurRep.ObtenirPropositionsPour(fournisseurId, onlyFuture, familleOuGammeId);
        }

        public (ErreurPropositionTarif erreur, PropositionTarif proposition) AjouterOuModifierPropositionTarif(
            PropositionTarif proposition, String fichierFicheTechnique, bool ignorerPourCloture = false,
            bool garderStatutIndique = false)
        {
            // The current user's id and admin flag are always taken from IdentiteService, not from
            // the caller.
            return FournisseurRep.EnregistrerPropositionTarif(proposition, IdentiteService.IdentityUserId,
                fichierFicheTechnique, IdentiteService.EstAdminSurMercu, ignorerPourCloture, garderStatutIndique);
        }

        /// <summary>
        /// Collects the proposals in EnCreation status through ObtenirPropositionsPour with
        /// onlyFuture set to true, optionally for one family or range. Each one is sent for
        /// validation, and the method returns how many sends reported success. For example, 3
        /// proposals in creation with 2 successful sends return 2.
        /// </summary>
        public int EnvoyerPropositionTarifEnValidationPour(int fournisseurId, int familleId = -1)
        {
            // ToList ends the query before any status changes, so sending does not alter the set
            // being enumerated.
            var ids = ObtenirPropositionsPour(fournisseurId, true, familleId)
                .Where(x => x.Statut == EStatutPropositionTarif.EnCreation).Select(x => x.Id).ToList();

            // Count enumerates the lazy Select, which sends each proposal once.
            return ids.Select(EnvoyerPropositionTarifEnValidation).Count(b => b);
        }

        public bool EnvoyerPropositionTarifEnValidation(int propositionId)
        {
            return FournisseurRep.EnvoyerPropositionTarifEnValidation(propositionId);
        }

        public ErreurPropositionTarif RefuserPropositionTarif(int propoId, string raisonRefus,
            bool sauverChangement = true)
        {
            // The refusing user's id is recorded through IdentiteService, and sauverChangement is
            // passed on to the repository.
            return FournisseurRep.RefuserPropositionTarif(propoId, raisonRefus, IdentiteService.IdentityUserId,
                sauverChangement);
        }

        public void ValiderPropositionTarif(int propositionId, bool sauverChangement = true)
        {
            FournisseurRep.ValiderPropositionTarif(propositionId, sauverChangement);
        }

        public VuePropositionTarif ObtenirVuePropositionTarifPourTarif(string tarifId, bool avecPropositions = true)
        {
            // Looks up by price id; avecPropositions is passed on to the repository.
            return FournisseurRep.ObtenirPropositions(tarifId, avecPropositions);
        }

        public VuePropositionTarif ObtenirVuePropositionTarifPourTarif(int propoId)
        {
            // This overload looks up by proposal id through ObtenirPropositions, while
            // ObtenirVuePropositionTarifPourProposition uses ObtenirPropositionTarif.
            return FournisseurRep.ObtenirPropositions(propoId);
        }

        public VuePropositionTarif ObtenirVuePropositionTarifPourProposition(int propositionId)
        {
            return FournisseurRep.ObtenirPropositionTarif(propositionId);
        }

        public VuePropositionTarif ObtenirVuePropositionTarifPourTarif(int fournisseurId, string produitId)
        {
            // This overload identifies the price by supplier and product instead of by price id.
            return FournisseurRep.ObtenirPropositions(fournisseurId, produitId);
        }

        public List<Famille> ObtenirFamilleAyantPropos(bool onlyFuture, int fournisseurId = -1)
        {
            return FournisseurRep.ObtenirFamilleAyantPropos(onlyFuture, fournisseurId);
        }

        public List<FamilleOuGamme> ObtenirFamillesOuGammesAyantPropos(bool onlyFuture,
            DateTime? dateActivation, EStatutPropositionTarif statutMinimum = EStatutPropositionTarif.EnCreation,
            int fournisseurId = -1)
        {
            return FournisseurRep.ObtenirFamillesOuGammesAyantPropos(onlyFuture, dateActivation, statutMinimum,
                fournisseurId);
        }

        public PropositionTarif ObtenirProposition(int propoId, bool lectureSeule)
        {
            return FournisseurRep.ObtenirProposition(propoId, lectureSeule);
        }

        public PropositionTarif ObtenirProposition(int fournisseurId, string produitId, DateTime dateActivation)
        {
            return FournisseurRep.ObtenirProposition(fournisseurId, produitId, dateActivation);
        }

        public List<FournisseurImage> ObtenirImagesFournisseurs(List<int> fournisseurs)
        {
            // Loads the images of the listed suppliers with their Fournisseur; an empty list
            // returns no images.
            return ContexteDb.FournisseursImages.Include(x => x.Fournisseur).Where(x => fournisseurs.Any(y => y == x.FournisseurId))
                .ToList();
        }
        

        public List<FournisseurImage> ObtenirLogosFournisseurPourAccueil()
        {
            // Supplier ids come from the distinct FournisseurId values in Speciaux, and only
            // images of type Logo are kept. That filter runs in memory after all images of those
            // suppliers have been loaded.
            return ObtenirImagesFournisseurs(ContexteDb.Speciaux.Select(x => x.FournisseurId).Distinct().ToList())
                .Where(x => x.TypeImage == ETypeImage.Logo).ToList();
        }
    }
}
