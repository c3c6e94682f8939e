/*
 * Manages supplier images, price proposals and depot listings through the EF context `ContexteDb`
 * and the repository `FournisseurRep`. Most read methods first load the standard suppliers with
 * the cached repository call and pass them to a repository query. Methods that write change
 * `ContexteDb` and commit with their own `SaveChanges`. Daily activation takes the proposals due
 * on a given day and turns them into tariffs saved in batches. It then optionally copies their
 * technical sheets, and links each proposal back to its tariff with status `Activee`. Several
 * methods check `IdentiteService` flags first and throw `UnauthorizedAccessException` when the
 * caller lacks the required access.
 */
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Vues;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.Entity;
using System.Data.SqlClient;
using MimeMapping;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage;
using System.Transactions;
using Microsoft.WindowsAzure.Storage.File;
using Dapper;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Repositories;
using static MercuDynDonnees.Repositories.FournisseurRepository;
using MercuDynDonnees.Vues.Fournisseur;
using MoreLinq;
using Microsoft.WindowsAzure.Storage.Blob;
using GemBox.Spreadsheet;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlTypes;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Hosting;
using MercuDynDonnees.Helpers;
using Newtonsoft.Json;

namespace MercuDynDonnees.Domaines
{
	public partial class DomaineFournisseur :Domaine
	{
        /// <summary>
        /// Upsert keyed on supplier and image type: an existing row gets the new path and
        /// timestamp, otherwise a row is added. `SingleOrDefault` throws if two rows share the same
        /// supplier and type, so that pair must stay unique. One `SaveChanges` commits either
        /// branch.
        /// </summary>
        public void SauverImage(int fournisseurId, string cheminComplet, ETypeImage typeImage)
        {
            var image = ContexteDb.FournisseursImages.SingleOrDefault(x => x.FournisseurId == fournisseurId && x.TypeImage == typeImage);
            if (image != null)
            {
                image.NomFichier = cheminComplet;
                image.DerniereModif = DateTimeOffset.Now;
            }
            else
            {
                image = new FournisseurImage() { FournisseurId = fournisseurId, NomFichier = cheminComplet, TypeImage = typeImage, DerniereModif = DateTimeOffset.Now };
                ContexteDb.FournisseursImages.Add(image);
            }
            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Returns every image row of the supplier, of any type, or an empty list when it has none.
        /// </summary>
        public List<FournisseurImage> ObtenirImagesFournisseur(int fournisseurId)
        {
            return ContexteDb.FournisseursImages.Where(x => x.FournisseurId == fournisseurId).ToList();
        }

        /// <summary>
        /// An unknown id is ignored silently: nothing is removed and nothing is saved.
        /// </summary>
        public void SupprimerPropositionTarif(int propositionId)
        {
            var prop = ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.Id == propositionId);
            if (prop != null)
            {
                // Users with supplier access may only delete proposals still in `EnCreation`;
                // other users can delete a proposal in any status.
                if (IdentiteService.AUnAccesFournisseur
                    && prop.Statut != EStatutPropositionTarif.EnCreation)
                {
                    throw new UnauthorizedAccessException("Vous ne pouvez supprimer que les propositions en création.");
                }

                ContexteDb.PropositionsTarifs.Remove(prop);
                ContexteDb.SaveChanges();
            }
        }

