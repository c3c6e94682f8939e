/*
 * Writes supplier prices (Tarif) and lists the suppliers that deliver to a user or establishment.
 * AjouterOuModifierTarif is the main entry point. It sends Cient prices to the out-of-market
 * upsert and closes deleted prices through CloturerTarif. A price created today is updated in
 * place; otherwise the incoming price is compared with the overlapping prices for the same product
 * and supplier, which are either adjusted or trimmed while AjouterNouveauTarif adds the new
 * record. The TypeSauvegardeDonnees value decides whether ContexteDb is saved at once (Immediate)
 * and whether audit entries are written by hand through GestionHistoriqueTarif
 * (HistorisationManuelle). The supplier lists keep active, non-excluded suppliers whose depots
 * serve a department of the user's active establishments, with "99" acting as a match-all
 * department on either side.
 */
using VELTAVIK_EF.Audit;
using AutoMapper;
using Dapper;
using EntityFramework.Extensions;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Runtime.Caching;
using System.Web;
using MercuDynDonnees.Modeles.Produit;
using TrackerEnabledDbContext.Common.Models;
using GemBox.Spreadsheet;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using BulkWriter;
using BulkWriter.DbHelpers;
using IUtilisateur = MercuDynDonnees.Interfaces.IUtilisateur;
using IxneRo;

namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        /// <summary>
        /// Retourne l'ensemble des tarifs valides à l'instant t pour une famille donnée
        /// </summary>
        public IQueryable<Tarif> ObtenirTarifsValidesPour(int idFamille)
        {            
            // DateTimeOffset.Now is evaluated when the query runs, and both bounds are inclusive,
            // so a price whose DateFin equals now still counts. Only items of hierarchy Produit
            // are returned. The results are untracked, so editing them will not reach the database
            // through SaveChanges.
            return
                (IQueryable<Tarif>)
                    ContexteDb.Tarifs.AsNoTracking()
                        .Include(x => x.Produit)
                        .Where(
                            x =>
                                    x.DateDebut <= DateTimeOffset.Now &&
                                    x.DateFin >= DateTimeOffset.Now &&
                                    x.Produit.FamilleId == idFamille &&
                                    x.Produit.Hierarchie == EHierarchieProduit.Produit);

        }

        //==============================================================
        // Edition - Création
        //==============================================================
        internal string AjouterOuModifierTarif(Tarif t, TypeSauvegardeDonnees typeSauvegarde, ResultatOperation res, bool ignorerValiditeDate = false)
        {

            // Runs before any branch, so every path, the Cient one included, works on the price
            // after IndividualiserRepartitions.
            t.IndividualiserRepartitions();
            
            // Set only by the same-day in-place update; while it stays false, the overlap
            // comparison below runs.
            bool tarifMisAJour = false;

            if (t.TypeTarif == ETypeTarif.Cient)
            {
                // Cient prices skip the date checks, the audit and the res counters, and only
                // Immediate saves them right away.
                return AjouterOuModifierTarifHorsMarche(t, typeSauvegarde == TypeSauvegardeDonnees.Immediate);
            }
            if (t.TypeTarif == ETypeTarif.FournisseurCalcule)
            {
                // FournisseurCalcule prices are never written by this method.
                throw new InvalidOperationException("Ce type de tarif n'est pas modifiable");
            }

            //A partir d'ici on ne gère que les tarifs standard
            if (!t.DateDebut.HasValue)
            {
                throw new ArgumentNullException("Il faut indiquer la date de début");
            }

            //Delete deduit d'une demande d'effacement et demande par l'interface sp_gestion_tarifs
            if (t.Deleted)
            {
                // A deletion does not remove rows: it shortens the preceding price, and null is
                // returned because no id is produced.
                CloturerTarif(t, typeSauvegarde == TypeSauvegardeDonnees.HistorisationManuelle);
              
                return null;
            }

          
            if (!string.IsNullOrEmpty(t.Id))
            {
                //Dans cette version on ne gère que la date de péremption et la repartition
                Tarif tarifTrouve = ObtenirTarifPur(t.Id, false);

                // Only a record whose CreatedAt falls on today's calendar date is overwritten in
                // place; one created yesterday falls through to the comparison path, so its
                // earlier values stay as a separate record.
                if (tarifTrouve.CreatedAt.HasValue && tarifTrouve.CreatedAt.Value.Date == DateTimeOffset.Now.Date)
                {
                    // Passes true here, where the insert paths pass the caller's
                    // ignorerValiditeDate.
                    t.VerifierValiditeTarifPourMaJ(true);
                    res.Modifications++;
                    if (typeSauvegarde == TypeSauvegardeDonnees.HistorisationManuelle)
                    {
                        // The diff is taken against the stored values before RemplirPourModifPar
                        // overwrites them.
                        ContexteDb.AjouterAuditPour(EventType.Modified, typeof(Tarif).FullName, t.Id,t.Compare(tarifTrouve));
                    }
                    tarifTrouve.RemplirPourModifPar(t);
                    // The whole entity is flagged Modified explicitly, so the copied values are
                    // written even if change detection is off.
                    ContexteDb.Entry(tarifTrouve).State = EntityState.Modified;
                    tarifMisAJour = true;
                }

            }
            if (!tarifMisAJour)
            {
                //Si pas Id ou Id difféent alors on ne peut pas récupérer le tarif original
                var tarifs = ObtenirTarifsPourProduitEtFournisseur(t.ProduitId, t.FournisseurId,t.DateDebut.Value, t.DateFin.Value, false).ToList();
                // The list holds the existing prices for this product and supplier over the new
                // price's DateDebut..DateFin range; an empty list means a plain insert with no
                // trimming.
                if (!tarifs.Any())
                {
                    //il n'y a pas de tarifs existants, on peut le sauver tranquillement
                    t.VerifierValiditeTarifPourMaJ(ignorerValiditeDate);
                    AjouterNouveauTarif(t, typeSauvegarde == TypeSauvegardeDonnees.HistorisationManuelle);
                    res.Ajouts++;
                }
                else
                {
                    //Sinon il faut évaluer facilement - si le tarif change plus que la DateFin, alors il faut historiser
                    bool tarifCree = false;
                    // Each overlapping price is handled in turn, so several can be edited or
                    // trimmed in one call, while tarifCree keeps the new record to a single
                    // insert.
                    foreach (var tarifaComparer in tarifs)
                    {
                        //Compatibilité ascendante - anciens fichiers où la répartition n'est pas sauvegardée
                        if (string.IsNullOrWhiteSpace(t.RepartitionUpParUc) && t.UPenPCE == 0 && t.UPenKG == 0 && t.UPenL == 0)
                        {
                            // Backward-compatibility fallback: when the incoming price carries no
                            // split, it takes the split of an existing price with the same
                            // reference, or with both references blank. The values are joined with
                            // ';' in PCE, KG, L order.
                            if (t.Reference == tarifaComparer.Reference || (string.IsNullOrWhiteSpace(t.Reference) && string.IsNullOrWhiteSpace(tarifaComparer.Reference)))
                            {
                                t.RepartitionUpParUc = tarifaComparer.UPenPCE + ";" + tarifaComparer.UPenKG + ";" +tarifaComparer.UPenL;
                                t.UPenPCE = tarifaComparer.UPenPCE;
                                t.UPenKG = tarifaComparer.UPenKG;
                                t.UPenL = tarifaComparer.UPenL;
                            }
                        }

                        // Any result other than AvecRecreation keeps the existing record and edits
                        // it; AvecRecreation trims it and adds a new one.
                        Tarif.QualiteModificationTarif q = t.InchangeParRapportA(tarifaComparer);
                        if (q != Tarif.QualiteModificationTarif.AvecRecreation)
                        {
                            t.VerifierValiditeTarifPourMaJ(true);
                            //Cas d'une prolongation, rallongation etc...
                            if (t.DateFin != tarifaComparer.DateFin)
                            {
                                // The history entry is recorded before the assignment, so it
                                // captures the old end date of the extended or shortened price.
                                GestionHistoriqueTarif("DateFin", typeSauvegarde, tarifaComparer.Id, tarifaComparer.DateFin, t.DateFin);
                                tarifaComparer.DateFin = t.DateFin;
                            }


                            // SansRecreation means the split changed, so the split string is
                            // copied and split again on the stored record.
                            if (q == Tarif.QualiteModificationTarif.SansRecreation)
                            {
                                GestionHistoriqueTarif("RepartitionUpParUc", typeSauvegarde, tarifaComparer.Id, tarifaComparer.RepartitionUpParUc, t.RepartitionUpParUc);
                                tarifaComparer.RepartitionUpParUc = t.RepartitionUpParUc;
                                tarifaComparer.IndividualiserRepartitions();
                            }


                            // The count rises only when the context reports the entry as Modified,
                            // so a pass that changed nothing adds nothing.
                            if (ContexteDb.Entry(tarifaComparer).State == EntityState.Modified)
                            {
                                res.Modifications++;
                            }

                        }
                        else
                        {
                            //ok il faut ajouter le tarif et cloturer l'ancien
                            t.VerifierValiditeTarifPourMaJ(ignorerValiditeDate);

                            // The new record must end after today: a DateFin at today's midnight
                            // throws, and tomorrow passes.
                            if (t.DateFin <= DateTimeOffset.Now.Date)
                            {
                                throw new ArgumentOutOfRangeException("DateFin",
                                    "La date de fin du tarif ne peut pas être inférieure ou égale à la date actuelle");
                            }


                            //le tarif q'on compare ne doit pas en envelopper un autre
                            if (tarifaComparer.DateDebut >= t.DateDebut && tarifaComparer.DateFin <= t.DateFin)
                            {
                                // An existing price lying inside the new range cannot be trimmed:
                                // for example, an existing price running 10–20 with a new one
                                // running 5–25 throws.
                                throw new InvalidOperationException(string.Format("Impossible ajouter un tarif qui englobe un autre ({0} sur {1})",t.IdentifiantPourDebug,t.ProduitId));
                            }

                            if (tarifaComparer.DateDebut == t.DateDebut)
                            {
                                // The same start date is refused, because trimming the existing
                                // price to the day before would leave it ending before it begins.
                                throw new InvalidOperationException(string.Format("On ne peut pas ajouter un tarif qui commence a la même date ({0}  sur {1})", t.IdentifiantPourDebug, t.ProduitId));

                            }
                            

                            // An existing price that starts earlier now ends the day before the
                            // new one (a new start on the 15th gives an end on the 14th).
                            // Otherwise it starts later and is pushed to the day after the new end
                            // (a new end on the 20th gives a start on the 21st).
                            if (tarifaComparer.DateDebut < t.DateDebut)
                            {
                                DateTime jourd = t.DateDebut.Value.AddDays(-1);
                                GestionHistoriqueTarif("DateFin", typeSauvegarde, tarifaComparer.Id, tarifaComparer.DateFin, jourd);
                                tarifaComparer.DateFin = jourd;
                                res.Modifications++;
                                // When the new price has no split and shares the reference, it
                                // inherits the split of the price it cuts.
                                if (string.IsNullOrWhiteSpace(t.RepartitionUpParUc) && t.Reference == tarifaComparer.Reference)
                                {
                                    t.RepartitionUpParUc = tarifaComparer.RepartitionUpParUc;
                                    t.IndividualiserRepartitions();
                                }
                            }
                            else
                            {
                                DateTime jourd = t.DateFin.Value.AddDays(1);
                                GestionHistoriqueTarif("DateDebut", typeSauvegarde, tarifaComparer.Id, tarifaComparer.DateDebut, jourd);
                                tarifaComparer.DateDebut =jourd;
                                res.Modifications++;
                                if (string.IsNullOrWhiteSpace(t.RepartitionUpParUc) && t.Reference == tarifaComparer.Reference)
                                {
                                    t.RepartitionUpParUc = tarifaComparer.RepartitionUpParUc;
                                    t.IndividualiserRepartitions();
                                }
                            }
                            // Several trimmed prices share one insert of the new record.
                            if (!tarifCree)
                            {
                                AjouterNouveauTarif(t, typeSauvegarde == TypeSauvegardeDonnees.HistorisationManuelle);
                                tarifCree = true;
                                res.Ajouts++;
                            }


                        }
                    }
                }
               
            }
            if (t.TypeTarif == ETypeTarif.FournisseurCalcule)
            {
                throw new InvalidOperationException("Ce type de tarif n'est pas modifiable");
            }

            // Other modes leave the changes pending in ContexteDb, so the caller must save them.
            if (typeSauvegarde == TypeSauvegardeDonnees.Immediate)
            {
                ContexteDb.SaveChanges();
            }
            // For a new record this is the id set by AjouterNouveauTarif; when only existing
            // records were edited, it is whatever id the caller passed in.
            return t.Id;
        }

        /// <summary>
        /// Writes a one-field audit entry only in HistorisationManuelle mode; in every other mode
        /// it does nothing.
        /// </summary>
        private void GestionHistoriqueTarif(string nomChamp, TypeSauvegardeDonnees typeSauvegarde, string id, object ancienneValeur,object nouvelleValeur)
        {
            if (typeSauvegarde == TypeSauvegardeDonnees.HistorisationManuelle)
            {
                ContexteDb.AjouterAuditPour(EventType.Modified, typeof(Tarif).FullName, id, new List<ChampModifie> { new ChampModifie(nomChamp,ancienneValeur, nouvelleValeur) });

            }
        }


        private void CloturerTarif(Tarif aEffacer, bool historisationManuelle)
        {
            // Looks for prices of the same product and supplier that end after the deleted price's
            // start. More than one throws, none leaves the data unchanged, and exactly one is cut
            // to end the day before that start (a start on the 10th gives an end on the 9th).
            var tousTarifsFuturs =
                      ObtenirTarifsPourProduitEtFournisseurTerminantApres(aEffacer.ProduitId, aEffacer.FournisseurId,
                          aEffacer.DateDebut.Value, false)
                          .ToList();
            if (tousTarifsFuturs.Count > 1)
            {
                throw new InvalidOperationException(string.Format("Il y a plusieurs tarifs dans le futur({0}",aEffacer.IdentifiantPourDebug));
            }
            var tarifAClot = tousTarifsFuturs.SingleOrDefault();
            //Soit il y a un seul tarif a clotûrer et on clot à la penultième
            if (tarifAClot != null)
            {
                DateTime ptg = aEffacer.DateDebut.Value.AddDays(-1);
                //S'il y a un seul tarif, c'est facile - le mise a jour est juste le remplacement de l'ancienne date
                DonneesAudit da = null;
                if (historisationManuelle)
                {
                    da = new DonneesAudit(tarifAClot.Id, typeof(Tarif).FullName, EventType.Modified);
                    da.ModificationsChamps.Add(new ChampModifie("DateFin", tarifAClot.DateFin, ptg));
                }
                
                tarifAClot.DateFin = ptg;
                // Saves immediately through SauverChangement, with the audit data when there is
                // any, whatever the caller's save mode; zero affected rows raise a DataException.
                var count = ContexteDb.SauverChangement(da);
                if (count == 0)
                {
                    throw new DataException(string.Format("Le tarif {0} {1} / {2} n'a pas été effacé", aEffacer.Id,
                                                      aEffacer.ProduitId, aEffacer.FournisseurId));
                }
            }
            
        }

        /// <summary>
        /// Hard-deletes the supplier's prices for the listed products that start on or after
        /// dateDebut, saves, and returns the number removed; an empty list removes nothing and
        /// returns 0.
        /// </summary>
        private int EffacerTarifEnDur(int fournisseurId, List<string> produitIds, DateTime dateDebut)
        {
            var tarifs =
                ContexteDb.Tarifs.Where(x => produitIds.Contains(x.ProduitId) && x.FournisseurId == fournisseurId && x.DateDebut >= dateDebut).ToList();
            foreach (var tarif in tarifs)
            {
                ContexteDb.Tarifs.Remove(tarif);
            }

            ContexteDb.SaveChanges();

            return tarifs.Count;
        }
        /// <summary>
        /// Ajoute un tarif hors marché en faisant un update sur l' "Id" si définit, en un Insert si aucun Id
        /// </summary>
        public string AjouterOuModifierTarifHorsMarche(Tarif t, bool sauverImmediatement)
        {
            // Only Cient prices go through this path.
            if (t.TypeTarif != ETypeTarif.Cient)
            {
                throw new InvalidOperationException(string.Format("Ce type de tarif ({0}) n'est pas modifiable par cette fonction", t.TypeTarif));
            }
            // A null Id gets the generated out-of-market id and is inserted; any non-null Id, an
            // empty one included, goes through AddOrUpdate, which matches on the key.
            if (t.Id == null)
            {
                t.Id = t.IdGenereHorsMarche;
                ContexteDb.Tarifs.Add(t);

            }
            else
            {
                //en cas d'update, on ne peut pas utiliser un simple "SaveChanges"
                ContexteDb.Tarifs.AddOrUpdate(t);
            }
            // Without an immediate save, the change stays pending in ContexteDb.
            if (sauverImmediatement)
            {
                ContexteDb.SaveChanges();
            }
            return t.Id;
        }

       

        /// <summary>
        /// Ajoute un nouveau tarif
        /// </summary>
        private string AjouterNouveauTarif(Tarif t,bool historisationManuelle=false)
        {
            // FournisseurCalcule prices are refused here too, because CreerTarif calls this method
            // directly.
            if (t.TypeTarif == ETypeTarif.FournisseurCalcule)
            {
                throw new InvalidOperationException(string.Format("Ce type de tarif ({0}) n'est pas modifiable par cette fonction", t.TypeTarif));

            }

            // Change detection is turned off around the Add and turned back on only if it was on
            // before, so the caller's setting is restored.
            var autoDetect = ContexteDb.Configuration.AutoDetectChangesEnabled;
            
            //A priori pas de risque d'update exterieur
            if (autoDetect)
            {
                ContexteDb.Configuration.AutoDetectChangesEnabled = false;
                
            }

            // The id is generated before the audit entry, so the audit refers to the final id;
            // Compare(null) records every field as new.
            t.Id = t.IdGenere;
            if (historisationManuelle)
            {
                ContexteDb.AjouterAuditPour(EventType.Added, typeof(Tarif).FullName, t.Id, t.Compare(null));
            }


            ContexteDb.Tarifs.Add(t);

            if (autoDetect)
            {
                ContexteDb.Configuration.AutoDetectChangesEnabled = true;
            }
            return t.Id;

        }

        
        /// <summary>
        /// Refuses to create a price when any price exists for the product and supplier across the
        /// default full date range; otherwise it validates, adds and saves at once.
        /// </summary>
        public string CreerTarif(Tarif tarif)
        {
            //Vérication rapide pour ne pas risquer de sauver bêtement un tarif qui en remplacerait un autre  
            if (ObtenirTarifsPourProduitEtFournisseur(tarif.ProduitId, tarif.FournisseurId,
                    ConstantesGeneriques.DateDebutParDefaut, ConstantesGeneriques.DateFinParDefaut, true).Any())
            {
                throw new InvalidOperationException("Il y a déjà des tarifs existants, création simple impossible");
            }
            tarif.VerifierValiditeTarifPourMaJ(true);
            var idTarifAjoute = AjouterNouveauTarif(tarif);

            ContexteDb.SaveChanges();
            return idTarifAjoute;

        }




        /// <summary>
        /// Loads the user with its establishments, untracked; First throws when no user has this
        /// id.
        /// </summary>
        internal List<Fournisseur> ListeFournisseursLivrant(int uId, bool lectureSeule)
        {
            var u = ContexteDb.Utilisateurs.AsNoTracking().Include(x => x.Etablissements).First(x => x.UtilisateurId == uId);
            return ListeFournisseursLivrant(u, lectureSeule);

                
        }


        internal List<Fournisseur> ListeFournisseursLivrant(IUtilisateur u, bool lectureSeule)
        {
            // Uses the establishments already loaded on the user; only when that collection is
            // null does it query them.
            var etabs = u.Etablissements ?? ContexteDb.Etablissements.AsNoTracking().Where(x => x.UtilisateurId == u.UtilisateurId).ToList();

            var fournisseurs = new List<Fournisseur>();
            var depUtilisateur =
                etabs.Where(x => x.Actif).Select(x => x.DepartementReferenceFormate).ToList();
            // A user with an active establishment in department "99" gets every active supplier
            // that is not excluded.
            var etabNational = depUtilisateur.Contains("99");
            // Active suppliers are loaded with their depots, and tracking is turned off only when
            // lectureSeule is set.
            var q = ContexteDb.Fournisseurs.OfType<Fournisseur>().Include(x => x.DepotFournisseurs).Where(x => x.Actif);
            if (lectureSeule)
                q = q.AsNoTracking();
           
            // Iterating in RaisonSociale order keeps the returned list sorted by it.
            foreach (var f in q.OrderBy(x => x.RaisonSociale))
            {
                if (u.EstExclus(f))
                    continue;
                // A supplier qualifies when one of its depots lists "99" or shares at least one
                // department with the user's active establishments.
                if (etabNational || f.DepotFournisseurs.Any(
                             x =>
                                x.ListeDepartements.Any(y => y == "99") ||
                                x.ListeDepartements.Intersect(depUtilisateur).Any()))
                    fournisseurs.Add(f);
            }
            return fournisseurs;
        }

       
        public List<FournisseurAbstrait> ListeFournisseursLivrantEtablissement(int etablissementId, Utilisateur user,
            bool lectureSeule)
        {
            // Defaults to both Local and Standard suppliers.
            return ListeFournisseursLivrantEtablissement(etablissementId, user, TypeFournisseur.Local | TypeFournisseur.Standard,
                lectureSeule);
        }
        internal List<FournisseurAbstrait> ListeFournisseursLivrantEtablissement(Etablissement e, IUtilisateur user,TypeFournisseur types,bool lectureSeule)
        {
           
            var retour = new List<FournisseurAbstrait>();
            if (types.HasFlag(TypeFournisseur.Standard))
            {
                List<Fournisseur> fournisseurStd;

                //La liste des tous les fournisseurs "possibles" pour user
                if (!lectureSeule)
                {
                    // The writable path bypasses the cache so that the tracked entities come from
                    // the current context.
                    fournisseurStd = ObtenirTousfournisseursPossibles(false);
                }
                else
                {
                    // Read-only lists are cached under a key per establishment with a one-minute
                    // sliding expiration, so repeated calls within a minute reuse the same list.
                    fournisseurStd = ObtenirCache("FournisseurStdPossibles-" + e.EtablissementId,
                        new CacheItemPolicy() { SlidingExpiration = TimeSpan.FromMinutes(1) },
                        () => ObtenirTousfournisseursPossibles(lectureSeule: true));
                }
                // The list is copied into a FournisseurAbstrait list, and AjouteSiFournisseurLivre
                // appends the chosen entries to retour for this user and establishment.
                AjouteSiFournisseurLivre(new List<FournisseurAbstrait>(fournisseurStd), retour, user, e);

            }


            if (types.HasFlag(TypeFournisseur.Local))
            {
                // Local suppliers of this establishment are appended after the standard ones.
                AjouteSiFournisseurLivre(new List<FournisseurAbstrait>(ObtenirFournisseursLocaux(e.EtablissementId, true,
                    lectureSeule)), retour, user, e);

            }

           

            // When neither flag is set, the list comes back empty.
            return retour;
        }

        
    }
}
