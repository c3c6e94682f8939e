using IxneRo.Exceptions.Metier;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Tarifs;
using MoreLinq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository:Repository
    {
        /// <summary>
        /// Obtenir le status d'une famille pour une proposition
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
        public List<KeyValuePair<string, EStatutPropositionTarif>> ObtenirStatusFamillePourPropo(DateTime? dateActivation, int fournisseurId = -1, List<FamilleOuGamme> famillesOuGammes = null, bool onlyFuture = false)
        {
            // Si on n'a pas renseigné de fournisseur on doit renseigner des codes de familles entiers
            if (fournisseurId < 0 && famillesOuGammes == null)
                throw new ArgumentNullException("Au moins un des deux arguments (fournisseurId ou famillesOuGammes) doit être renseigné");

            // Si on ne nous donne pas de codes de famille, on les obtient à partir du fournisseur
            var codes = famillesOuGammes;

            // With no codes supplied, they come from the supplier: its families first, then the
            // ranges that hold products of those families.
            if (codes == null)
            {
                // A supplied famillesOuGammes list is read as given; it is never added to, only
                // this new list is filled.
                codes=new List<FamilleOuGamme>();

                //D'abor on récupère les familles
                var familles = ContexteDb.FournisseurRefSurFamilles
                    .AsNoTracking()
                    .Where(x => x.FournisseurId == fournisseurId)
                    .Select(x => x.Famille)
                    .Distinct().ToList();
                    
                //On transforme nos List<Famille> en List<FamilleOuGamme>
                familles.ForEach(x => codes.Add(new FamilleOuGamme(x)));

                //On récupère maintenant les gammes qui correspondent aux familles qu'on a obtenu
                ContexteDb.ProduitGammes.AsNoTracking().Include(x=>x.Produit).Include(x=>x.Gamme).ToList().Where(x => familles.Select(y => y.FamilleId).Contains(x.Produit.FamilleId)).Select(x => x.Gamme).Distinct().ToList().ForEach(x => codes.Add(new FamilleOuGamme(x)));
            }

            // Entries follow the order of codes, families before ranges when the codes come from
            // the supplier.
            var retour = new List<KeyValuePair<string, EStatutPropositionTarif>>();

            // Each code yields at most one entry, and only when it has at least one proposal;
            // codes with no matching proposal are left out of the result, so callers must not
            // expect one entry per code.
            foreach (var fog in codes)
            {
                //On récupère toutes les propositions de tarifs assez future ou à la date demandé pour le produit ou la gamme
                var propositionsTarifs = ContexteDb.PropositionsTarifs
                    .AsNoTracking()
                    .Where(x => x.Statut<EStatutPropositionTarif.Activee && (dateActivation == null || (x.Produit.DateDebut <= dateActivation && x.Produit.DateFin >= dateActivation))
                                                                           && ((x.Produit.FamilleId == fog.Id && !fog.EstGamme) || (fog.EstGamme && ContexteDb.ProduitGammes.Any(y => y.ProduitId == x.ProduitId && y.GammeId == fog.Id))));

                // Si on ne demande que le futur, on ne garde que les activations à venir
                if (onlyFuture)
                    propositionsTarifs =
                        propositionsTarifs.Where(x => x.DateActivationTarif > DateTimeOffset.Now);

                // Une date d'activation passée est incompatible avec la demande du futur uniquement
                if(onlyFuture && dateActivation.HasValue && dateActivation.Value<=DateTime.Today)
                    throw new ErreurMetierException("La date d'activation voulue est dans le passé alors qu'on ne demande que les dates d'activation dans le futur.");

                // On filtre sur la date d'activation si on en demande une
                if (dateActivation != null)
                    propositionsTarifs =
                        propositionsTarifs.Where(x => x.DateActivationTarif == dateActivation);

                //On récupère l'id des fournisseurs et les statuts des propositions
                var spTemp = propositionsTarifs.Select(x => new { FournisseurId = x.FournisseurId, Statut = x.Statut});

                //On récupère la liste des status
                var status = spTemp.Where(x=>fournisseurId>0?(x.FournisseurId==fournisseurId):true).Select(x => x.Statut).ToList();

                // Si on n'a aucune proposition, on ne fait rien remonter pour ce code
                if (status.Any())
                {
                    // On va chercher les status les plus important à faire remonter
                    if (status.Any(x => x == EStatutPropositionTarif.AValider))
                        retour.Add(new KeyValuePair<string, EStatutPropositionTarif>(fog.Code, EStatutPropositionTarif.AValider));
                    else if (status.Any(x => x == EStatutPropositionTarif.Refusee))
                        retour.Add(new KeyValuePair<string, EStatutPropositionTarif>(fog.Code, EStatutPropositionTarif.Refusee));
                    else if (status.Any(x => x == EStatutPropositionTarif.Validee))
                        retour.Add(new KeyValuePair<string, EStatutPropositionTarif>(fog.Code, EStatutPropositionTarif.Validee));
                    // Sinon c'est qu'il n'y en a pas de ces statuts (donc peut être activé ou échec dans l'activation mais on ne le montre pas) donc c'est un brouillon
                    else
                        retour.Add(new KeyValuePair<string, EStatutPropositionTarif>(fog.Code, EStatutPropositionTarif.EnCreation));
                }
            }
            // The keys are family or range codes, and a status appears only when at least one
            // proposal matched.
            return retour;
        }

        /// <summary>
        /// Obtenir le status d'un produit pour une proposition
        /// </summary>
        public List<KeyValuePair<string, EStatutPropositionTarif>> ObtenirStatusProduitsPropo(List<string> produitsId, DateTime dateActivation)
        {
            // Loaded once for every product so the loop below filters in memory instead of
            // querying per product. An empty produitsId list gives an empty result.
            var propo = ContexteDb.PropositionsTarifs.Where(x => produitsId.Contains(x.ProduitId) && x.DateActivationTarif == dateActivation).ToList();

            // The keys are product ids, one entry at most for each product that has a proposal on
            // dateActivation.
            var retour = new List<KeyValuePair<string, EStatutPropositionTarif>>();

            foreach (var produiId in produitsId)
            {
                // A product with no proposal on that date gets no entry, so the result can be
                // shorter than produitsId.
                var status = propo.Where(x => x.ProduitId == produiId).Select(x => x.Statut).ToList();

                // Same priority as for families: AValider wins over Refusee, Refusee over Validee,
                // and any other status counts as EnCreation.
                if (status.Any())
                {
                    // On va chercher les status les plus important à faire remonter
                    if (status.Any(x => x == EStatutPropositionTarif.AValider))
                        retour.Add(new KeyValuePair<string, EStatutPropositionTarif>(produiId, EStatutPropositionTarif.AValider));
                    else if (status.Any(x => x == EStatutPropositionTarif.Refusee))
                        retour.Add(new KeyValuePair<string, EStatutPropositionTarif>(produiId, EStatutPropositionTarif.Refusee));
                    else if (status.Any(x => x == EStatutPropositionTarif.Validee))
                        retour.Add(new KeyValuePair<string, EStatutPropositionTarif>(produiId, EStatutPropositionTarif.Validee));
                    // Sinon c'est qu'il n'y en a pas de ces statuts (donc sera activé ou échec de l'activation) donc c'est un brouillon
                    else
                        retour.Add(new KeyValuePair<string, EStatutPropositionTarif>(produiId, EStatutPropositionTarif.EnCreation));
                }
            }

            return retour;
        }

        public bool DepotsValide(int fournisseurId)
        {
            // The depots are loaded before the check so string.IsNullOrWhiteSpace runs in memory.
            // All returns true on an empty list, so a supplier with no active depot counts as
            // valid.
            return ContexteDb.DepotFournisseurs.Where(x => x.FournisseurId == fournisseurId && x.Actif).ToList().All(x => !string.IsNullOrWhiteSpace(x.Adresse) && !string.IsNullOrWhiteSpace(x.CodePostal) &&
                                                                                                                          !string.IsNullOrWhiteSpace(x.Contact) && !string.IsNullOrWhiteSpace(x.Departements) &&
                                                                                                                          !string.IsNullOrWhiteSpace(x.Email) && !string.IsNullOrWhiteSpace(x.RaisonSociale) &&
                                                                                                                          !string.IsNullOrWhiteSpace(x.Tel) &&
                                                                                                                          !string.IsNullOrWhiteSpace(x.Ville));
        }

        /// <summary>
        /// Checks the same required fields as DepotsValide, but for one depot whether it is active
        /// or not.
        /// </summary>
        public bool DepotValide(int depotId)
        {
            // Single throws when no depot has this id, so an unknown depotId surfaces as an
            // exception rather than false.
            var depot = ContexteDb.DepotFournisseurs.Single(x => x.DepotFournisseurId == depotId);
            return !string.IsNullOrWhiteSpace(depot.Adresse) && !string.IsNullOrWhiteSpace(depot.CodePostal) &&
                   !string.IsNullOrWhiteSpace(depot.Contact) && !string.IsNullOrWhiteSpace(depot.Departements) &&
                   !string.IsNullOrWhiteSpace(depot.Email) && !string.IsNullOrWhiteSpace(depot.RaisonSociale) &&
                   !string.IsNullOrWhiteSpace(depot.Tel) &&
                   !string.IsNullOrWhiteSpace(depot.Ville);
        }

        /// <summary>
        /// Complete means every listed field holds at least one character other than whitespace.
        /// </summary>
        public bool InfosFournisseurComplete(int fournisseurId)
        {
            // Single throws when no supplier has this id, so an unknown fournisseurId surfaces as
            // an exception rather than false.
            var fournisseur = ContexteDb.Fournisseurs.Single(x => x.FournisseurId == fournisseurId);
            return !string.IsNullOrWhiteSpace(fournisseur.Adresse) && !string.IsNullOrWhiteSpace(fournisseur.CodePostal) &&
                   !string.IsNullOrWhiteSpace(fournisseur.Contact) && !string.IsNullOrWhiteSpace(fournisseur.Email) &&
                   !string.IsNullOrWhiteSpace(fournisseur.Siret) && !string.IsNullOrWhiteSpace(fournisseur.Ville) &&
                   !string.IsNullOrWhiteSpace(fournisseur.Tel) && !string.IsNullOrWhiteSpace(fournisseur.RaisonSociale);
        }

        /// <summary>
        /// The result is still a query. The caller can add filters, and nothing reaches the
        /// database until the caller enumerates it.
        /// </summary>
        public IQueryable<PropositionTarif> ObtenirPropositionsPourGamme(int? fournisseurId, bool onlyFuture, int gammeId, bool lectureSeule)
        {
            // The Include keeps Produit loaded with each proposal when the caller enumerates the
            // result.
            var queryFournisseur = ContexteDb.PropositionsTarifs
                .Include(x => x.Produit);
            //On commence par filtrer avec la gamme
            var retour = queryFournisseur
                .Where(x => ContexteDb.ProduitGammes.Any(y => x.ProduitId == y.ProduitId && y.GammeId == gammeId));
            //On filtre ensuite sur le fournisseur si on l'a renseigné
            if (fournisseurId.HasValue)
                retour = retour.Where(p => p.FournisseurId == fournisseurId.Value);
            //On filtre ensuite sur les activés futur si on en a besoin
            if (onlyFuture)
                retour = retour.Where(propo => propo.DateActivationTarif > DateTime.Today);
            //Et on filtre si besoin le lecture seul
            if (lectureSeule)
                retour = retour.AsNoTracking();

            // With lectureSeule the proposals are not tracked, so changes made to them are not
            // saved by the context. Without it they are tracked and can be changed and saved.
            return retour;
        }
    }
}