        /// <summary>
        /// Returns how many proposals were found for the day, including the zero case. With
        /// `toujoursActiver` the status filter is dropped, so proposals due that day are activated
        /// whatever their status. Both paths must be non-blank, while the value "IGNORE" in either
        /// one skips the sheet transfer only.
        /// </summary>
        public int ActiverPropositionsTarifsDu(DateTime now, string cheminStockageFTPropal, string cheminStockageFT, bool ignorerValiditeDate = false, bool toujoursActiver = false)
        {
            if (string.IsNullOrWhiteSpace(cheminStockageFTPropal))
            {
                throw new ArgumentException("DFO-003", nameof(cheminStockageFTPropal));
            }
            if (string.IsNullOrWhiteSpace(cheminStockageFT))
            {
                throw new ArgumentException("DFO-004", nameof(cheminStockageFT));
            }

            // The time part of `now` is discarded, so a proposal matches only when its stored
            // activation value equals midnight of that day.
            IQueryable<PropositionTarif> query = ContexteDb.PropositionsTarifs
                .Where(x => x.DateActivationTarif == now.Date);
            if (!toujoursActiver)
            {
                query = query.Where(x=>x.Statut == EStatutPropositionTarif.Validee);
            }

            // Materialised once so the same entity list drives conversion, sheet transfer and the
            // final status update.
            var propoOfDay = query.ToList();
            List<Tarif> tarifs = new List<Tarif>();
            foreach (var prop in propoOfDay)
            {
                // Each proposal yields exactly one tariff, so `tarifs` and `propoOfDay` have the
                // same count.
                var tarif = prop.VersTarif();
                tarifs.Add(tarif);
            }
            // On enregistre s'il y a un jour pour eviter une boucle pour rien
            if (tarifs.Any())
            {
                // Saved by batches of 300, without manual history. ignorerValiditeDate is passed
                // through unchanged, so the date checks can be skipped by the caller.
                AjouterOuModifierTarifs(tarifs, null, 300, false, false, ignorerValiditeDate: ignorerValiditeDate);
            }

            // On ignore le transfert des fiches tech si l'un des chemins vaut "IGNORE"
            if (cheminStockageFT != "IGNORE" && cheminStockageFTPropal != "IGNORE")
            {
                // Only proposals with both a reference and a technical sheet are transferred; the
                // others still get activated below.
                foreach (var propal in propoOfDay.Where(x => !string.IsNullOrWhiteSpace(x.Reference) && !string.IsNullOrWhiteSpace(x.FicheTech)))
                {
                    AjouterOuModifierFicheTechnique(propal, cheminStockageFTPropal, cheminStockageFT, dejaVerifier: true);
                }
            }

            foreach (var propal in propoOfDay)
            {
                // `Single` pairs each proposal with its tariff by supplier, product and reference.
                // It throws if two proposals of the day share that triple, or if none matches.
                // This loop runs after the batch save above, so the `Id` copied into
                // `TarifActiveId` is read only once that save has run.
                var tarif = tarifs.Single(x => x.FournisseurId == propal.FournisseurId &&
                                               x.ProduitId == propal.ProduitId &&
                                               x.Reference == propal.Reference);
                propal.TarifActiveId = tarif.Id;
                propal.SetStatut(EStatutPropositionTarif.Activee);
            }
            // A single save commits the new statuses and tariff links of all the day's proposals.
            ContexteDb.SaveChanges();
            return propoOfDay.Count;
        }


        #region Misc

        /// <summary>
        /// Récupère le prix moyen du produit, sans tenir compte des prix nuls.
        /// </summary>
        public decimal ObtenirPrixMoyen(string produitId, int fournisseurId = -1)
        {
            // Zero prices are dropped before averaging. For example, prices 10, 0 and 20 give (10
            // + 20) / 2 = 15. When no non-zero price remains, 0 is returned instead of calling
            // `Average` on an empty list, which would throw.
            var fournisseurs = FournisseurRep.ObtenirFournisseursStandardAvecCache(true);
            var prix = FournisseurRep.ObtenirVuePropositionPourProduit(produitId, fournisseurs, fournisseurId: fournisseurId)
                    .Select(x => x.Prix).Where(x => x != 0).ToList();
            if (prix.Any())
            {
                return prix.Average();
            }
            return 0;
        }

        /// <summary>
        /// Récupère le prix moyen du produit, sans tenir compte des prix nuls.
        /// </summary>
        public decimal ObtenirPrixMoyen(IProduitIdFamilleId produit, int fournisseurId = -1)
        {
            // Same averaging as the string overload, but the proposal view is built from the
            // product object; 0 is again returned when no non-zero price exists.
            var fournisseurs = FournisseurRep.ObtenirFournisseursStandardAvecCache(true);
            var prix = FournisseurRep.ObtenirVuePropositionPourProduit(produit, fournisseurs, fournisseurId: fournisseurId)
                    .Select(x => x.Prix).Where(x => x != 0).ToList();
            if (prix.Any())
            {
                return prix.Average();
            }
            return 0;
        }

        /// <summary>
        /// Loads the cached standard suppliers and lets the repository build the proposal view for
        /// one product id.
        /// </summary>
        public List<VuePropositionTarif> ObtenirVuePropositionPourProduit(string produitId, int fournisseurId = -1)
        {
            var fournisseurs = FournisseurRep.ObtenirFournisseursStandardAvecCache(true);
            return FournisseurRep.ObtenirVuePropositionPourProduit(produitId, fournisseurs, fournisseurId: fournisseurId);
        }

        /// <summary>
        /// The repository overload takes its arguments in a different order (suppliers,
        /// propositions, excluded id, product, tariffs, comparison flag), so the arguments are
        /// reordered here.
        /// </summary>
        public List<VuePropositionTarif> ObtenirVuePropositionPourProduit(ProduitAbstrait produit, List<Tarif> toutTarifs, List<PropositionTarif> propositions, bool avecComparaison, int fournisseurIdExclu = -1)
        {
            var fournisseurs = FournisseurRep.ObtenirFournisseursStandardAvecCache(true);
            return FournisseurRep.ObtenirVuePropositionPourProduit(fournisseurs, propositions, fournisseurIdExclu, produit, toutTarifs, avecComparaison);
        }

