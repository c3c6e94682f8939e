using IxneRo.Exceptions.Metier;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Fournisseur;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        #region Propositions de tarifs : lecture

        /// <summary>
        /// Proposals of one supplier (all suppliers when null), with their product. A
        /// familleOuGammeId of -1 keeps every family; otherwise only the products of that family.
        /// Ranges have their own query, ObtenirPropositionsPourGamme.
        /// </summary>
        public IQueryable<PropositionTarif> ObtenirPropositionsPour(int? fournisseurId, bool onlyFuture, int familleOuGammeId = -1)
        {
            var aujourdhui = DateTime.Today;
            var retour = ContexteDb.PropositionsTarifs.Include(x => x.Produit).AsNoTracking();
            if (fournisseurId.HasValue)
                retour = retour.Where(x => x.FournisseurId == fournisseurId.Value);
            if (onlyFuture)
                retour = retour.Where(x => x.DateActivationTarif > aujourdhui);
            if (familleOuGammeId >= 0)
                retour = retour.Where(x => x.Produit.FamilleId == familleOuGammeId);
            return retour;
        }

        public PropositionTarif ObtenirProposition(int propoId, bool lectureSeule)
        {
            return ObtenirPropositionTarif(propoId, lectureSeule);
        }

        /// <summary>
        /// The proposal of a supplier for a product on one activation day, read only; null when
        /// there is none. There is at most one per supplier, product and day.
        /// </summary>
        public PropositionTarif ObtenirProposition(int fournisseurId, string produitId, DateTime dateActivation)
        {
            var date = dateActivation.Date;
            return ObtenirPropositions(fournisseurId, produitId, true).SingleOrDefault(x => x.DateActivationTarif == date);
        }

        /// <summary>
        /// Suppliers (standard ones) having at least one proposal: from AValider on when
        /// auMoinsAValider, not yet activated when auPlusNonTerminees, on the given activation day
        /// when one is given.
        /// </summary>
        public List<Fournisseur> ObtenirFournisseursAyantPropos(bool auMoinsAValider, bool auPlusNonTerminees, DateTime? dateActivation)
        {
            var propos = ContexteDb.PropositionsTarifs.AsQueryable();
            if (auMoinsAValider)
                propos = propos.Where(x => x.Statut >= EStatutPropositionTarif.AValider);
            if (auPlusNonTerminees)
                propos = propos.Where(x => x.Statut < EStatutPropositionTarif.Activee);
            if (dateActivation.HasValue)
            {
                var date = dateActivation.Value.Date;
                propos = propos.Where(x => x.DateActivationTarif == date);
            }

            return ContexteDb.Fournisseurs.OfType<Fournisseur>().AsNoTracking()
                .Where(f => propos.Any(p => p.FournisseurId == f.FournisseurId))
                .OrderBy(f => f.RaisonSociale)
                .ToList();
        }

        /// <summary>
        /// Families whose products have proposals, of one supplier when fournisseurId is positive.
        /// </summary>
        public List<Famille> ObtenirFamilleAyantPropos(bool onlyFuture, int fournisseurId = -1)
        {
            var aujourdhui = DateTime.Today;
            var propos = ContexteDb.PropositionsTarifs.Where(x => !onlyFuture || x.DateActivationTarif > aujourdhui);
            if (fournisseurId > 0)
                propos = propos.Where(x => x.FournisseurId == fournisseurId);
            return ContexteDb.Familles.AsNoTracking()
                .Where(f => propos.Any(p => p.Produit.FamilleId == f.FamilleId))
                .OrderBy(f => f.Indice)
                .ToList();
        }

        /// <summary>
        /// Ranges holding products with future proposals, of one supplier when fournisseurId is
        /// positive.
        /// </summary>
        public List<Gamme> ObtenirGammesAyantPropos(int fournisseurId)
        {
            var aujourdhui = DateTime.Today;
            var propos = ContexteDb.PropositionsTarifs.Where(x => x.DateActivationTarif > aujourdhui);
            if (fournisseurId > 0)
                propos = propos.Where(x => x.FournisseurId == fournisseurId);
            return ContexteDb.Gammes.AsNoTracking()
                .Where(g => ContexteDb.ProduitGammes.Any(pg => pg.GammeId == g.Id && propos.Any(p => p.ProduitId == pg.ProduitId)))
                .OrderBy(g => g.Indice)
                .ToList();
        }

        #endregion

        #region Propositions de tarifs : écriture

        /// <summary>
        /// Adds or updates the proposals in one transaction. A proposal is matched on its Id, or
        /// when it has none on its supplier, product and activation day; it keeps the status it
        /// carries. Changes are saved every batchSize proposals; eventUnTraite is raised once per
        /// proposal.
        /// </summary>
        public ResultatOperation AjouterPropos(IEnumerable<PropositionTarif> propos, Action eventUnTraite, int batchSize)
        {
            var resultat = new ResultatOperation();
            int cpt = 0;
            using (var transaction = ContexteDb.Database.BeginTransaction())
            {
                foreach (var propo in propos)
                {
                    var existante = propo.Id > 0
                        ? ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.Id == propo.Id)
                        : ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.FournisseurId == propo.FournisseurId && x.ProduitId == propo.ProduitId && x.DateActivationTarif == propo.DateActivationTarif);
                    if (existante == null)
                    {
                        ContexteDb.PropositionsTarifs.Add(propo);
                        resultat.Ajouts++;
                    }
                    else
                    {
                        existante.FournisseurId = propo.FournisseurId;
                        existante.ProduitId = propo.ProduitId;
                        existante.DateActivationTarif = propo.DateActivationTarif;
                        existante.Designation = propo.Designation;
                        existante.Marque = propo.Marque;
                        existante.PCB = propo.PCB;
                        existante.PrixBase100 = propo.PrixBase100;
                        existante.Reference = propo.Reference?.Trim();
                        existante.FicheTech = propo.FicheTech;
                        existante.RepartitionUpParUc = propo.RepartitionUpParUc;
                        existante.RaisonRefus = propo.RaisonRefus;
                        existante.SetStatut(propo.Statut);
                        resultat.Modifications++;
                    }
                    eventUnTraite?.Invoke();
                    if (resultat.Compte - cpt >= batchSize)
                    {
                        ContexteDb.SaveChanges();
                        cpt = resultat.Compte;
                    }
                }
                ContexteDb.SaveChanges();
                transaction.Commit();
            }
            return resultat;
        }

        /// <summary>
        /// Refuses a proposal with a reason (required, 200 characters at most). Nothing is changed
        /// when the reason is not valid; with sauverChangement false, saving is left to the caller.
        /// </summary>
        public ErreurPropositionTarif RefuserPropositionTarif(int propoId, string raisonRefus, int utilisateurId, bool sauverChangement = true)
        {
            var proposition = ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.Id == propoId);
            if (proposition == null)
            {
                throw new Exception($"La proposition d'Id {propoId} n'existe pas.");
            }

            // The reason is checked on a refused copy, so that an invalid refusal leaves the
            // tracked proposal untouched.
            var refus = new PropositionTarif(proposition.FournisseurId, proposition.ProduitId, EStatutPropositionTarif.Refusee) { Id = propoId, RaisonRefus = raisonRefus?.Trim() };
            var erreur = TesterSiPropositionEstValide(refus, utilisateurId, null);
            erreur.IdProposition = propoId;
            if (erreur.TarifValide)
            {
                proposition.RaisonRefus = refus.RaisonRefus;
                proposition.SetStatut(EStatutPropositionTarif.Refusee);
                if (sauverChangement)
                {
                    ContexteDb.SaveChanges();
                }
            }
            return erreur;
        }

        /// <summary>
        /// Saves a closing proposal (no reference, brand, designation, PCB or price) for the
        /// supplier's product from dateCloture on: it is activated as a deleted tariff. With a
        /// propositionId, that proposal is turned into the closing one.
        /// </summary>
        public PropositionTarif AjouterOuModifierPropositionDeClotureDeTarif(int fournisseurId, string produitId, DateTime dateCloture, int propositionId = -1)
        {
            var cloture = new PropositionTarif(fournisseurId, produitId, EStatutPropositionTarif.EnCreation)
            {
                Id = propositionId > 0 ? propositionId : 0,
                DateActivationTarif = dateCloture.Date
            };
            var (erreur, proposition) = EnregistrerPropositionTarif(cloture, 0, null, false, ignorerPourCloture: true);
            if (!erreur.TarifValide)
            {
                throw new ErreurMetierException(erreur.DateActivation);
            }
            return proposition;
        }

        #endregion

        #region Vues de propositions pour un produit

        /// <summary>
        /// Loads the product, then hands on to the full form; fournisseurId is the supplier to
        /// leave out (-1: none). An unknown product gives an empty list.
        /// </summary>
        public List<VuePropositionTarif> ObtenirVuePropositionPourProduit(string produitId, List<Fournisseur> fournisseurs, List<PropositionTarif> propositions = null, int fournisseurId = -1)
        {
            var produit = ContexteDb.Produits.AsNoTracking().SingleOrDefault(x => x.Id == produitId);
            if (produit == null)
            {
                return new List<VuePropositionTarif>();
            }
            return ObtenirVuePropositionPourProduit(produit, fournisseurs, propositions, fournisseurId);
        }

        /// <summary>
        /// Pending proposals and current tariffs of the suppliers for the product, without
        /// comparison; proposals and tariffs are read from the database when not given.
        /// fournisseurId is the supplier to leave out (-1: none).
        /// </summary>
        public List<VuePropositionTarif> ObtenirVuePropositionPourProduit(IProduitIdFamilleId produit, List<Fournisseur> fournisseurs, List<PropositionTarif> propositions = null, int fournisseurId = -1)
        {
            return ObtenirVuePropositionPourProduit(fournisseurs, propositions, fournisseurId, produit, null);
        }

        #endregion
    }
}
