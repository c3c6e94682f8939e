/*
 * Keeps, per supplier depot, a table of product rows keyed by depot, product, supplier and old
 * reference, where a blank new reference marks the product as excluded and a non-blank one marks a
 * reference replacement. The write methods create or update such a row and commit it at once with
 * SaveChanges. The read methods first resolve the depots that apply, either those configured for
 * an establishment or the supplier's delivering depots, then filter the rows for those depots.
 * Exclusions are reduced to what every depot of a supplier shares, and replacements are applied to
 * a tarif's Reference in memory.
 */
using AutoMapper;
using GemBox.Spreadsheet;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MoreLinq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {


        #region ProduitExclusPourDepot

        /// <summary>
        /// Looks up the row for this exact depot, product, supplier and old reference, creating it
        /// if absent. Clearing NouvelleReference turns an existing replacement row into an
        /// exclusion, so calling this twice leaves one row, not two.
        /// </summary>
        public int ExclureProduitPourDepot(int depotId, string produitId, int fournisseurId, string ancienneReference)
        {
            var epd = ContexteDb.ProduitsExclusPourDepots.FirstOrDefault(x => x.DepotFournisseurId == depotId && x.ProduitId == produitId && x.FournisseurId == fournisseurId && x.AncienneReference == ancienneReference);
            if (epd == null)
            {
                epd = new ProduitExclusPourDepot()
                {
                    DepotFournisseurId = depotId,
                    ProduitId = produitId,
                    FournisseurId = fournisseurId,
                    AncienneReference = ancienneReference
                };
                ContexteDb.ProduitsExclusPourDepots.Add(epd);
            }
            epd.NouvelleReference = null;
            ContexteDb.SaveChanges();
            return epd.Id;
        }


        /// <summary>
        /// Builds the row key from the stored tarif's product, supplier and current Reference.
        /// Throws a business exception when the tarif is not found or has no Reference, because the
        /// old reference is part of the key. Passing a blank nouvelleReference produces a row that
        /// the read methods treat as an exclusion.
        /// </summary>
        public int ChangerReferenceProduitPourDepot(int depotId, string tarifId, string nouvelleReference)
        {
            var tarif = ObtenirTarif(tarifId,false,true);
            if (tarif == null)
            {
                throw new IxneRo.Exceptions.Metier.ErreurMetierException("Changement de référence impossible : Tarif introuvable !");
            }
            if (tarif.Reference == null)
            {
                throw new IxneRo.Exceptions.Metier.ErreurMetierException("Changement de référence impossible : Référence absente sur la tarif");
            }
            var epd = ContexteDb.ProduitsExclusPourDepots.FirstOrDefault(x => x.DepotFournisseurId == depotId && x.ProduitId == tarif.ProduitId && x.FournisseurId == tarif.FournisseurId && x.AncienneReference == tarif.Reference);
            if (epd == null)
            {
                epd = new ProduitExclusPourDepot()
                {
                    DepotFournisseurId = depotId,
                    ProduitId = tarif.ProduitId,
                    FournisseurId = tarif.FournisseurId,
                    AncienneReference = tarif.Reference
                };
                ContexteDb.ProduitsExclusPourDepots.Add(epd);
            }
            epd.NouvelleReference = nouvelleReference;
            ContexteDb.SaveChanges();
            return epd.Id;
        }

        /// <summary>
        /// Same create-or-update as the tarif overload, but the caller supplies the key directly,
        /// so no tarif lookup or validation happens.
        /// </summary>
        public int ChangerReferenceProduitPourDepot(int depotId, string produitId, int fournisseurId, string ancienneReference, string nouvelleReference)
        {
            var epd = ContexteDb.ProduitsExclusPourDepots.FirstOrDefault(x => x.DepotFournisseurId == depotId && x.ProduitId == produitId && x.FournisseurId == fournisseurId && x.AncienneReference == ancienneReference);
            if (epd == null)
            {
                epd = new ProduitExclusPourDepot()
                {
                    DepotFournisseurId = depotId,
                    ProduitId = produitId,
                    FournisseurId = fournisseurId,
                    AncienneReference = ancienneReference
                };
                ContexteDb.ProduitsExclusPourDepots.Add(epd);
            }
            epd.NouvelleReference = nouvelleReference;
            ContexteDb.SaveChanges();
            return epd.Id;
        }

        /// <summary>
        /// With an establishment, returns the depots configured for it and this supplier, falling
        /// back to the supplier's delivering depots when none are configured. Without one, it asks
        /// the supplier for its delivering depots using the value 99. The result is sorted by
        /// supplier, then depot.
        /// </summary>
        public List<DepotFournisseur> ObtenirDepotsPour(FournisseurAbstrait fournisseur, int? etablissementId)
        {

            List<DepotFournisseur> depots;
            if (etablissementId != null)
            {
                var etablissement = ContexteDb.Etablissements.FirstOrDefault(x => x.EtablissementId == etablissementId.Value);
                // AsNoTracking keeps these depots out of the change tracker, so editing them has
                // no effect on SaveChanges.
                depots = ContexteDb.EtablissementInfoFournisseurs
                    .Include(x => x.DepotFournisseur)
                    .AsNoTracking()
                    .Where(x => x.EtablissementId == etablissement.EtablissementId && x.FournisseurId == fournisseur.FournisseurId && x.DepotFournisseurId != null)
                    .Select(x => x.DepotFournisseur)
                    .ToList();

                if (!depots.Any())
                {
                    depots.AddRange(fournisseur.ObtenirDepotsLivrant(etablissement));
                }
            }
            else
            {
                depots = fournisseur.ObtenirDepotsLivrant(99);
            }
            return depots.OrderBy(x => x.FournisseurId).ThenBy(x => x.DepotFournisseurId).ToList();
        }
        /// <summary>
        /// Handles several suppliers in one query. Suppliers that have at least one configured
        /// depot for the establishment use only those. The others fall back to their delivering
        /// depots. Without an establishment it returns every stored depot of the listed suppliers,
        /// which is not the same source the single-supplier overload uses.
        /// </summary>
        public List<DepotFournisseur> ObtenirDepotsPour(List<FournisseurAbstrait> fournisseurs, int? etablissementId)
        {
            var fournisseursIds = fournisseurs.Select(x => x.FournisseurId).ToArray();
            List<DepotFournisseur> depots;
            if (etablissementId != null)
            {
                var etablissement = ContexteDb.Etablissements.SingleOrDefault(x => x.EtablissementId == etablissementId);
                depots = ContexteDb.EtablissementInfoFournisseurs
                    .Include(x => x.DepotFournisseur)
                    .AsNoTracking()
                    .Where(x => x.EtablissementId == etablissementId && x.DepotFournisseurId != null && fournisseursIds.Contains(x.FournisseurId))
                    .Select(x => x.DepotFournisseur)
                    .ToList();
                // Reuses fournisseursIds to hold only the suppliers that got configured depots, so
                // the next line can pick out the suppliers that still need the fallback.
                fournisseursIds = depots.Select(x => x.FournisseurId).Distinct().ToArray();

                depots.AddRange(fournisseurs.Where(x => !fournisseursIds.Contains(x.FournisseurId)).SelectMany(x => x.ObtenirDepotsLivrant(etablissement)));
            }
            else
            {
                depots = ContexteDb.DepotFournisseurs
                    .AsNoTracking()
                    .Where(x => fournisseursIds.Contains( x.FournisseurId ) )
                    .ToList();
            }
            return depots.OrderBy(x => x.FournisseurId).ThenBy(x => x.DepotFournisseurId).ToList();
        }

        /// <summary>
        /// Shared base query for the exclusion table. In read-only mode, AsNoTracking means
        /// returned rows cannot be modified and saved through this context.
        /// </summary>
        IQueryable<ProduitExclusPourDepot> ObtenirProduitsExclusPour(bool lectureSeule)
        {
            var query = ContexteDb.ProduitsExclusPourDepots as IQueryable<ProduitExclusPourDepot>;
            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }
            return query;
        }

        /// <summary>
        /// The depot ids are copied to an array so that Contains can be translated to a SQL IN
        /// list. An empty depot list yields no rows.
        /// </summary>
        public IQueryable<ProduitExclusPourDepot> ObtenirProduitsExclusPour(List<DepotFournisseur> depots, bool lectureSeule)
        {
            var depotsIds = depots.Select(x => x.DepotFournisseurId).ToArray();
            return ObtenirProduitsExclusPour(lectureSeule).Where(x => depotsIds.Contains(x.DepotFournisseurId));
        }

        IQueryable<ProduitExclusPourDepot> ObtenirProduitsExclusPour(FournisseurAbstrait fournisseur, int? etablissementId, bool lectureSeule)
        {
            var depots = ObtenirDepotsPour(fournisseur, etablissementId);
            return ObtenirProduitsExclusPour(depots, lectureSeule);
        }

        /// <summary>
        /// Keeps only exclusion rows, meaning those with a null or blank new reference, and leaves
        /// out replacement rows.
        /// </summary>
        IQueryable<ProduitExclusPourDepot> ObtenirTarifsExclusPour( List<DepotFournisseur> depots, bool lectureSeule)
        {
            var epds = ObtenirProduitsExclusPour(depots, lectureSeule).Where(x=>x.NouvelleReference == null || x.NouvelleReference.Trim() == "");
            return epds;
        }

        IQueryable<ProduitExclusPourDepot> ObtenirTarifsExclusPour(FournisseurAbstrait fournisseur, int? etablissementId, bool lectureSeule)
        {
            var depots = ObtenirDepotsPour(fournisseur, etablissementId);
            return ObtenirTarifsExclusPour(depots, lectureSeule);
        }

        public List<Tuple<string, int, string>> ObtenirTarifsExclusPour(FournisseurAbstrait fournisseur, int? etablissementId)
        {
            var depots = ObtenirDepotsPour(fournisseur, etablissementId);
            return ObtenirTarifsExclusPour(depots);
        }

        public List<Tuple<string, int, string>> ObtenirTarifsExclusPour(List<FournisseurAbstrait> fournisseurs, int? etablissementId)
        {
            var depots = ObtenirDepotsPour(fournisseurs, etablissementId);
            return ObtenirTarifsExclusPour(depots);
        }

        public List<Tuple<string, int, string>> ObtenirTarifsExclusPour(List<DepotFournisseur> depots)
        {
            // Loads the exclusion rows for all depots untracked, then reduces them per supplier in
            // memory.
            return ObtenirTarifsExclusPour(depots, ObtenirTarifsExclusPour(depots, true).ToList());
        }

        /// <summary>
        /// For each supplier, a product counts as excluded only if every one of that supplier's
        /// depots in the list excludes it. For example, suppose supplier 3 has depots 5 and 7.
        /// Depot 5 excludes (P1,3,R1) and (P2,3,R2), while depot 7 excludes only (P1,3,R1). The
        /// result is then just (P1,3,R1).
        /// </summary>
        public List<Tuple<string, int, string>> ObtenirTarifsExclusPour(List<DepotFournisseur> depots, List<ProduitExclusPourDepot> tarifsAControler)
        {
            List<Tuple<string, int, string>> resultat = new List<Tuple<string, int, string>>();

            // Filters again here because callers may pass rows that include replacements.
            var tarifs = tarifsAControler.Where(x => string.IsNullOrWhiteSpace(x.NouvelleReference)).ToList();

            var fourniseurs = depots.Select(x => x.FournisseurId).Distinct();
            foreach (var fournisseur in fourniseurs)
            {
                // Always has at least one entry, since the supplier ids come from these same
                // depots.
                var depotsFournisseursIds = depots.Where(x => x.FournisseurId == fournisseur).Select(x => x.DepotFournisseurId).ToArray();
                // Starts from the first depot's exclusions. If that depot excludes nothing, the
                // supplier contributes nothing, whatever its other depots hold.
                var exclusif = tarifs.Where(x => x.DepotFournisseurId == depotsFournisseursIds[0]).Select(x => new Tuple<string, int, string>(x.ProduitId, x.FournisseurId, x.AncienneReference)).ToList();
                if (exclusif.Any())
                {
                    for (int i = 1; i < depotsFournisseursIds.Length; i++)
                    {
                        var exclusifSurDepot = tarifs.Where(x => x.DepotFournisseurId == depotsFournisseursIds[i]).Select(x => new Tuple<string, int, string>(x.ProduitId, x.FournisseurId, x.AncienneReference)).ToList();
                        // Tuples compare by value, so Except removes matching products. enCommun
                        // holds the products that the current depot does not exclude, and Except
                        // also drops duplicates.
                        var enCommun = exclusif.Except(exclusifSurDepot.ToList());
                        if (enCommun.Any())
                        {
                            // Removing them keeps exclusif equal to the intersection of the depots
                            // checked so far.
                            exclusif = exclusif.Except(enCommun.ToList()).ToList();
                        }
                    }
                    if (exclusif.Any())
                    {
                        resultat.AddRange(exclusif);
                    }
                }
            }
            return resultat;
        }

        /// <summary>
        /// Resolves the depots and recomputes the full exclusion list on every call. It then
        /// matches on product, supplier and the tarif's current Reference.
        /// </summary>
        public bool TarifEstExclus(Tarif tarif, int? etablissementId)
        {
            var exclus = ObtenirTarifsExclusPour(tarif.Fournisseur, etablissementId);
            return exclus.FirstOrDefault(x => x.Item1 == tarif.ProduitId && x.Item2 == tarif.FournisseurId && x.Item3 == tarif.Reference) != null;
        }
        /// <summary>
        /// Takes already-resolved depots, which skips depot resolution when checking many tarifs
        /// against the same set.
        /// </summary>
        public bool TarifEstExclus(Tarif tarif, List<DepotFournisseur> depots)
        {
            var exclus = ObtenirTarifsExclusPour(depots);
            return exclus.FirstOrDefault(x => x.Item1 == tarif.ProduitId && x.Item2 == tarif.FournisseurId && x.Item3 == tarif.Reference) != null;
        }

        /// <summary>
        /// Returns null for a null tarif or when no replacement matches. The supplier is wrapped in
        /// a list so that the multi-supplier depot resolution is used. Item4 of the matching tuple
        /// is the replacement reference.
        /// </summary>
        public string ObtenirNouvelleReferencePour(Tarif tarif, int? idEtablissement)
        {
            if (tarif == null)
            {
                return null;
            }
            var fourns = new List<FournisseurAbstrait>();
            fourns.Add(tarif.Fournisseur);
            var equiv = ObtenirNouvellesReferencesParTarifPour(fourns, idEtablissement).FirstOrDefault(x => x.Item1 == tarif.ProduitId && x.Item2 == tarif.FournisseurId && x.Item3 == tarif.Reference);
            return equiv?.Item4;
        }
        /// <summary>
        /// Rewrites tarif.Reference in memory only and returns whether it did. Nothing is saved
        /// here.
        /// </summary>
        public bool RenseignerReferenceDepot(Tarif tarif, int? idEtablissement)
        {
            var nouvelleReference = ObtenirNouvelleReferencePour(tarif, idEtablissement);
            if (nouvelleReference == null)
            {
                return false;
            }
            tarif.Reference = nouvelleReference;
            return true;
        }
        /// <summary>
        /// Same as the establishment overload, but uses the given depots and returns false for a
        /// null tarif.
        /// </summary>
        public bool RenseignerReferenceDepot(Tarif tarif, List<DepotFournisseur> depots)
        {
            if (tarif == null)
            {
                return false;
            }
            // Matching uses the tarif's current Reference, so a tarif that has already been
            // rewritten will not match its old row again.
            var equiv = ObtenirNouvellesReferencesParTarifPour(depots).FirstOrDefault(x => x.Item1 == tarif.ProduitId && x.Item2 == tarif.FournisseurId && x.Item3 == tarif.Reference);

            if (equiv == null)
            {
                return false;
            }
            tarif.Reference = equiv.Item4;
            return true;
        }


        /// <summary>
        /// The complement of the exclusion filter: only rows that have a non-blank new reference.
        /// </summary>
        public IQueryable<ProduitExclusPourDepot> ObtenirNouvellesReferencesPour(List<DepotFournisseur> depots, bool lectureSeule)
        {
            return ObtenirProduitsExclusPour(depots, lectureSeule).Where(x => x.NouvelleReference != null && x.NouvelleReference.Trim() != "");
        }
        public IQueryable<ProduitExclusPourDepot> ObtenirNouvellesReferencesPour(FournisseurAbstrait fournisseur, int? etablissementId, bool lectureSeule)
        {
            var depots = ObtenirDepotsPour(fournisseur, etablissementId);
            return ObtenirNouvellesReferencesPour(depots, lectureSeule);
        }

        /// <summary>
        /// Resolves the depots for all the given suppliers at once, then delegates the per-tarif
        /// mapping to the depot-based overload.
        /// </summary>
        public List<Tuple<string, int, string, string>> ObtenirNouvellesReferencesParTarifPour(List<FournisseurAbstrait> fournisseurs, int? etablissementId)
        {
            var depots = ObtenirDepotsPour(fournisseurs, etablissementId);
            return ObtenirNouvellesReferencesParTarifPour(depots);
        }


        #endregion

    }
}