        /// <summary>
        /// Like the id overload, but the view is built from the supplied proposal list.
        /// </summary>
        public List<VuePropositionTarif> ObtenirVuePropositionPourProduit(string produitId, List<PropositionTarif> propositions, int fournisseurId = -1)
        {
            var fournisseurs = FournisseurRep.ObtenirFournisseursStandardAvecCache(true);
            return FournisseurRep.ObtenirVuePropositionPourProduit(produitId, fournisseurs, propositions, fournisseurId: fournisseurId);
        }

        /// <summary>
        /// Pure delegation; the optional filters are passed through unchanged.
        /// </summary>
        public List<KeyValuePair<string, EStatutPropositionTarif>> ObtenirStatusFamilleOuGammePourPropo(DateTime? dateActivation, int fournisseurId = -1, List<FamilleOuGamme> codes = null, bool onlyFuture = false)
        {
            return FournisseurRep.ObtenirStatusFamillePourPropo(dateActivation, fournisseurId, codes, onlyFuture);
        }

        public List<KeyValuePair<string, EStatutPropositionTarif>> ObtenirStatusProduitsPropo(List<string> produitsId, DateTime dateActivation)
        {
            return FournisseurRep.ObtenirStatusProduitsPropo(produitsId, dateActivation);
        }

        /// <summary>
        /// Delegates with `propositionId` defaulting to -1, passed as given.
        /// </summary>
        public PropositionTarif AjouterOuModifierPropositionDeClotureDeTarif(int fournisseurId, string produitId, DateTime dateCloture, int propositionId = -1)
        {
            return FournisseurRep.AjouterOuModifierPropositionDeClotureDeTarif(fournisseurId, produitId, dateCloture, propositionId);
        }

        /// <summary>
        /// Utilisé dans les ListView des dépôts
        /// </summary>
        public List<DepotView> ObtenirListDepotView(string recherche)
        {
            // A numeric search, such as "75", also matches depots whose department list contains
            // it. Text such as a company name matches only the supplier's or depot's business
            // name. Depots whose list contains "99" are returned for every search. Only active
            // depots of active suppliers are kept.
            var rechercheParCp = int.TryParse(recherche, out var cp);
            var depots = ContexteDb.DepotFournisseurs
                .Include(x => x.Fournisseur)
                .AsNoTracking()
                .Where(x => x.Actif == true && x.Fournisseur.Actif == true &&
                            x.Fournisseur is Fournisseur && (
                            x.Fournisseur.RaisonSociale.Contains(recherche) || x.RaisonSociale.Contains(recherche)
                            || (rechercheParCp && x.Departements.Contains(recherche)) || x.Departements.Contains("99")))
                .ToList();
            var last = new List<DepotView>();
            foreach (var depotFournisseur in depots)
            {
                // Families are queried once per depot, ordered by `Indice`, and the "99" code is
                // replaced by its display label in the returned text.
                var dep = new DepotView
                {
                    Familles = ContexteDb.FournisseurRefSurFamilles.Where(x => x.FournisseurId == depotFournisseur.FournisseurId).Select(x => x.Famille).OrderBy(x => x.Indice).ToList(),
                    RaisonSocialeFourn = depotFournisseur.Fournisseur.RaisonSociale,
                    RaisonSocialeDepot = depotFournisseur.RaisonSociale,
                    Departements = depotFournisseur.Departements.Replace("99", "France entière"),
                    CodePostal = depotFournisseur.CodePostal,
                    DepotFournisseurId = depotFournisseur.DepotFournisseurId,
                    Tel = depotFournisseur.Tel,
                    Ville = depotFournisseur.Ville
                };
                last.Add(dep);
            }
            return last;
        }


        /// <summary>
        /// Delegates the check for all depots of one supplier.
        /// </summary>
        public bool DepotsValide(int fournisseurId)
        {
            return FournisseurRep.DepotsValide(fournisseurId);
        }

        /// <summary>
        /// Delegates the check for a single depot.
        /// </summary>
        public bool DepotValide(int depotId)
        {
            return FournisseurRep.DepotValide(depotId);
        }

        public bool InfosFournisseurCompletes(int fournisseurId)
        {
            return FournisseurRep.InfosFournisseurComplete(fournisseurId);
        }

