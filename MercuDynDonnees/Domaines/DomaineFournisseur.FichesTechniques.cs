namespace MercuDynDonnees.Domaines
{
    using MercuDynDonnees.Modeles.Fournisseurs;
    using MercuDynDonnees.Modeles.Familles;
    using MercuDynDonnees.Modeles.Produit;
    using MercuDynDonnees.Modeles;
    using MercuDynDonnees.Vues;
    using MercuDynDonnees.Modeles.Tarifs;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using IxneRo;
    using System.Data.Entity;
    using EntityFramework.Extensions;
    using MoreLinq;
    using StackExchange.Profiling.Internal;

    public partial class DomaineFournisseur
    {
        /// <summary>
        /// Obtenir les fiches techniques des tarifs ou propositions
        /// des fournisseurs actifs de ces départements
        /// </summary>
        /// <param name="departements">Les départements, séparés par des virgules</param>
        /// <param name="date">La date de comparaison des tarifs ou propositions</param>
        /// <param name="onlyDispo">Seulement les fiches techniques disponibles</param>
        /// <returns>La liste, avec pour chaque fiche si elle vient d'une proposition</returns>
        public List<(bool, ProduitFicheTech)> ObtenirFichesTechniquesPour(string departements, DateTime date, bool onlyDispo)
        {
            // Department codes are compared as exact strings after splitting on commas, so spaces
            // around a code stop it from matching.
            var departementsTab = departements.Split(',');

            // la liste de ces fournisseurs qui appartiennent à ces départements, et qui sont actif
            var fournisseursId = ContexteDb
                .DepotFournisseurs.Where(x => x.Actif && x.Fournisseur.Actif)
                .ToList() // L'application en local, car Any ne peut pas être traduit par EF.
                .Where(x => departementsTab.Intersect(x.Departements.Split(',')).Any())
                .Select(x => x.FournisseurId).ToList();

            // la liste des tarifs ou propositions qui ont ces fournisseurs
            var tarifsOuPropositions = ObtenirTarifsOuPropositionsPour(date, true, true)
                .Where(x => fournisseursId.Contains(x.FournisseurId)).ToList();

            // Loads every data sheet into memory, then keeps only the ones whose reference and
            // supplier match a kept tariff or proposal. The flag is taken from the first match, so
            // a pair present in both sources is reported with the EstPropo value of whichever
            // entry comes first in the list.
            return ContexteDb.FichesTechniques.Include(x => x.Fournisseur).ToList()
                .Where(x => tarifsOuPropositions.Any(y => y.Reference == x.Reference && y.FournisseurId == x.FournisseurId) 
                && (!onlyDispo || x.Chemin != ConstantesGeneriques.NomFicheTechniqueIndisponible))
                .Select(x => (tarifsOuPropositions.First(y => y.Reference == x.Reference && y.FournisseurId == x.FournisseurId).EstPropo, x)).ToList();
        }

        /// <summary>
        /// Obtenir les fiches techniques
        /// </summary>
        /// <param name="fournisseurIdPresent">Les fournisseur à voir</param>
        /// <param name="onlyDispo">Est ce que on veux savoir uniquement les xml disponible</param>
        /// <returns>Les fiches techniques</returns>
        public IQueryable<ProduitFicheTech> ObtenirFichesTechniquesPour(List<int> fournisseurIdPresent, bool onlyDispo)
        {
            // Deferred query: the filter runs when the caller enumerates it. Results are not
            // tracked, so changes to them are not saved by SaveChanges.
            return ContexteDb.FichesTechniques.AsNoTracking().Where(x => fournisseurIdPresent.Contains(x.FournisseurId) && (!onlyDispo || x.Chemin != ConstantesGeneriques.NomFicheTechniqueIndisponible));
        }

        /// <summary>
        /// Obtenir les tarifs ou propositions actifs
        /// </summary>
        /// <param name="dateComparaison">La date ou le tarif où le produit est actif</param>
        /// <param name="onlyProduitActif">Seulement les produits actifs</param>
        /// <param name="avecFtSeulement">Les tarifs ou les propositions avec les fiches techniques seulement</param>
        /// <returns>La liste des tarifs ou propositions actif</returns>
        public List<VueTarifOuProposition> ObtenirTarifsOuPropositionsPour(DateTime dateComparaison, bool onlyProduitActif, bool avecFtSeulement)
        {
            // Les tarifs
            var tarifs = ContexteDb
                .Tarifs
                .AsNoTracking()
                .Include(x => x.Fournisseur.Taux)
                .Include(x => x.Produit.Famille)
                .OrderBy(x => x.Produit.Indice)
                .Where(x => x.Fournisseur.Actif && x.DateDebut <= dateComparaison && x.DateFin >= dateComparaison && x.Fournisseur.Actif);

            // Applied only to the query before it runs, so it also limits the products the
            // proposal loop iterates over.
            if (onlyProduitActif)
            {
                // The product must be flagged active and its own date range must also cover the
                // comparison date, separately from the tariff date range.
                tarifs = tarifs.Where(x => x.Produit.Actif && x.Produit.DateDebut <= dateComparaison && x.Produit.DateFin >= dateComparaison);
            }

            // Runs the tariff query once and copies the result into a list that the loop below
            // edits in place, swapping tariffs for proposals.
            var liste = new List<VueTarifOuProposition>(tarifs.Select(x =>
                    new VueTarifOuProposition
                    {
                        FournisseurId = x.FournisseurId,
                        FournisseurRs = x.Fournisseur.RaisonSociale,
                        PrixAchat = x.PrixAchat,
                        ProduitId = x.ProduitId,
                        ProduitDesignation = x.Produit.Designation,
                        Uc = x.Produit.UC,
                        Famille = x.Produit.Famille.Nom,
                        Taux = x.Fournisseur.Taux,
                        Reference = x.Reference
                    }).ToList());

            // Les propositions de tarifs
            var propoTarifs = ContexteDb
                .PropositionsTarifs
                .AsNoTracking()
                .Include(x => x.Fournisseur.Taux)
                .Include(x => x.Produit.Famille)
                .OrderBy(x => x.Produit.Indice).ThenBy(x => x.DateActivationTarif)
                .Where(x => x.DateActivationTarif >= DateTime.Now && x.DateActivationTarif <= dateComparaison)
                .Select(x =>
                    new VueTarifOuProposition
                    {
                        FournisseurId = x.FournisseurId,
                        FournisseurRs = x.Fournisseur.RaisonSociale,
                        PrixAchat = x.PrixBase100,
                        ProduitId = x.ProduitId,
                        ProduitDesignation = x.Produit.Designation,
                        Uc = x.Produit.UC,
                        Famille = x.Produit.Famille.Nom,
                        Taux = x.Fournisseur.Taux,
                        Reference = x.Reference,
                        EstPropo = true,
                        FicheTech = x.FicheTech
                    }).ToList();

            // Récupérer toute les référence produit existant parmis les tarifs ou les propositions
            foreach (var produitId in liste.Select(x => x.ProduitId).Distinct().ToList())
            {
                // Supplier ids come from proposals first, then from tariffs, and are
                // de-duplicated, so a proposal can replace or add an entry only for a product that
                // already has a current tariff in the list. A proposal for a product with no
                // current tariff is never added.
                foreach (var fournisseurId in propoTarifs.Select(x => x.FournisseurId).Distinct().Concat(liste.Select(x => x.FournisseurId).Distinct()).Distinct())
                {
                    // RECHERCHER UNE PROPOSITION PAR PRODUIT/FOURNISSEUR
                    var propo = propoTarifs.FirstOrDefault(x => x.ProduitId == produitId && x.FournisseurId == fournisseurId);
                    if (propo != null)
                    {
                        // When avecFtSeulement is true, a proposal without a data sheet path is
                        // ignored and the current tariff stays in place.
                        if (!avecFtSeulement || !propo.FicheTech.IsNullOrWhiteSpace())
                        {
                            // RECHERCHER UN TARIF EXISTANT POUR LE PRODUIT/FOURNISSEUR
                            var tarif = liste.SingleOrDefault(x => x.ProduitId == produitId && x.FournisseurId == fournisseurId);
                            if (tarif != null)
                            {
                                // The tariff is removed even when the proposal price is zero or
                                // negative and is not added below, so that product/supplier pair
                                // then drops out of the result entirely.
                                liste.Remove(tarif);
                            }

                            // Only a strictly positive proposal price is kept. For example, a
                            // proposal at 0 for a product whose tariff is 12.50 leaves neither
                            // entry for that supplier.
                            if (propo.PrixAchat > 0)
                            {
                                liste.Add(propo);
                            }
                        }
                    }
                }
            }
            return liste;
        }

        /// <summary>
        /// Obtenir les fiches techniques des références fournisseur utilisées par les tarifs d'un produit
        /// </summary>
        /// <param name="produitId">Le produit id</param>
        /// <param name="onlyDispo">Est ce que on veux savoir uniquement les xml disponible</param>
        /// <returns>Les fiches techniques</returns>
        public List<ProduitFicheTech> ObtenirFichesTechniquesPour(string produitId, bool onlyDispo)
        {
            // Only the reference/supplier pairs used by this product's tariffs are collected. Data
            // sheets are then matched against them in memory after the whole table has been
            // loaded.
            var refs = ContexteDb.Tarifs.Where(x => x.ProduitId == produitId).Select(x => new { x.Reference, x.FournisseurId }).Distinct().ToList();
            return ContexteDb.FichesTechniques.AsNoTracking().ToList().Where(x => refs.Any(y => y.Reference == x.Reference &&
             y.FournisseurId == x.FournisseurId) && 
              (!onlyDispo || x.Chemin != ConstantesGeneriques.NomFicheTechniqueIndisponible)).ToList();
        }

        /// <summary>
        /// Ajouter ou modifier une fiche technique
        /// </summary>
        /// <param name="propo">La proposition de tarif de laquelle on récupère la fiche technique</param>
        /// <param name="cheminStockageFTPropal">Le chemin de stockage ftp de la fiche technique en proposition</param>
        /// <param name="cheminStockageFT">Le chemin de stockage ftp de la fiche technique final</param>
        /// <param name="dejaVerifier">Si c'est déja vérifié</param>
        public void AjouterOuModifierFicheTechnique(PropositionTarif propo, string cheminStockageFTPropal, string cheminStockageFT, bool dejaVerifier)
        {
            var ftADeplacer = false;
            // A moved file exists only when a path is stored and it is not a link. Links stay
            // where they are, and the storage paths are not required for them.
            if (!propo.FicheTech.IsNullOrWhiteSpace() && !propo.EstLienFicheTech)
            {
                if (cheminStockageFTPropal.IsNullOrWhiteSpace()) throw new ArgumentException("DFO-005:", nameof(cheminStockageFTPropal));
                if (cheminStockageFT.IsNullOrWhiteSpace()) throw new ArgumentException("DFO-006:", nameof(cheminStockageFT));
                ftADeplacer = true;
            }

            // The existing sheet is looked up by supplier reference and supplier, the same key
            // used by SupprimerFicheTechnique.
            var ft = ContexteDb.FichesTechniques.FirstOrDefault(x => x.Reference == propo.Reference && x.FournisseurId == propo.FournisseurId);
            if (ft != null)
            {
                if (dejaVerifier)
                {
                    ft.Chemin = propo.FicheTech;
                    ft.ModifieLe = DateTimeOffset.Now;
                    // If there is no return date, the check date is set to the minimum date rather
                    // than left empty.
                    ft.VerifieLe = propo.DateRetour ?? DateTimeOffset.MinValue;
                }
                else
                {
                    // Web paths are compared with the final storage root. When they are the same,
                    // nothing is updated and no file is moved.
                    if (ft.CheminWeb(cheminStockageFT) != propo.CheminWeb(cheminStockageFT))
                    {
                        ft.Chemin = propo.FicheTech;
                        ft.ModifieLe = DateTimeOffset.Now;
                        ft.MarquerAVerifier();
                    }
                    else
                    {
                        // When the path has not changed, the move is cancelled, so the file under
                        // Props is not moved again.
                        ftADeplacer = false;
                    }
                }
            }
            else
            {
                // A new sheet counts as OK only when the caller says it has already been checked.
                ft = new ProduitFicheTech(propo.FournisseurId, propo.Reference, propo.FicheTech) { EstOk = dejaVerifier };
                ContexteDb.FichesTechniques.Add(ft);
            }

            // Déplacer le fichier au bon endroit
            if (ftADeplacer)
            {
                // The file is moved from the Props folder to the final folder before SaveChanges.
                // If the save fails, the file has already been moved.
                FournisseurRep.GestionFichierFt.Move("Props/" + propo.FicheTech, propo.FicheTech);
            }

            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Supprimer une fiche technique
        /// </summary>
        /// <param name="reference">La reference fournisseur</param>
        /// <param name="fournisseurId">Le fournisseur id</param>
        public void SupprimerFicheTechnique(string reference, int fournisseurId)
        {
            // This runs as a batch delete straight in the database. It does not go through the
            // change tracker and does not need SaveChanges.
            ContexteDb.FichesTechniques.Where(x => x.Reference == reference && x.FournisseurId == fournisseurId).Delete();
        }

        /// <summary>
        /// Obtenir une fiche technique
        /// </summary>
        /// <param name="reference">La reference du produit</param>
        /// <param name="fournisseurId">Le fournisseur</param>
        /// <param name="lectureSeule">Si on est en lecture seule</param>
        /// <param name="onlyDispo">Si on veux seulement les disponibles</param>
        /// <returns>La fiche technique</returns>
        public ProduitFicheTech ObtenirFicheTechnique(string reference, int fournisseurId, bool lectureSeule, bool onlyDispo)
        {
            return FournisseurRep.ObtenirFicheTechnique(reference, fournisseurId, lectureSeule, onlyDispo);
        }

        /// <summary>
        /// Obtenir la fiche technique web
        /// </summary>
        /// <param name="tarifReference">La référence du tarif</param>
        /// <param name="tarifFournisseurId">Le fournisseur id du tarif</param>
        /// <param name="cheminGlobal">Le chemin server du FTP</param>
        /// <returns>Le chemin web</returns>
        public string ObtenirCheminWebFicheTechnique(String tarifReference, int tarifFournisseurId, string cheminGlobal)
        {
            return FournisseurRep.ObtenirCheminWebTechnique(tarifReference, tarifFournisseurId, cheminGlobal);
        }

        /// <summary>
        /// Obtenir un taux
        /// </summary>
        /// <param name="fournisseurId">Le fournisseur id</param>
        /// <param name="tauxId">Le taux id</param>
        /// <returns>Le taux pour ce fournisseur</returns>
        public FournisseurTauxValeur ObtenirTaux(int fournisseurId, string tauxId)
        {
            // SingleOrDefault throws if more than one rate value exists for this supplier and rate
            // id, and returns null if there is none.
            return ContexteDb.FournisseurTauxValeurs.SingleOrDefault(x => x.FournisseurId == fournisseurId && x.TauxId == tauxId);
        }

        /// <summary>
        /// Obtenir les fournisseurs disponible pour n'importe quel
        /// établissements
        /// </summary>
        /// <param name="etablissementIds">Les etablissementss</param>
        /// <param name="inclutFournisseurLocal">Si on inclut les fournisseurs locaux</param>
        /// <param name="seulementMercuriale">Si on veux voir seulement les fournisseurs mercuriales</param>
        /// <returns>La liste</returns>
        public List<FournisseurAbstrait> ObtenirFournisseursPour(IEnumerable<int> etablissementIds, bool inclutFournisseurLocal, bool seulementMercuriale)
        {
            // Central suppliers are added first, so if a local supplier has the same id, the
            // central entry is the one kept.
            var liste = new List<FournisseurAbstrait>();

            // D'abord mettre tous les fournisseurs centraux
            liste.AddRange(ObtenirFournisseurs(false, true, true, seulementMercuriale, false));

            // Puis mettre tous les fournisseurs par établissements s'ils sont distincts
            if (inclutFournisseurLocal)
            {
                // Each establishment's local suppliers are added only if their id is not already
                // in the list, so a supplier shared by several establishments appears once.
                foreach (var etablissementId in etablissementIds)
                {
                    foreach (var fournisseurLocal in ObtenirFournisseurLocaux(etablissementId, true, true))
                    {
                        if (liste.All(x => x.FournisseurId != fournisseurLocal.FournisseurId))
                        {
                            liste.Add(fournisseurLocal);
                        }
                    }
                }
            }

            return liste;
        }

        /// <summary>
        /// Obtenir les tarifs courants hors gamme pour un fournisseur
        /// </summary>
        /// <param name="fournisseurId">Le fournisseur id</param>
        /// <param name="familleId">La famille id</param>
        /// <param name="lectureSeule">Si on est en lecture seule</param>
        /// <returns>La liste</returns>
        public List<Tarif> ObtenirTarifsCourantHorsGammePour(int fournisseurId, int familleId, bool lectureSeule)
        {
            // A single family list entry of -1 is what selects the out-of-range tariffs.
            return ObtenirTarifsCourantPour(fournisseurId, familleId, new List<int> { -1 }, lectureSeule);
        }
    }
}
