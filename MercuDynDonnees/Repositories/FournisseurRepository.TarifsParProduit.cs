/*
 * Reads suppliers and their price entries (tarifs) through the Entity Framework context, and
 * updates a few tariff fields from view models. Supplier lookups load rates, rate definitions and
 * depots, and may be untracked when read-only. Product price lookups keep only tariffs valid for a
 * date, then pass each one with the user's rate id to TarifHelper.CalculerPrixPour. The
 * establishment-aware lookups drop tariffs excluded for that establishment's depots and swap
 * references that have been replaced. Updates load an untracked tariff, copy fields from the view,
 * mark it Modified and save at once.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using AutoMapper;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Mercuriale;
using TypeFournisseur = MercuDynDonnees.Modeles.Enums.TypeFournisseur;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        /// <summary>
        /// Returns active suppliers of the concrete type Fournisseur, sorted by company name, with
        /// their depots loaded.
        /// </summary>
        private List<Fournisseur> ObtenirTousfournisseursPossibles(bool lectureSeule)
        {
            var query = ContexteDb.Fournisseurs.OfType<Fournisseur>()
                .Include(x => x.DepotFournisseurs)
                .Where(x => x.Actif);

            // Untracked entities are not watched by the context, which suits lists that are only
            // displayed.
            if (lectureSeule) query = query.AsNoTracking();

            var possibles = query.OrderBy(x => x.RaisonSociale).ToList();

            //On enleve les depots fournisseur inactifs.
            foreach (var fournisseur in possibles)
            {
                // Include loads the whole depot collection, so inactive depots are taken out of
                // the loaded lists after the query.
                fournisseur.DepotFournisseurs.RemoveAll(x => !x.Actif);
            }
            return possibles;
        }

        /// <summary>
        /// Appends to liste each candidate the user does not exclude that has at least one depot
        /// delivering establishment e, keeping the order of possibles; duplicates already in liste
        /// are not checked.
        /// </summary>
        private void AjouteSiFournisseurLivre(List<FournisseurAbstrait> possibles, List<FournisseurAbstrait> liste, IUtilisateur user, Etablissement e)
        {
            foreach (var possible in possibles)
            {
                if (!user.EstExclus(possible))
                {
                    var depots = possible.ObtenirDepotsLivrant(e);
                    if (depots.Any())
                    {
                        liste.Add(possible);
                    }
                }
            }
        }

        /// <summary>
        /// Single throws when no establishment, or more than one, has this id.
        /// </summary>
        internal List<FournisseurAbstrait> ListeFournisseursLivrantEtablissement(int etablissementId, IUtilisateur u,
            TypeFournisseur types, bool lectureSeule)
        {
            return ListeFournisseursLivrantEtablissement(
                ContexteDb.Etablissements.AsNoTracking().Single(x => x.EtablissementId == etablissementId), u, types,
                lectureSeule);
        }

        /// <summary>
        /// Only offers on client or local products may be changed, and only by a caller the
        /// delegate accepts for that product.
        /// </summary>
        internal void ModifierOffrePourHorsMarcheOuLocal(VueDetailOffre detailTarif,
            Func<IxneRo.Interface.IObjetUtilisateur, bool> estAutorisePourAdminOuProprietaire)
        {
            // First throws when no tariff has the requested id.
            var tarif = ContexteDb.Tarifs.AsNoTracking().Include(a => a.Produit).First(x => x.Id == detailTarif.TarifId);
            if (!tarif.Produit.EstProduitClient && !tarif.Produit.EstProduitLocal)
            {
                throw new ArgumentException(
                    "On ne peut modifier que l'offre d'un produit client ou d'un produit local");
            }

            if (tarif.Produit is ProduitClient produitClient && !estAutorisePourAdminOuProprietaire(produitClient))
            {
                throw new UnauthorizedAccessException();
            }

            if (tarif.Produit is ProduitLocal produitLocal && !estAutorisePourAdminOuProprietaire(produitLocal))
            {
                throw new UnauthorizedAccessException();
            }

            // Clearing the loaded product keeps it out of the graph attached when the entry is
            // marked Modified, so only the tariff is attached.
            tarif.Produit = null;
            tarif.Reference = detailTarif.Reference;
            tarif.Marque = detailTarif.Marque;
            tarif.Designation = detailTarif.Designation;
            tarif.PrixAchat = detailTarif.PrixAchat;
            tarif.PCB = detailTarif.PCB;
            // Marking the whole entry Modified writes every scalar column of the tariff, not only
            // the five copied from the view.
            ContexteDb.Entry(tarif).State = EntityState.Modified;

            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Same untracked update pattern as the offer change, with no product check, no purchase
        /// price, and the designation taken from DesignationFournisseur.
        /// </summary>
        internal void ModifierTarif(VueDetailTarif detailTarif)
        {
            var tarif = ContexteDb.Tarifs.AsNoTracking().First(x => x.Id == detailTarif.TarifId);
            tarif.Reference = detailTarif.Reference;
            tarif.Marque = detailTarif.Marque;
            tarif.Designation = detailTarif.DesignationFournisseur;
            tarif.PCB = detailTarif.PCB;
            ContexteDb.Entry(tarif).State = EntityState.Modified;

            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// With sec true the rates, their definitions and the depots are not loaded; null is
        /// returned when the id is unknown.
        /// </summary>
        internal FournisseurAbstrait Obtenir(int id, bool sec, bool lectureSeule)
        {
            var query = ContexteDb.Fournisseurs.AsQueryable();

            if (lectureSeule) query = query.AsNoTracking();

            if (!sec)
            {
                //Certaines queries n'ont pas besoin des depots de fournisseurs et on veut eviter de faire patienter l'utilisateur
                query = query
                    .Include(a => a.Taux)
                    .Include(x => x.DepotFournisseurs)
                    .Include(x => x.Taux.Select(y => y.TauxDefinition));
            }

            return query
                .FirstOrDefault(x => x.FournisseurId == id);
        }

        /// <summary>
        /// Tracked query matching the exact company name; the first match or null is returned.
        /// </summary>
        internal FournisseurAbstrait Obtenir(string raisonSociale)
        {
            return ContexteDb.Fournisseurs
                .Include(a => a.Taux)
                .Include(x => x.DepotFournisseurs)
                .Include(x => x.Taux.Select(y => y.TauxDefinition))
                .FirstOrDefault(x => x.RaisonSociale == raisonSociale);
        }

        /// <summary>
        /// Restricted to suppliers of type Fournisseur.
        /// </summary>
        internal Fournisseur ObtenirParNomCourt(string nomCourt)
        {
            return ContexteDb.Fournisseurs.OfType<Fournisseur>()
                .Include(a => a.Taux)
                .Include(x => x.DepotFournisseurs)
                .Include(x => x.Taux.Select(y => y.TauxDefinition))
                .FirstOrDefault(x => x.NomCourt == nomCourt);
        }

        /// <summary>
        /// Restricted to suppliers of type FournisseurLocal.
        /// </summary>
        public FournisseurLocal ObtenirLocalParNomCourt(string nomCourt)
        {
            return ContexteDb.Fournisseurs.OfType<FournisseurLocal>()
                .Include(a => a.Taux)
                .Include(x => x.DepotFournisseurs)
                .Include(x => x.Taux.Select(y => y.TauxDefinition))
                .FirstOrDefault(x => x.NomCourt == nomCourt);
        }

        /// <summary>
        /// Sorts by purchase price and returns the cheapest allowed tariff, unless it belongs to
        /// the supplier to avoid and another exists: prices 10 (supplier 3) and 12 (supplier 5)
        /// with 3 to avoid give 12. A single tariff is returned even from that supplier.
        /// </summary>
        [Obsolete]
        internal Tarif ObtenirMeilleurTarifPourProduit(string idProduit, DateTime date, Etablissement e, int idFournisseurExcluSiPossible, List<int> idAutorises = null)
        {
            var tarifs = ObtenirTarifsPourProduit(idProduit, date, e).OrderBy(x => x.PrixAchat).ToList();
            if (idAutorises != null)
            {
                tarifs.RemoveAll(x => !idAutorises.Contains(x.FournisseurId));
            }
            var res = tarifs.FirstOrDefault();
            if (res != null && res.FournisseurId == idFournisseurExcluSiPossible && tarifs.Count > 1)
            {
                res = tarifs.ElementAt(1);
            }
            return res;
        }

        internal Tarif ObtenirTarifPourProduit(string idProduit, int fournisseurId, Utilisateur user, bool enLectureSeule, bool avecProduit)
        {
            // A null user gives a null rate id to the price calculation.
            var mercurialeUser = user?.TauxId;
            return ObtenirTarifPourProduit(idProduit, fournisseurId, mercurialeUser, enLectureSeule, avecProduit);
        }

        internal Tarif ObtenirTarifPourProduit(string idProduit, int fournisseurId, int? etablissementId, Utilisateur user = null)
        {
            var mercurialeUser = user?.TauxId;
            return ObtenirTarifPourProduit(idProduit, fournisseurId, etablissementId, mercurialeUser);
        }

        internal Tarif ObtenirTarifPourProduit(string idProduit, int fournisseurId, string mercurialeUser, bool enLectureSeule, bool avecProduit = false)
        {
            // The tariff is looked up for today's date before its price is computed for the rate
            // id.
            var tarif = ObtenirTarifPourProduitEtFournisseur(idProduit, DateTimeOffset.Now.Date, fournisseurId, enLectureSeule, avecProduit);
            TarifHelper.CalculerPrixPour(tarif, mercurialeUser);
            return tarif;
        }

        /// <summary>
        /// Loads the tariffs of one supplier for several products, valid on dateMercu or today when
        /// none is given.
        /// </summary>
        internal List<Tarif> ObtenirTarifsPourProduits(List<string> idProduits, int fournisseurId, string mercurialeUser, bool avecProduit, DateTime? dateMercu = null)
        {
            if (!dateMercu.HasValue) dateMercu = DateTimeOffset.Now.Date;

            // A tariff matches when both dates are null or the date lies between DateDebut and
            // DateFin inclusive; one with only one date set never matches.
            var query = ContexteDb.Tarifs.Where(tarif =>
                    idProduits.Contains(tarif.ProduitId) &&
                    tarif.Fournisseur.FournisseurId == fournisseurId
                ).Where(tarif => tarif.DateDebut == null && tarif.DateFin == null ||
                                 tarif.DateDebut <= dateMercu && tarif.DateFin >= dateMercu
                ); 
            
            if (avecProduit)
            {
                query = query.Include(x => x.Produit);
            }
            query = query.AsNoTracking();

            var tarifs = query.ToList();

            // The supplier is read once and attached to every tariff before its price is computed,
            // since the query does not include it; Single throws if the supplier does not exist.
            var fournisseur = ContexteDb.Fournisseurs.AsNoTracking().Where(x => x.FournisseurId == fournisseurId).Single();
            foreach (var tarif in tarifs)
            {
                tarif.Fournisseur = fournisseur;
                TarifHelper.CalculerPrixPour(tarif, mercurialeUser);
            }
            return tarifs;
        }


        /// <summary>
        /// Returns null when no tariff exists or the establishment excludes it; otherwise computes
        /// the price and fills in the depot reference.
        /// </summary>
        internal Tarif ObtenirTarifPourProduit(string idProduit, int fournisseurId, int? etablissementId, string mercurialeUser)
        {
            var tarif = ObtenirTarifPourProduitEtFournisseur(idProduit, DateTimeOffset.Now.Date, fournisseurId, true, false);
            if (tarif == null) return tarif;
            if (TarifEstExclus(tarif, etablissementId))
            {
                return null;
            }

            TarifHelper.CalculerPrixPour(tarif, mercurialeUser);
            RenseignerReferenceDepot(tarif, etablissementId);
            return tarif;
        }

        internal IList<Tarif> ObtenirTarifsPourProduit(string idProduit, DateTime date, List<int> fournisseursAutorises)
        {
            // A null supplier asks for tariffs from every supplier, which are then reduced to the
            // allowed ones.
            return ReduireTarifs(ObtenirRequeteTarifPour(idProduit, null, date, true, true).ToList(), fournisseursAutorises);
        }

        internal IList<Tarif> ObtenirTarifsPourProduit(string idProduit, DateTime date, List<int> fournisseursAutorises, int? etablissementId)
        {
            var tarifs = ObtenirTarifsPourProduit(idProduit, date, fournisseursAutorises);
            // Without an establishment no depot exclusions or replaced references apply.
            if (!etablissementId.HasValue) return tarifs;

            var depotFournisseurs = ObtenirDepotsPour(tarifs.Select(x => x.Fournisseur).Distinct().ToList(), etablissementId);
            // ToList runs the exclusion query in the database first, so matching against the
            // in-memory tariffs on product, supplier and old reference happens afterwards.
            var produitsExclus = ObtenirProduitsExclusPour(depotFournisseurs, true).ToList()
                .Where(x => tarifs.Any(y => x.ProduitId == y.ProduitId
                                            && x.FournisseurId == y.FournisseurId
                                            && x.AncienneReference == y.Reference))
                .ToList();

            // Each entry identifies a tariff to drop by product, supplier and reference.
            var aRetirer = ObtenirTarifsExclusPour(depotFournisseurs, produitsExclus);

            // Each entry identifies a tariff by product, supplier and current reference, and gives
            // its new reference in Item4.
            var aReferencer = ObtenirNouvellesReferencesParTarifPour(depotFournisseurs, produitsExclus);

            foreach (var tarifExclus in aRetirer)
            {
                // SingleOrDefault throws if two tariffs share the same product, supplier and
                // reference.
                tarifs.Remove(
                    tarifs.SingleOrDefault(
                        x =>
                            x.ProduitId == tarifExclus.Item1 &&
                            x.FournisseurId == tarifExclus.Item2 && 
                            x.Reference == tarifExclus.Item3));
            }

            foreach (var nouvelleReference in aReferencer)
            {
                // The reference is rewritten in place on the matching tariff.
                tarifs.SingleOrDefault(x => x.ProduitId == nouvelleReference.Item1
                                            && x.FournisseurId == nouvelleReference.Item2
                                            && x.Reference == nouvelleReference.Item3).Reference = nouvelleReference.Item4;
            }

            return tarifs;
        }
    }
}
