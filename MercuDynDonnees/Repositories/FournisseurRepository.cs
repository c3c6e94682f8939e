/*
 * Reads and writes suppliers and their prices through an Entity Framework context.
 * AjouterOuModifierTarifs checks the incoming prices and then, in one database transaction, can
 * hard-delete existing rows, closes the prices marked deleted, adds or updates the rest with
 * batched saves, and commits. The read methods find local suppliers through the establishment
 * assignment table, and ObtenirMinimums merges them with the other suppliers, sorted by company
 * name.
 */
using IxneRo.Infrastructure;
using Dapper;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Vues;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        public readonly IGestionFichierFt GestionFichierFt;


        public FournisseurRepository(MercuDynContexte contexteDb, IGestionFichierFt gestionFichierFt) : base(contexteDb)
        {
            GestionFichierFt = gestionFichierFt;
        }


        /// <summary>
        /// eventUnTraite may be null; otherwise it fires once per closed price and once per added
        /// or updated price. batchSize sets how many counted changes may build up between
        /// intermediate saves.
        /// </summary>
        public ResultatOperation AjouterOuModifierTarifs(IEnumerable<Tarif> tarifs, System.Action eventUnTraite, bool historisationManuelle, bool ignorerValiditeDate, bool effacerDejaPresent, int batchSize = 300)
        {
            ResultatOperation resultat;
            // Materialised once because the list is walked several times below.
            List<Tarif> tarifsRecuperes = tarifs.ToList();
            // Checks run before the transaction opens; client-type prices and deleted prices are
            // skipped.
            foreach (Tarif tarif in tarifsRecuperes.Where(x => !x.Deleted && x.TypeTarif != ETypeTarif.Cient))
            {
                tarif.VerifierValiditeTarifPourMaJ(ignorerValiditeDate);
            }
            int jeuCount = 0;
            using (var transaction = ContexteDb.Database.BeginTransaction())
            {
                if (effacerDejaPresent)
                {
                    foreach (var groupeFou in tarifsRecuperes.GroupBy(x => x.FournisseurId))
                    {
                        // Single requires every price of a supplier group, deleted and client-type
                        // ones included, to share exactly one start date; otherwise it throws, as
                        // does Value on a null date.
                        var dateDebut = groupeFou.Select(x => x.DateDebut).Distinct().Single().Value;
                        jeuCount = jeuCount + EffacerTarifEnDur(groupeFou.Key, groupeFou.Select(x => x.ProduitId).ToList(), dateDebut);
                    }
                }
                // Deleted client-type prices are neither closed nor added.
                List<Tarif> tarifsClotures = tarifsRecuperes.Where(x => x.TypeTarif != ETypeTarif.Cient).ToList().Where(x => x.Deleted).ToList();
                resultat = new ResultatOperation();
                resultat.Suppressions += jeuCount;

                int cpt = 0;
                //on clôture en premier tous les tarifs supprimés via la liste pour ne pas ne pas avoir de conflit à l'ajout
                foreach (Tarif tarifCloture in tarifsClotures)
                {
                    CloturerTarif(tarifCloture, historisationManuelle);
                    if (eventUnTraite != null)
                    {
                        eventUnTraite();
                    }
                }
                // puis on ajoute ou modifie les tarifs non supprimés
                foreach (var tarif in tarifsRecuperes.Where(x => !x.Deleted))
                {
                    AjouterOuModifierTarif(tarif, historisationManuelle ? TypeSauvegardeDonnees.HistorisationManuelle : TypeSauvegardeDonnees.Normal , resultat, ignorerValiditeDate);
                    if (eventUnTraite != null)
                    {
                        eventUnTraite();
                    }
                    // With batchSize 300, the first intermediate save happens once resultat.Compte
                    // reaches 301, cpt moves to 301, and the next save comes at 602.
                    if (resultat.Compte - cpt > batchSize)
                    {
                        ContexteDb.SauverChangement(historisationManuelle);
                        cpt = resultat.Compte;
                    }
                }
                // Saves whatever the last batch left. If anything throws before Commit, the
                // transaction is disposed uncommitted and the earlier batch saves are rolled back
                // with it.
                ContexteDb.SauverChangement(historisationManuelle);
                if (historisationManuelle)
                {
                    ContexteDb.SauverLogDetails();
                }
                transaction.Commit();
            }
            return resultat;
        }
        public IOrderedEnumerable<FournisseurMinimum> ObtenirMinimums(int? etabId, bool actifSeulement)
        {
            var lstFou = new List<FournisseurMinimum>();
            // A null, zero or negative etabId skips local suppliers entirely.
            if (etabId.HasValue && etabId.Value > 0)
            {
                foreach (var fou in ObtenirFournisseursLocaux(etabId.Value, actifSeulement, true))
                {
                    lstFou.Add(new FournisseurMinimum(fou));
                }
            }
            var f = ContexteDb.Fournisseurs.OfType<Fournisseur>().AsNoTracking();
            if(actifSeulement)
            {
                f = f.Where(x => x.Actif);
            }
            foreach (var fou in f)
            {
                lstFou.Add(new FournisseurMinimum(fou));
            }
            // Sorting happens in memory over both lists combined.
            return lstFou.OrderBy(x => x.RaisonSociale);
        }
        public FournisseurMinimum ObtenirMinimum(int fournisseurId, bool lectureSeule)
        {
            var query = ContexteDb.Fournisseurs.Where(x => x.FournisseurId == fournisseurId);
            if (lectureSeule)
            {
                query = query.AsNoTracking();
            }
            // An unknown id makes SingleOrDefault return null, and that null goes to the
            // constructor.
            return new FournisseurMinimum(query.SingleOrDefault());
        }

        public IQueryable<FournisseurLocal> ObtenirFournisseursLocaux(int etabId, bool actifSeulement, bool lectureSeule)
        {
            // ids stays a query, so Contains becomes part of the single SQL statement below.
            var ids = ContexteDb.FournisseursLocauxAffectes.Where(x => x.EtablissementId == etabId).Select(x => x.FournisseurId);
            var qry = ContexteDb.Fournisseurs.OfType<FournisseurLocal>().Where(x => ids.Contains(x.FournisseurId)).Include(x => x.Taux).Include(x => x.DepotFournisseurs);
            if(actifSeulement)
            {
                qry = qry.Where(x => x.Actif);
            }
            if (lectureSeule)
            {
                qry = qry.AsNoTracking();
            }
            // Returned unexecuted; the caller decides when the query runs.
            return qry.OrderBy(x => x.RaisonSociale);
        }
        public IQueryable<FournisseurLocal> ObtenirFournisseursLocauxPourFamille(int etabId, int familleId, bool actifSeulement)
        {
            // Joins the establishment's assignments with the supplier-family links on supplier id,
            // keeping only suppliers linked to familleId.
            var ids = ContexteDb.FournisseursLocauxAffectes
                .Where(x => x.EtablissementId == etabId)
                .Join(ContexteDb.FournisseurRefSurFamilles, a => a.FournisseurId, b => b.FournisseurId, (a, b) => new { Fournisseur = a, FournisseurAffecte = b })
                .Where(x => x.FournisseurAffecte.FamilleId == familleId)
                .Select(x => x.Fournisseur.FournisseurId);
            // Unlike ObtenirFournisseursLocaux, this query is always tracked.
            var qry = ContexteDb.Fournisseurs.OfType<FournisseurLocal>().Where(x => ids.Contains(x.FournisseurId)).Include(x => x.Taux).Include(x => x.DepotFournisseurs);
            if (actifSeulement)
            {
                qry = qry.Where(x => x.Actif);
            }
            return qry.OrderBy(x => x.RaisonSociale);
        }
    }
}