        /// <summary>
        /// With `lectureSeule` the repository is given the read-only flag; the query is returned
        /// unexecuted.
        /// </summary>
        public IQueryable<PropositionTarif> ObtenirPropositionsPourGamme(int? fournisseurId, bool onlyFuture, int gammeId, bool lectureSeule)
        {
            return FournisseurRep.ObtenirPropositionsPourGamme(fournisseurId, onlyFuture, gammeId, lectureSeule);
        }

        /// <summary>
        /// File-based and URL-based overloads both return the repository's association result
        /// unchanged.
        /// </summary>
        public ERetourAssociationFtPropo AssocierFicheTechAPropo(int userFournisseurId, DateTime dateActivation, FileInfo file, int fournisseurId)
        {
            return FournisseurRep.AssocierFicheTechAPropo(userFournisseurId, dateActivation, file, fournisseurId);
        }

        public ERetourAssociationFtPropo AssocierFicheTechAPropo(int userFournisseurId, DateTime dateActivation, string reference, string url, int fournisseurId)
        {
            return FournisseurRep.AssocierFicheTechAPropo(userFournisseurId, dateActivation, reference, url, fournisseurId);
        }

        /// <summary>
        /// Delegates; `familleId` defaults to -1.
        /// </summary>
        public List<Produit> ProduitsSansPropo(int fournisseurId, DateTime dateActivation, bool lectureSeule, int familleId = -1)
        {
            return FournisseurRep.ProduitsSansPropo(fournisseurId, dateActivation, lectureSeule, familleId);
        }
        public void ModifierCommentairePropo(int idPropo, string commentaire)
        {
            var itemToUpdate = ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.Id == idPropo);
            // Surrounding spaces are removed, so "  ok " is stored as "ok". A comment that is
            // empty after trimming is stored as null.
            var trimmed = commentaire.Trim();
            itemToUpdate.CommentaireInterne = string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
            ContexteDb.SaveChanges();
        }

        public void ReinitialiserProposition(int propoId)
        {
            FournisseurRep.ReinitialiserPropo(propoId);
        }
        #endregion

        #region Vues familles fournisseur - propo tarifs

        /// <summary>
        /// Only API identities may call this. The query counts proposals with the given status per
        /// family code, supplier and activation date, from the start date inclusive. The `HAVING`
        /// clause filters on a grouped column, so it behaves like a date filter.
        /// </summary>
        public List<VueIndexPropositions> ObtenirVueIndexPropositions(DateTime dateDepartActivationIncluse,
            EStatutPropositionTarif statut)
        {
            if (!IdentiteService.EstAPI)
            {
                throw new UnauthorizedAccessException();
            }

            var sql = "SELECT COUNT(*) AS Propositions, f.Code AS CodeFamille,pt.FournisseurId,pt.DateActivationTarif AS DateActivation " +
                      "FROM PropositionTarifs pt INNER JOIN Produits P ON pt.ProduitId = P.Id INNER JOIN Familles f ON f.FamilleId = P.FamilleId " +
                      "WHERE pt.Statut\t= @Statut " +
                      "GROUP BY f.Code,pt.FournisseurId,pt.DateActivationTarif " +
                      "having  pt.DateActivationTarif>=@DateDepart " +
                      "ORDER BY pt.FournisseurId,f.Code,pt.DateActivationTarif";
            // Parameters go through the Dapper anonymous object; the status is sent as its integer
            // value, and the start date keeps only its date part.
            return ContexteDb.SqlConnexion.Query<VueIndexPropositions>(sql, new { Statut = (int)statut, DateDepart = dateDepartActivationIncluse.Date }).ToList();

        }

        public List<PropositionTarif> ObtenirPropositionsActiveLe(int fournisseurId, DateTime dateActivation,
            EStatutPropositionTarif statut, bool lectureSeule)
        {
            // Allowed for API identities and for administrators on Mercu; all other callers are
            // refused.
            if (!IdentiteService.EstAPI && !IdentiteService.EstAdminSurMercu)
            {
                throw new UnauthorizedAccessException();
            }
            var query = ContexteDb.PropositionsTarifs.Where(x => x.FournisseurId == fournisseurId && x.Statut == statut
                                                                                                   &&
                                                                                                   x.DateActivationTarif ==
                                                                                                   dateActivation.Date);
            // Without lectureSeule, the proposals stay tracked and can be changed and saved.
            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }
            return query.ToList();
        }

        public List<(PropositionTarif propo, string raison)> ObtenirPropositionsEtRaisonInvalidite(int fournisseurId,
            List<PropositionTarif> propositions)
        {
            return FournisseurRep.ObtenirPropositionsEtRaisonInvalidite(fournisseurId, propositions);
        }

        #endregion
    }
}
