/*
 * Reads suppliers and their tariffs through the repository's Entity Framework context, either
 * straight from the database or, when an establishment id is given, through ObtenirTarifs. That
 * path chains ObtenirDepotsPour, ObtenirProduitsExclusPour, ObtenirTarifsExclusPour and
 * ObtenirNouvellesReferencesParTarifPour, then drops excluded tariffs and rewrites replaced
 * references in memory. Most queries use AsNoTracking, so edits made to returned tariffs, such as
 * a swapped Reference or a marker Designation, are not tracked by the context. Date filters treat
 * a null DateDebut or DateFin as an open bound.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MoreLinq;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        /// <summary>
        /// Builds a supplier query with depots eagerly loaded, where each true flag adds one more
        /// filter or include, so the flags combine as AND conditions.
        /// </summary>
        public IQueryable<FournisseurAbstrait> ObtenirStandardsAbstrait(bool actifSeulement, bool avecTaux, bool lectureSeule, bool mercuComparative, bool speciaux)
        {
            var fourn = ContexteDb.Fournisseurs.OfType<FournisseurAbstrait>().Include(x => x.DepotFournisseurs);
            if (lectureSeule)
            {
                fourn = fourn.AsNoTracking();
            }
            if (avecTaux)
            {
                fourn = fourn.Include(x => x.Taux);
            }
            if (actifSeulement)
            {
                fourn = fourn.Where(x => x.Actif == true);
            }
            if (mercuComparative)
            {
                fourn = fourn.Where(x => x.AMercurialeComparative == true);
            }
            if (speciaux)
            {
                fourn = fourn.Where(x => x.ASpeciaux == true);
            }
            // Ordering is applied after all filters, so every variant returned is sorted by
            // RaisonSociale.
            fourn = fourn.OrderBy(x => x.RaisonSociale);
            if (avecTaux)
            {
                // Enumerating here runs the query, and each loaded supplier has its rates sorted
                // by TauxId with ordinal comparison, so for example "B" sorts before "a".
                foreach (var fournisseurAbstrait in fourn)
                {
                    fournisseurAbstrait.Taux.Sort((x, y) => string.Compare(x.TauxId, y.TauxId, StringComparison.Ordinal));
                }
            }
            if (actifSeulement)
            {
                // The result is materialized into a list first, so removing inactive depots
                // changes the very objects handed back; any LINQ the caller adds afterwards runs
                // in memory, not in SQL.
                fourn = fourn.ToList().AsQueryable();
                foreach (var fournisseurAbstrait in fourn)
                {
                    fournisseurAbstrait.DepotFournisseurs.RemoveAll(x => !x.Actif);

                }

            }


            return fourn;

        }

        /// <summary>
        /// Loads one tariff with its supplier, the supplier's depots and rates, and optionally the
        /// product; returns null when no tariff has that id.
        /// </summary>
        public Tarif ObtenirTarif(string idTarif, bool avecProduit, bool deconnecte)
        {
            var tarifs = ContexteDb.Tarifs.Include(a => a.Fournisseur)
                .Include(a => a.Fournisseur.DepotFournisseurs)
                .Include(a => a.Fournisseur.Taux);

            if (avecProduit)
            {
                tarifs = tarifs.Include(a => a.Produit);

            }

            if (deconnecte)
            {
                tarifs = tarifs.AsNoTracking();

            }

            return tarifs.FirstOrDefault(x => x.Id == idTarif);

        }

        /// <summary>
        /// Reads only the tariff row itself, with no navigation properties included.
        /// </summary>
        public Tarif ObtenirTarifPur(string idTarif, bool lectureSeule)
        {
            var tarifs = ContexteDb.Tarifs.Where(x => x.Id == idTarif);
            if (lectureSeule)
            {
                tarifs = tarifs.AsNoTracking();
            }
            return tarifs.FirstOrDefault();
        }

        /// <summary>
        /// The tariff is loaded untracked, so the replacement Reference written below is not
        /// tracked by the context; idTarif must match an existing tariff, since its supplier is
        /// read at once.
        /// </summary>
        public Tarif ObtenirTarif(string idTarif, int? etablissementId)
        {
            var tarif = ObtenirTarif(idTarif, false, true);
            var listeDepots = ObtenirDepotsPour(tarif.Fournisseur, etablissementId);
            // Keeps only the depot exclusions for this tariff's product and supplier whose old
            // reference equals the tariff's reference.
            var produitsExclus = ObtenirProduitsExclusPour(
                    listeDepots, true)
                .Where(x =>
                    x.ProduitId == tarif.ProduitId && x.FournisseurId == tarif.FournisseurId &&
                    x.AncienneReference == tarif.Reference).ToList();
            var tarifsExclus = ObtenirTarifsExclusPour(listeDepots, produitsExclus);
            // A tariff excluded for the establishment's depots yields null rather than the tariff.
            if (tarifsExclus.Any())
            {
                return null;
            }

            var nouvellesReferences = ObtenirNouvellesReferencesParTarifPour(listeDepots, produitsExclus);
            // Only the first replacement is applied; Item4 carries the new reference.
            var remplacement = nouvellesReferences.FirstOrDefault();
            if (remplacement != null)
            {
                tarif.Reference = remplacement.Item4;
            }

            return tarif;
        }

        /// <summary>
        /// Returns a supplier's tariffs as seen by an establishment: exclusions for its depots
        /// remove tariffs and replacements rename references, all on untracked copies.
        /// </summary>
        public List<Tarif> ObtenirTarifs(FournisseurAbstrait fournisseur, int? etablissementId)
        {
            var listeDepots = ObtenirDepotsPour(fournisseur, etablissementId);
            var produitsExclus = ObtenirProduitsExclusPour(listeDepots, true).ToList();
            var tarifsExclus = ObtenirTarifsExclusPour(listeDepots, produitsExclus);
            var nouvellesReferences = ObtenirNouvellesReferencesParTarifPour(listeDepots, produitsExclus);
            // A tariff is dropped when its ProduitId, FournisseurId and Reference equal Item1,
            // Item2 and Item3 of an exclusion tuple.
            var tarifs = ContexteDb.Tarifs
                .Include(a => a.Fournisseur)
                .Include(a => a.Fournisseur.Taux)
                .AsNoTracking()
                .Where(x => x.FournisseurId == fournisseur.FournisseurId)
                .Where(x => !tarifsExclus.Any(y => (x.ProduitId == y.Item1 && x.FournisseurId == y.Item2 && x.Reference == y.Item3)))
                .ToList();
            foreach (var nouvelleReference in nouvellesReferences)
            {
                // Each replacement must match exactly one kept tariff by product, supplier and old
                // reference: two matches make SingleOrDefault throw, and none leaves leTarif null
                // before the assignment.
                var leTarif = tarifs.SingleOrDefault((x) => x.ProduitId == nouvelleReference.Item1 &&
                    x.FournisseurId == nouvelleReference.Item2 && x.Reference == nouvelleReference.Item3);
                leTarif.Reference = nouvelleReference.Item4;
            }

            return tarifs;
        }

        /// <summary>
        /// Returns the first untracked tariff with this reference and supplier, with no date or
        /// type filter.
        /// </summary>
        public Tarif ObtenirTarifParReference(string reference, int fournisseurId)
        {
            return ContexteDb.Tarifs
                .Include(a => a.Fournisseur)
                .Include(a => a.Fournisseur.Taux)
                .AsNoTracking()
                .FirstOrDefault(x => x.Reference == reference && x.FournisseurId == fournisseurId);
        }

        /// <summary>
        /// Retourne le tarif correspondant (fournisseurId, reference)
        /// En fournissant le MercurialeUser, on peut obtenir le prix en prenant en compte le coefficient / diviseur
        /// Pour les entrées dépôt on lui fournit pas de MercurialeUser (null)
        /// </summary>
        /// <param name="fournisseurId">le fournisseur</param>
        /// <param name="reference">la reférence</param>
        /// <param name="mercurialeUser">null pour les entrées dépôt</param>
        /// <param name="dateValidite">date du tarif retourné</param>
        /// <returns></returns>
        public Tarif ObtenirTarifParReference(int fournisseurId, string reference, string mercurialeUser, DateTime dateValidite)
        {
            // Starts from the query built by ObtenirRequeteTarifPour for this reference and date,
            // narrowed to this supplier's supplier-type tariffs.
            var tarif = ObtenirRequeteTarifPour(null, reference, dateValidite, false, true)
                .Include(x => x.Produit)
                .Where(x => x.FournisseurId == fournisseurId && x.TypeTarif == ETypeTarif.Fournisseur)
                .AsNoTracking()
                .ToList();

            // With several candidates, tariffs whose product is inactive, or is a Produit whose
            // DateDebut to DateFin range excludes dateValidite, are marked "DESTROY"; for example,
            // of two candidates where one product ended before dateValidite, one remains.
            if (tarif.Count > 1)
            {
                foreach (var t in tarif)
                {
                    if (t.Produit.Actif == false)
                    {
                        t.Designation = "DESTROY";
                    }
                    else
                    {
                        var produitLourd = t.Produit as Produit;
                        if (produitLourd != null)
                            if (produitLourd.DateDebut > dateValidite || produitLourd.DateFin < dateValidite)
                            {
                                t.Designation = "DESTROY";
                            }
                    }
                }

            }

            // The marker lives only on untracked copies, and removing every marked tariff also
            // removes a lone candidate whose Designation already reads "DESTROY".
            tarif.RemoveAll(x => x.Designation == "DESTROY");

            // No survivor gives null; more than one survivor makes SingleOrDefault throw.
            var tarifCandidat = tarif.SingleOrDefault();

            TarifHelper.CalculerPrixPour(tarifCandidat, mercurialeUser);

            return tarifCandidat;
        }

        /// <summary>
        /// Retourne le tarif correspondant (fournisseurId, reference)
        /// En fournissant le MercurialeUser, on peut obtenir le prix en prenant en compte le coefficient / diviseur
        /// Pour les entrées dépôt on lui fournit pas de MercurialeUser (null)
        /// </summary>
        /// <param name="fournisseurId">le fournisseur</param>
        /// <param name="reference">la reférence</param>
        /// <param name="etablissementId">si on est pour le depot</param>
        /// <param name="mercurialeUser">null pour les entrées dépôt</param>
        /// <param name="dateValidite">date du tarif retourné</param>
        /// <returns></returns>
        public Tarif ObtenirTarifParReference(int fournisseurId, string reference, int? etablissementId,
            string mercurialeUser, DateTime dateValidite)
        {
            // Goes through the establishment-aware list, then takes the first supplier-type tariff
            // of an active supplier valid on the day of dateValidite; time is stripped, so a
            // tariff whose DateFin is that day still matches.
            var tarifCandidat = ObtenirTarifs(ObtenirTous().AsNoTracking().FirstOrDefault(x => x.FournisseurId == fournisseurId), etablissementId)
                .FirstOrDefault(x => x.Reference == reference
                && x.TypeTarif == ETypeTarif.Fournisseur
                && (x.DateDebut == null || x.DateDebut <= dateValidite.Date) && (x.DateFin == null || x.DateFin >= dateValidite.Date) && x.Fournisseur.Actif);

            TarifHelper.CalculerPrixPour(tarifCandidat, mercurialeUser);
            return tarifCandidat;
        }

        public Tarif ObtenirTarifActifParReference(string reference, int fournisseurId, DateTime? dateValidite, bool lectureSeule)
        {
            // DateTimeOffset.Now.Date gives today's local date with no time part.
            var date = dateValidite == null ? DateTimeOffset.Now.Date : dateValidite.GetValueOrDefault().Date;
            var tarifs = ContexteDb.Tarifs.Include(a => a.Fournisseur)
                .Include(a => a.Fournisseur.Taux);
            if (lectureSeule)
            {
                tarifs = tarifs.AsNoTracking();
            }
            // This one is translated to SQL. A null DateDebut or DateFin is open-ended.
            return tarifs.FirstOrDefault(x => x.Reference == reference && x.FournisseurId == fournisseurId
                                                                                   && (x.DateDebut == null || x.DateDebut <= date)
                                                                                   && (x.DateFin == null || x.DateFin >= date));
        }

        public Tarif ObtenirTarifActifParReference(string reference, int fournisseurId, int? etablissementId, DateTime? dateValidite)
        {
            // With no date given, today's local date is used. The filter runs in memory, where a
            // null bound is open-ended.
            var date = dateValidite == null ? DateTimeOffset.Now.Date : dateValidite.Value.Date;

            // Unlike the overload above, this match does not require a supplier-type tariff or an
            // active supplier.
            return ObtenirTarifs(ObtenirTous().AsNoTracking().FirstOrDefault(x => x.FournisseurId == fournisseurId), etablissementId)
                .FirstOrDefault(x => x.Reference == reference
                && (x.DateDebut == null || x.DateDebut <= date)
                && (x.DateFin == null || x.DateFin >= date));
        }

        /// <summary>
        /// Filters by family and date, then orders by product; with no date, every period of a
        /// product is returned, ordered by DateFin.
        /// </summary>
        private List<Tarif> ObtenirTarifPourFamille(IQueryable<Tarif> requeteTarifs, int? familleId, int fournisseurId, DateTime? date)
        {
            if (familleId != null)
                requeteTarifs = requeteTarifs.Where(p => p.Produit.FamilleId == familleId);
            // Here the bounds are compared with date as given, including any time part, unlike the
            // overloads that take .Date.
            if (date != null)
                requeteTarifs = requeteTarifs.Where(t => (t.DateDebut == null || t.DateDebut <= date) && (t.DateFin == null || date <= t.DateFin));

            if (date == null)
            {
                return requeteTarifs.OrderBy(a => a.ProduitId).ThenBy(a => a.DateFin).ToList();
            }
            var resultat = requeteTarifs.OrderBy(a => a.ProduitId).ToList();
            // With a date, a tariff id appearing twice in the result throws, and the message names
            // the family, supplier and day.
            if (resultat.DistinctBy(x => x.Id).Count() != resultat.Count)
            {
                throw new InvalidOperationException(
                    $"tarifs non uniques dans la famille {familleId}/{fournisseurId}/{date:yyyy-MM-dd}");
            }
            return resultat;
        }

        /// <summary>
        /// Database path: untracked tariffs of one supplier with supplier and rates included,
        /// filtered by the shared helper.
        /// </summary>
        public List<Tarif> ObtenirTarifPourFamille(int? familleId, int fournisseurId, DateTime? date)
        {
            var requeteTarifs = ContexteDb.Tarifs.AsNoTracking()
                .Include(a => a.Fournisseur)
                .Include(a => a.Fournisseur.Taux);

            requeteTarifs = requeteTarifs
                .Where(p => p.FournisseurId == fournisseurId);

            return ObtenirTarifPourFamille(requeteTarifs, familleId, fournisseurId, date);

        }

        /// <summary>
        /// Establishment path: exclusions and reference replacements are applied first, and family
        /// and date filtering then run in memory over that list.
        /// </summary>
        public List<Tarif> ObtenirTarifPourFamille(int? familleId, int fournisseurId, int? etablissementId, DateTime? date)
        {
            var requeteTarifs =
                ObtenirTarifs(ObtenirTous().AsNoTracking().FirstOrDefault(x => x.FournisseurId == fournisseurId), etablissementId).AsQueryable();

            return ObtenirTarifPourFamille(requeteTarifs, familleId, fournisseurId, date);

        }

        /// <summary>
        /// Obtient un query de fournisseurs abstraits (tous les types)
        /// </summary>
        /// <returns>les fournisseurs de tous les types</returns>
        public IQueryable<FournisseurAbstrait> ObtenirTous()
        {
            // Returns suppliers of every type sorted by RaisonSociale; the overloads above add
            // AsNoTracking and pick one by FournisseurId.
            return (from fournisseur in ContexteDb.Fournisseurs
                    orderby fournisseur.RaisonSociale
                    select fournisseur);
        }
    }
}
