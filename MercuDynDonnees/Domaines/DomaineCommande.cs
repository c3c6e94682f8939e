/*
 * Exposes the order (Commande) operations of the data layer: listing, detailed reading, creating,
 * updating lines and prices, duplicating, deleting, exporting statistics and tracking order
 * states. Public entry points first call the base-class authorization helpers, then delegate
 * queries and saves to CommandeRep, FournisseurRep, ProduitRep and UtilisateurRep, all sharing the
 * same ContexteDb. Line updates funnel through Sauver, which recomputes totals and per-supplier
 * details on the entity before persisting. Per-supplier detail rows are kept in step with the
 * lines by MiseAjourIDetailCommandeParFournisseur, which is static and also used for view models.
 * State changes are rows in EtatsParCommande that are added, closed by setting TermineLe, reopened
 * by clearing it, or removed, each saved immediately.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using IxneRo.Exceptions;
using IxneRo.Helpers;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues.Commande;


namespace MercuDynDonnees.Domaines
{
    /// <summary>
    /// Domain service for orders; every method works through the inherited ContexteDb,
    /// IdentiteService and repositories, so one instance is tied to one context and one identity.
    /// </summary>
    public class DomaineCommande : Domaine
    {
        /// <summary>
        /// Built on first access only, which happens in TraitementSupplementaire; it shares
        /// ContexteDb with the rest of the class.
        /// </summary>
        private readonly Lazy<TiersAppRepository> TiersAppRepository;

        public DomaineCommande(MercuDynContexte contexteDb, IxneRo.Interface.IIdentityService identiteService)
            : base(contexteDb, identiteService)
        {
            TiersAppRepository = new Lazy<TiersAppRepository>(() => new TiersAppRepository(ContexteDb));
        }

        /// <summary>
        /// Lists orders of one establishment between optional dates, limited to nb, and projected
        /// for display.
        /// </summary>
        public List<CommandePourListe> ObtenirListeCommande(DateTime? debut, DateTime? fin, int utilisateurId,
            int idEtablissement, int nb, bool cmdProprietairesUniquement)
        {
            // Zero and negative ids are rejected before any database access.
            if (idEtablissement <= 0)
                throw new ArgumentException("L'Id de l'établissement doit être positif");

            // Access is granted when EstAutoriseSiAffecte passes for the user and establishment,
            // or when the identity is super admin.
            if (!EstAutoriseSiAffecte(utilisateurId, idEtablissement) && !IdentiteService.EstSuperAdmin)
                throw new UnauthorizedAccessException();

            // When cmdProprietairesUniquement is true the user id is passed as an owner filter;
            // otherwise null disables it.
            return GenererCommandePourListe(CommandeRep.ListeCommandes(debut, fin, idEtablissement, nb, false, cmdProprietairesUniquement ? utilisateurId : (int?)null))
                .ToList();
        }

        /// <summary>
        /// Projection kept as an IQueryable so Entity Framework translates it, including the nested
        /// state list, into the query instead of loading full Commande entities.
        /// </summary>
        private static IQueryable<CommandePourListe> GenererCommandePourListe(IQueryable<Commande> result)
        {
            return
                result.Select(
                    x => new CommandePourListe
                    {
                        CommandeId = x.Id,
                        Nom = x.Nom,
                        DateCreation = x.DateCreation,
                        NbLignes = x.NbLignes,
                        NbLignesTotal = x.NbLignesTotal,
                        Total = x.Total,
                        TotalTTC = x.TotalTTC,
                        DateModification = x.DateModification,
                        Etablissement = x.Etablissement.RaisonSociale,
                        Etats =
                            x.Etats.Select(
                                e =>
                                    new VueEtatCommande
                                    {
                                        Etat = e.EtatCommande.EtatCommandeId,
                                        AffecteLe = e.AffecteLe,
                                        TermineLe = e.TermineLe
                                    }).ToList()
                    });
        }


        /// <summary>
        /// Same checks and projection as ObtenirListeCommande, but the dates are required and the
        /// rows come from ListeCommandesParSemaine.
        /// </summary>
        public List<CommandePourListe> ObtenirListeCommandeParSemaine(DateTime debut, DateTime fin, int utilisateurId, int idEtablissement, int nb, bool cmdProprietairesUniquement)
        {
            if (idEtablissement <= 0)
                throw new ArgumentException("L'Id de l'établissement doit être positif");

            if (!EstAutoriseSiAffecte(utilisateurId, idEtablissement) && !IdentiteService.EstSuperAdmin)
                throw new UnauthorizedAccessException();

            return GenererCommandePourListe(CommandeRep.ListeCommandesParSemaine(debut, fin, idEtablissement, nb, false, cmdProprietairesUniquement ? utilisateurId : (int?)null))
                .ToList();
        }

        /// <summary>
        /// Most recent nb orders (10 by default), with no date bounds and the same checks as the
        /// other list methods.
        /// </summary>
        public List<CommandePourListe> ObtenirListeDernieresCommandes(int utilisateurId, int idEtablissement, bool cmdProprietairesUniquement, int nb = 10)
        {
            if (idEtablissement <= 0)
                throw new ArgumentException("L'Id de l'établissement doit être positif");

            if (!EstAutoriseSiAffecte(utilisateurId, idEtablissement) && !IdentiteService.EstSuperAdmin)
                throw new UnauthorizedAccessException();

            return GenererCommandePourListe(CommandeRep.ListeCommandes(null, null, idEtablissement, nb, true, cmdProprietairesUniquement ? utilisateurId : (int?)null)).ToList();
        }

        /// <summary>
        /// Returns only id and name; unlike the other list methods it accepts an establishment id
        /// of zero and has no super-admin bypass.
        /// </summary>
        public List<CommandeMinimale> ObtenirListeDernieresCommandesMinimales(int utilisateurId, int idEtablissement, int nb, bool cmdProprietairesUniquement)
        {
            if (idEtablissement < 0)
                throw new ArgumentException("L'Id de l'établissement doit être positif");

            if (!EstAutoriseSiAffecte(utilisateurId, idEtablissement))
                throw new UnauthorizedAccessException();

            return
                CommandeRep.ListeCommandes(null, null, idEtablissement, nb, true, (cmdProprietairesUniquement ? utilisateurId : (int?) null)).Select(
                        x => new CommandeMinimale() { CommandeId = x.Id, Nom = x.Nom }).ToList();
        }

        /// <summary>
        /// Loads an order through the repository and throws UnauthorizedAccessException unless
        /// EstAutorisePourAdminOuAffecte passes for its establishment; avecEtat is forwarded to the
        /// repository load.
        /// </summary>
        public Commande ObtenirCommandeSiAuthorise(string id, bool avecEtat)
        {
            var commande = CommandeRep.ObtenirCommande(id, false, avecEtat);

            if (!EstAutorisePourAdminOuAffecte(commande.EtablissementId))
                throw new UnauthorizedAccessException();

            return commande;
        }

        public Commande ObtenirCommandeSiAuthorise(string id)
        {
            return ObtenirCommandeSiAuthorise(id, false);
        }

        /// <summary>
        /// Returns the lines of one order; either the admin-or-owner check or the establishment
        /// check is enough to grant access.
        /// </summary>
        public List<VueLigneCommande> ObtenirLignes(string commandeId, IUtilisateur user, bool renvoyerDonneesApi)
        {
            var commande = CommandeRep.ObtenirCommandeSansEnfants(commandeId);
            if (commande == null)
                throw new NonTrouveException("Commande " + commandeId + " non trouvée !");

            if (!EstAutorisePourAdminOuProprietaire(commande) && !EstAutoriseSiAffecte(user.UtilisateurId, commande.EtablissementId))
                throw new UnauthorizedAccessException();

            // The null third argument and renvoyerDonneesApi are forwarded unchanged to the
            // repository.
            var liste = CommandeRep.ObtenirLigneCommandes(commandeId, renvoyerDonneesApi, null);

            // Lines may receive a supplier-side equivalent code here before being returned.
            TraitementSupplementaire(liste.Cast<IVueLigneCommande>().ToList(), user);

            return liste;
        }

        /// <summary>
        /// Multi-order variant: every order loaded is checked first, and a single refusal aborts
        /// the whole call before any line is read.
        /// </summary>
        public List<VueLigneCommandeAvecId> ObtenirLignes(List<string> commandesId, IUtilisateur user)
        {
            foreach (var c in CommandeRep.ObtenirCommandesSansEnfants(commandesId, true).ToList())
            {
                if (!EstAutorisePourAdminOuProprietaire(c) && !EstAutoriseSiAffecte(user.UtilisateurId, c.EtablissementId))
                {
                    throw new UnauthorizedAccessException();
                }
            }
            var liste = CommandeRep.ObtenirLigneCommandes(commandesId);

            TraitementSupplementaire(liste.Cast<IVueLigneCommande>().ToList(), user);

            return liste;
        }

        /// <summary>
        /// Tells who last modified an order when the client's version differs; hashCode is the
        /// value previously handed out as HashCode in VueCommandeDetaillee.
        /// </summary>
        public string ObtenirModifieurConcurrent(string commandeId, int hashCode)
        {
            var commande = ObtenirCommandeSiAuthorise(commandeId);

            // Same version as the client holds: the empty string means no concurrent change.
            if (commande.GetVersionUnique() == hashCode)
                return "";

            // On teste d'abord sur les infos que l'on a enregistrées au niveau de la commande, qui est plus fiable
            var qui = commande.DonneesSupplementairesJSon.ContainsKey("ORIG-MODIF-CMD") ? commande.DonneesSupplementairesJSon["ORIG-MODIF-CMD"] : "";

            // The newest line timestamp decides whether the order-level marker can be trusted.
            var dateModifMax = commande.Lignes.Max(x => x.UpdatedAt);
            // Falls back to the most recently updated line when a line changed after the order
            // itself, or when the order has no marker.
            if (commande.UpdatedAt < dateModifMax || string.IsNullOrEmpty(qui))
            {
                var ligne = commande.Lignes.FirstOrDefault(x => x.UpdatedAt == dateModifMax);
                // A line without the marker yields a single space, which still differs from the
                // empty string used for an unchanged version.
                qui = ligne?.DonneesSupplementairesJSon.ContainsKey("ORIG-MODIF-CMD") == true ? ligne.DonneesSupplementairesJSon["ORIG-MODIF-CMD"] : " ";
            }
            return qui;
        }

        /// <summary>
        /// Builds the full view of an order: lines, version hash, update flag and per-supplier
        /// details with supplier data loaded read-only.
        /// </summary>
        public VueCommandeDetaillee ObtenirCommandeDetaillee(string commandeId, IUtilisateur user, bool testerSiPeutEtreMiseAjour = true)
        {
            var commande = ObtenirCommandeSiAuthorise(commandeId, false);

            var listeLignes = CommandeRep.ObtenirLigneCommandes(commandeId, false, null);

            TraitementSupplementaire(listeLignes.Cast<IVueLigneCommande>().ToList(), user);

            // Both operands are plain booleans, so & acts as a logical and; the check only runs
            // while the order is not already flagged and the caller asks for it.
            if (!commande.PeutEtreMisAjour & testerSiPeutEtreMiseAjour)
            {
                var taux = UtilisateurRep.ObtenirTauxPour(commande.UtilisateurId);
                // Comment lines and lines without a supplier have no tariff to compare.
                foreach (var vue in listeLignes.Where(x => x.FournisseurId.HasValue && !x.EstUnCommentaire))
                {
                    var tarifSA = FournisseurRep.ObtenirTarifPourProduit(vue.ProduitId, vue.FournisseurId.Value, taux, true, false);
                    var produit = ProduitRep.ObtenirProduit(vue.ProduitId, false);
                    // A line is up to date only if the current tariff id and the product VAT rate
                    // both match what is stored; a missing tariff counts as a match only when the
                    // line also has no tariff. Example: line TarifId 12 with no current tariff
                    // skips the block and gets flagged.
                    if (tarifSA != null || vue.TarifId == null)
                    {
                        if (tarifSA?.Id == vue.TarifId && produit?.TauxTVA == vue.TauxTVA)
                            continue;
                    }
                    
                    // The first outdated line is enough: the flag is persisted on the order alone
                    // and the scan stops.
                    commande.PeutEtreMisAjour = true;
                    CommandeRep.SauverJusteCommande(commande);
                    break;
                }
            }

            // Only suppliers already having a detail row on the order are loaded, together with
            // their depots.
            var idfournisseurs = commande.DetailFournisseurs.Select(x => x.FournisseurId).ToList();

            var listeFournisseurs =
                ContexteDb.Fournisseurs.AsNoTracking().Where(x => idfournisseurs.Contains(x.FournisseurId))
                    .Include(x => x.DepotFournisseurs).ToList();

            return new VueCommandeDetaillee
            {
                CommandeId = commandeId,
                HashCode = commande.GetVersionUnique(),
                PeutEtreMisAJour = commande.PeutEtreMisAjour,
                NomCommande = commande.Nom,
                LignesCommande = listeLignes,
                DetailFournisseurs = CommandeRep.ObtenirDetailsDesFournisseurs(commande, listeFournisseurs),
                DateModification = commande.DateModification,
                EtablissementId = commande.EtablissementId
            };
        }

        /// <summary>
        /// Both date bounds are inclusive and optional; the query is returned unexecuted so callers
        /// can keep composing it.
        /// </summary>
        public IQueryable<Commande> ObtenirToutesCommandes(DateTime? dateCreation1, DateTime? dateCreation2, bool lectureSeule)
        {
            var query = CommandeRep.ObtenirToutesCommandes(lectureSeule);
            if (dateCreation1 != null)
                query = query.Where(x => x.DateCreation >= dateCreation1);
            if (dateCreation2 != null)
                query = query.Where(x => x.DateCreation <= dateCreation2.Value);

            return query;
        }

        /// <summary>
        /// Only for users with AHodis: each supplier-bound line gets the equivalent product code
        /// from TiersAppRepository, looked up under the principal user id; blank results leave
        /// ChampSupplementaire1 untouched.
        /// </summary>
        private void TraitementSupplementaire(List<IVueLigneCommande> liste, IUtilisateur user)
        {
            if (user != null && user.AHodis)
            {
                foreach (var ligne in liste.Where(x => x.FournisseurId != null))
                {
                    var equiv = TiersAppRepository.Value.ObtenirEquivProduitPour("HODIS", IdentiteService.UtilisateurPrincipalId, ligne.ProduitId, null);
                    if (!string.IsNullOrWhiteSpace(equiv))
                    {
                        ligne.ChampSupplementaire1 = equiv;
                    }
                }
            }
        }

        #region Ecriture/Création

        /// <summary>
        /// Creates an empty order after the establishment check and returns the id produced by the
        /// repository.
        /// </summary>
        public string CreerCommande(string nom, int etablissementId, int utilisateurId)
        {
            if (!EstAutoriseSiAffecte(utilisateurId, etablissementId))
                throw new UnauthorizedAccessException();

            return CommandeRep.CreerCommande(nom, etablissementId, utilisateurId);
        }

        /// <summary>
        /// Reprices the lines of an order with the current tariffs, clears the update flag, saves,
        /// then returns a freshly built detailed view.
        /// </summary>
        public VueCommandeDetaillee MajTarifEtRenvoie(string commandeId, IUtilisateur userCourant)
        {
            var commande = ObtenirCommandeSiAuthorise(commandeId, false);

            // The rate comes from the current user only when that user owns the order; otherwise,
            // or when that user has no rate, it is read for the owner from UtilisateurRep.
            string taux = null;
            if (userCourant != null && userCourant.UtilisateurId == commande.UtilisateurId) // proprietaire de la commande
                taux = userCourant.TauxId;
            if (taux == null)
                taux = UtilisateurRep.ObtenirTauxPour(commande.UtilisateurId);

            // Changement de tarif
            foreach (var cl in commande.LignesProduitsPurs.Where(x => x.FournisseurId.HasValue))
            {
                var tarif = FournisseurRep.ObtenirTarifPourProduit(cl.ProduitId, cl.FournisseurId.Value, taux, true, false);
                var produit = ProduitRep.ObtenirProduit(cl.ProduitId, false);
                // Same up-to-date rule as in ObtenirCommandeDetaillee, so a line flagged there is
                // repriced here.
                if (tarif != null || cl.TarifId == null)
                {
                    if (tarif?.Id == cl.TarifId && produit?.TauxTVA == cl.TauxTVA)
                        continue;
                }

                // Reached also when no current tariff exists but the line had one, so ChangerTarif
                // can receive null.
                cl.ChangerTarif(tarif, taux);
                // A missing product sets the VAT rate to 0.
                cl.TauxTVA = produit?.TauxTVA ?? 0;
            }

            commande.PeutEtreMisAjour = false;

            Sauver(commande);

            // The returned view re-runs the outdated-line scan, which should find nothing after
            // repricing.
            return ObtenirCommandeDetaillee(commandeId, userCourant);
        }


        /// <summary>
        /// Applies edited lines to an order, then copies per-supplier delivery dates and purchase
        /// orders and saves.
        /// </summary>
        public void MajLignes(IEnumerable<VueLigneCommande> lignesModifiees, IEnumerable<VueCommandeFournisseur> detailsFournisseurs,
            string commandeId)
        {
            var commande = ObtenirCommandeSiAuthorise(commandeId, false);
            if (commande == null)
                throw new NonTrouveException("Commande " + commandeId + " non trouvée");

            // Records whether the order had no lines before the edit, which governs the recovery
            // path below.
            var ligneInit = commande.Lignes == null || commande.Lignes.Count == 0;
            // Materialized once so the same list is applied and, on failure, serialized in the
            // email.
            var liste = lignesModifiees.ToList();
            try
            {
                commande.AppliquerLignes(liste);
            }
            catch (Exception)
            {
                // For an order that started empty, totals are recomputed and whatever
                // AppliquerLignes left in place is saved before the exception is rethrown.
                if (ligneInit)
                {
                    commande.MajTotauxEtDetailsFournisseurs();

                    TerminerMajLignes(detailsFournisseurs, commande);
                }
                    
                throw;
            }
            try
            {
                TerminerMajLignes(detailsFournisseurs, commande);
            }
            catch (Exception e)
            {
                // Reload discards the unsaved in-memory state of the order, then the input and
                // order are emailed to EnvoiDeMail.AdresseSupport with the exception text before
                // rethrowing.
                ContexteDb.Entry(commande).Reload();
                EnvoiDeMail.EnvoyerSerialization(liste, detailsFournisseurs.ToList(), commande,
                    new ParamEmail(EnvoiDeMail.AdresseSupport,
                        $"Exception sur MajLignes pour {commande.UtilisateurId} ", e.ToString()));
                throw;
            }
        }

        /// <summary>
        /// Copies only DateLivraisonSouhaitee and BonDeCommande onto existing supplier details;
        /// details for suppliers absent from the order are ignored.
        /// </summary>
        private void TerminerMajLignes(IEnumerable<VueCommandeFournisseur> detailsFournisseurs, Commande commande)
        {
            if (detailsFournisseurs != null)
            {
                foreach (var detail in detailsFournisseurs)
                {
                    // SingleOrDefault throws if the order holds two details for the same supplier.
                    var det = commande.DetailFournisseurs.SingleOrDefault(x => x.FournisseurId == detail.FournisseurId);
                    if (det != null)
                    {
                        det.DateLivraisonSouhaitee = detail.DateLivraisonSouhaitee;
                        det.BonDeCommande = detail.BonDeCommande;
                    }
                }
            }

            // Saving here recomputes totals, so it must come after the line changes.
            Sauver(commande);
        }

        /// <summary>
        /// Variant that leaves supplier details unchanged.
        /// </summary>
        public void MajLignes(IEnumerable<VueLigneCommande> lignesModifiees, string commandeId) => MajLignes(lignesModifiees, null, commandeId);


        /// <summary>
        /// Recomputes totals and supplier details before stamping the modification time, so the
        /// saved totals always match the lines.
        /// </summary>
        public void Sauver(Commande commande)
        {
            commande.MajTotauxEtDetailsFournisseurs();
            commande.DateModification = DateTimeOffset.Now;
            CommandeRep.MajCommande(commande, false);
        }

        /// <summary>
        /// Persists an order received detached, as during synchronization; unlike Sauver it does
        /// not change DateModification.
        /// </summary>
        public void SauverSynchro(Commande commande)
        {
            if (commande.Deleted)
            {
                // A deleted flag turns the save into a deletion, which runs the usual
                // authorization checks.
                SupprimerCommande(commande.Id, false);
            }
            else
            {
                ContexteDb.Commandes.Attach(commande);
                // For an order already in the database, Refresh with ClientWins reloads original
                // values from the store while keeping the client's values, so they are saved as
                // updates rather than inserts.
                if (ContexteDb.Commandes.AsNoTracking().Any(x => x.Id == commande.Id))
                {
                    ContexteDb.ObjetContext.Refresh(System.Data.Entity.Core.Objects.RefreshMode.ClientWins, commande);
                }
                commande.MajTotauxEtDetailsFournisseurs();
                CommandeRep.MajCommande(commande, false);
            }
        }

        /// <summary>
        /// Copies an order under a new name, optionally with quantities and chosen tariffs, into
        /// the same or another establishment, and returns the new id.
        /// </summary>
        public string DupliquerCommande(string commandeId, string nom, bool dupliquerQuantite, bool dupliquerTarifChoisi, Utilisateur user, int nouvelEtablissement = -1)
        {
            // Zero is refused; the default -1 means no target establishment.
            if (nouvelEtablissement == 0)
                throw new ArgumentException($"IdEtablisssement invalide : {nouvelEtablissement}");

            var com = ObtenirCommandeSiAuthorise(commandeId, false);

            // The target establishment is passed only when it is not -1 and
            // EstAutorisePourAdminOuAffecte allows it; otherwise the constructor receives null.
            var commande = !EstAutorisePourAdminOuAffecte(nouvelEtablissement) || nouvelEtablissement == -1
                ? new Commande(com, nom, dupliquerQuantite, dupliquerTarifChoisi, null)
                : new Commande(com, nom, dupliquerQuantite, dupliquerTarifChoisi, nouvelEtablissement);
            foreach (var ligne in commande.Lignes)
            {
                if (ligne.ProduitId != null)
                {
                    // When chosen tariffs are copied they are refreshed from FournisseurRep for
                    // the user; a tariff that cannot be found leaves the copied one in place.
                    if (dupliquerTarifChoisi)
                    {
                        if (ligne.FournisseurId != null && !ligne.EstUnCommentaire)
                        {
                            var tarif = FournisseurRep.ObtenirTarifPourProduit(ligne.ProduitId, ligne.FournisseurId.Value, user, true, true);
                            if (tarif != null)
                            {
                                ligne.ChangerTarif(tarif, user);
                            }
                        }
                    }
                    // Empty designations are filled from the product.
                    if (string.IsNullOrEmpty(ligne.Designation))
                    {
                        ligne.Designation = ProduitRep.ObtenirDesignationAGAP(ligne.ProduitId);
                    }
                }
            }

            Sauver(commande);

            return commande.Id;
        }

        #endregion

        #region calculs commande


        /// <summary>
        /// Syncs per-supplier detail rows with the lines: one detail per distinct supplier, holding
        /// its line count and summed TotalHDT, with add, modify or delete marks. Example: lines for
        /// suppliers 3, 3, 5 and details for 5 and 7 give a new detail 3 with NbLignes 2, detail 5
        /// modified with NbLignes 1, and detail 7 marked for deletion.
        /// </summary>
        public static void MiseAjourIDetailCommandeParFournisseur<T>(IEnumerable<ILigneCommande> lignes, List<T> detailParFournisseurs, bool garderDetails = false)
            where T : IDetailCommandeParFournisseur, new()
        {
            // Lines without a supplier are left out of every detail.
            IList<int> fournisseurs = lignes.Where(x => x.FournisseurId != null).Select(x => x.FournisseurId.Value).Distinct().ToList();

            foreach (var id in fournisseurs)
            {
                var detail = detailParFournisseurs.FirstOrDefault(x => x.FournisseurId == id);
                if (detail == null)
                {
                    detail = new T()
                    {
                        FournisseurId = id
                    };
                    detail.MarquerAAjouter();
                    detailParFournisseurs.Add(detail);
                }
                else
                {
                    detail.MarquerAModifier();
                }

                detail.NbLignes = lignes.Count(x => x.FournisseurId == id);
                var lig = lignes.Where(x => x.FournisseurId == id);
                detail.TotalHDT = lig.Sum(x => x.TotalHDT);
            }


            // Details for suppliers no longer present are kept as unused when garderDetails is
            // true, otherwise marked for deletion.
            foreach (var d in detailParFournisseurs)
            {
                if (!fournisseurs.Contains(d.FournisseurId))
                {
                    if (garderDetails)
                    {
                        d.MettreNonUtilise();
                    }
                    else
                    {
                        d.MarquerASupprimer();
                    }
                }
            }
        }

        /// <summary>
        /// Fills supplier name and free-shipping threshold; Single throws if a supplier is missing
        /// from the list or appears twice.
        /// </summary>
        private static void MajDonneesFournSurDetailFourn(IEnumerable<VueCommandeFournisseur> listeDetails, IList<FournisseurMinimum> listeFournisseurs)
        {
            foreach (var detail in listeDetails)
            {
                var fourn = listeFournisseurs.Single(x => x.FournisseurId == detail.FournisseurId);
                detail.NomFournisseur = fourn.RaisonSociale;
                detail.FrancoHT = fourn.FrancoPort;
            }
        }

        /// <summary>
        /// Recomputes the per-supplier details of a view model from its orderable lines, drops
        /// those with EstSupprime set, and completes supplier data only where the name is empty.
        /// </summary>
        public static void MiseAJour(VueCommandeDetaillee commandeDetaillee, IList<FournisseurMinimum> listeFournisseurs, bool garderDetails = false)
        {
            MiseAjourIDetailCommandeParFournisseur(commandeDetaillee.LignesCommandables, commandeDetaillee.DetailFournisseurs, garderDetails);
            commandeDetaillee.DetailFournisseurs.RemoveAll(x => x.EstSupprime);
            MajDonneesFournSurDetailFourn(commandeDetaillee.DetailFournisseurs.Where(x => string.IsNullOrEmpty(x.NomFournisseur)), listeFournisseurs);
            commandeDetaillee.LignesCommande.CorrectionsIndicesSiNecessaire();
        }

        #endregion


        #region VELTAVIK

        /// <summary>
        /// Merges the lines of several orders into one row per product and supplier pair and
        /// generates the statistics export stream.
        /// </summary>
        public MemoryStream ExporterStatsCommandes(IEnumerable<string> commandesId, Utilisateur utilisateur)
        {
            var lignes = new List<VueLigneCommande>();
            var nbOccurrences = new List<int>();

            foreach (var c in commandesId)
            {
                // testerSiPeutEtreMiseAjour is false so reading orders for export never saves the
                // update flag; each order still passes the authorization check.
                ObtenirCommandeDetaillee(c, utilisateur, false).LignesCommande.ForEach(ligne =>
                {
                    if (lignes.Any(x => x.ProduitId == ligne.ProduitId && x.FournisseurId == ligne.FournisseurId))
                    {
                        var index = lignes.FindIndex(x => x.ProduitId == ligne.ProduitId && x.FournisseurId == ligne.FournisseurId);
                        var current = lignes[index];
                        current.QuantiteDemandee += ligne.QuantiteDemandee;
                        // Running mean of unit prices, not weighted by quantity. Example: prices
                        // 10, 14, 6 give (10*1+14)/2 = 12, then (12*2+6)/3 = 10.
                        current.PrixUnitaire = current.PrixUnitaire * nbOccurrences[index] + ligne.PrixUnitaire;
                        nbOccurrences[index]++;
                        current.PrixUnitaire = current.PrixUnitaire / nbOccurrences[index];
                    }
                    else
                    {
                        // The first line of each pair is stored as is and then mutated by later
                        // merges.
                        lignes.Add(ligne);
                        nbOccurrences.Add(1);
                    }
                });
            }

            // Sorted distinct supplier names of the merged lines, lines without a name excluded.
            var listeFournisseurs = lignes.Where(x => x.NomFournisseur != null)
                .OrderBy(x => x.NomFournisseur).Select(x => x.NomFournisseur).Distinct().ToList();

            var param = new ParametresCommuns(false, true);
            var gen = new GenerateurExportStatsCommandes(param);

            return gen.Generer(lignes, listeFournisseurs);
        }

        #endregion

        #region CRUD commande

        /// <summary>
        /// Renaming needs both the establishment check and the admin-or-owner check; only the order
        /// itself is saved, without recomputing totals.
        /// </summary>
        public void ModifierNom(string commandeId, string nom)
        {

            var commande = ObtenirCommandeSiAuthorise(commandeId, false);

            if (!EstAutorisePourAdminOuProprietaire(commande))
            {
                throw new UnauthorizedAccessException();
            }
            commande.Nom = nom;
            CommandeRep.SauverJusteCommande(commande);
        }

        /// <summary>
        /// The order is loaded through the authorized path, then VerifAutoriseSur checks its
        /// establishment again from an untracked read before deletion.
        /// </summary>
        public void SupprimerCommande(string commandeId, bool deconnecte = false)
        {
            var commande = ObtenirCommandeSiAuthorise(commandeId, false);

            VerifAutoriseSur(commandeId);

            CommandeRep.SupprimerCommande(commande, deconnecte);
        }

        #endregion

        #region ETATS COMMANDE

        /// <summary>
        /// Adds a state only if the order does not already have it, open or closed; a closed
        /// existing state is left closed, and authorization is only checked when a row is added.
        /// </summary>
        public void AffecterEtatACommande(string commandeId, string idEtatCommande)
        {
            if (!ContexteDb.EtatsParCommande.Any(x => x.EtatCommandeId == idEtatCommande && x.CommandeId == commandeId))
            {
                VerifAutoriseSur(commandeId);
                var etat = new EtatParCommande(idEtatCommande, commandeId);
                ContexteDb.EtatsParCommande.Add(etat);
                ContexteDb.SaveChanges();
            }
        }

        /// <summary>
        /// For every order of the establishment with an open PourHodis state, closes it and adds
        /// HodisFait; each step saves on its own, so a failure midway leaves earlier orders already
        /// switched.
        /// </summary>
        public void ValiderTransfertHodisSurCommandes(int etabId)
        {
            try
            {
                var commandesIds = CommandeRep.ObtenirCommandesAvecEtatOuvert(ConstantesEtatsCommandes.PourHodis)
                    .Where(x => x.EtablissementId == etabId)
                    .Select(x => x.Id).ToList();

                if (commandesIds.Any())
                {
                    foreach (var id in commandesIds)
                    {
                        FermerEtat(id, ConstantesEtatsCommandes.PourHodis);
                        AffecterEtatACommande(id, ConstantesEtatsCommandes.HodisFait);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Removes the HodisFait state and reopens PourHodis by clearing its end date.
        /// </summary>
        public void AnnulerTransfertHodisSurCommande(string commandeId)
        {
            try
            {
                CommandeRep.ObtenirCommandesAvecEtatOuvert(ConstantesEtatsCommandes.HodisFait)
                    .SingleOrDefault(x => x.Id == commandeId);

                SupprimerEtat(commandeId, ConstantesEtatsCommandes.HodisFait);
                ReactiverEtat(commandeId, ConstantesEtatsCommandes.PourHodis);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }


        /// <summary>
        /// First throws when no order has this id; otherwise the establishment must pass
        /// EstAutorisePourAdminOuAffecte.
        /// </summary>
        private void VerifAutoriseSur(string commandeId)
        {
            var etab = ContexteDb.Commandes.AsNoTracking().First(x => x.Id == commandeId).EtablissementId;
            if (!EstAutorisePourAdminOuAffecte(etab))
                throw new UnauthorizedAccessException();
        }

        /// <summary>
        /// Does nothing when the state row is absent; SingleOrDefault throws if the same state
        /// appears twice for the order.
        /// </summary>
        public void SupprimerEtat(string commandeId, string idEtat)
        {
            VerifAutoriseSur(commandeId);
            var etat = ContexteDb.EtatsParCommande.SingleOrDefault(x => x.EtatCommandeId == idEtat && x.CommandeId == commandeId);
            if (etat != null)
            {
                ContexteDb.EtatsParCommande.Remove(etat);
                ContexteDb.SaveChanges();
            }
        }

        /// <summary>
        /// Reopening means clearing TermineLe; absent rows are ignored.
        /// </summary>
        public void ReactiverEtat(string commandeId, string idEtat)
        {
            VerifAutoriseSur(commandeId);
            var etat = ContexteDb.EtatsParCommande.SingleOrDefault(x => x.EtatCommandeId == idEtat && x.CommandeId == commandeId);
            if (etat != null)
            {
                etat.TermineLe = null;
                ContexteDb.SaveChanges();
            }
        }

        /// <summary>
        /// Closing means setting TermineLe to now; absent rows are ignored.
        /// </summary>
        public void FermerEtat(string commandeId, string idEtat)
        {
            VerifAutoriseSur(commandeId);
            var etat = ContexteDb.EtatsParCommande.SingleOrDefault(x => x.EtatCommandeId == idEtat && x.CommandeId == commandeId);
            if (etat != null)
            {
                etat.TermineLe = DateTimeOffset.Now;
                ContexteDb.SaveChanges();
            }
        }
        
        /// <summary>
        /// Adds a new state definition to the reference table and saves immediately.
        /// </summary>
        public void AjouterEtatCommande(string idEtat, string descr)
        {
            var te = new EtatCommande(idEtat, descr);
            ContexteDb.EtatsCommandes.Add(te);
            ContexteDb.SaveChanges();
        }
        
        public bool CommandeEstTerminee(string idCommande)
        {
            return CommandeRep.CommandeEstTerminee(idCommande);
        }

        public bool CommandeEstEnValidation(string idCommande)
        {
            return CommandeRep.CommandeEstEnvoyeeEnValidation(idCommande);
        }


        #endregion

        #region Gestion commande nouvelle version

        public bool AffectationsManquantes(List<string> idProduits)
        {
            return CommandeRep.AffectationsManquantes(idProduits);
        }

        /// <summary>
        /// Only identities with the GestionnaireSites role get the orders of the establishments
        /// returned for them by UtilisateurRep.
        /// </summary>
        public IQueryable<Commande> ObtenirCommandesDeMesEtablissements(bool lectureSeule)
        {
            if (!IdentiteService.Roles.Contains("GestionnaireSites"))
                throw new UnauthorizedAccessException("Vous n'êtes pas gestionnaire de site !");

            var etabs = UtilisateurRep.ObtenirListeIdEtablissementPour(IdentiteService.IdentityUserId, true);
            return CommandeRep.ObtenirCommandesPourEtablissements(etabs, lectureSeule);
        }

        /// <summary>
        /// With lectureSeule the entity is not tracked, so changes made to it are not saved by
        /// SaveChanges.
        /// </summary>
        public CommandeLigne ObtenirCommandeLigne(string id, bool lectureSeule)
        {
            var query = ContexteDb.CommandeLignes.AsQueryable();
            if (lectureSeule) query = query.AsNoTracking();
            return query.SingleOrDefault(x => x.Id == id);
        }

        public CommandeDetailFournisseur ObtenirDetailFournisseur(string commandeId, int fournisseurId, bool lectureSeule)
        {
            var query = ContexteDb.CommandeDetailFournisseurs.AsQueryable();
            if (lectureSeule) query = query.AsNoTracking();
            return query.SingleOrDefault(x => x.CommandeId == commandeId && x.FournisseurId == fournisseurId);
        }

        /// <summary>
        /// Stores a supplier validation, then closes the open EnAttenteValidationGestion state once
        /// every supplier detail of the order has a validation. Example: with validations on
        /// suppliers 3 and 5 but not 7, the state stays open.
        /// </summary>
        public void ValiderDetailFournisseur(string commandeId, int fournisseurId, string validation)
        {
            VerifAutoriseSur(commandeId);
            var detail = ObtenirDetailFournisseur(commandeId, fournisseurId, false);
            detail.Validation = validation;
            ContexteDb.SaveChanges();

            // avecEtat is true because the next step reads commande.Etats.
            var commande = ObtenirCommandeSiAuthorise(commandeId, true);

            var etatEnCours = commande.Etats.SingleOrDefault(x => x.EtatCommandeId == ConstantesEtatsCommandes.EnAttenteValidationGestion && !x.TermineLe.HasValue);
            if (etatEnCours != null)
            {
                var toutvalide = commande.DetailFournisseurs.All(x => x.Validation != null);

                if (toutvalide)
                {
                    etatEnCours.TermineLe = DateTimeOffset.Now;
                    ContexteDb.SaveChanges();
                }
            }

        }

        /// <summary>
        /// Opens the waiting-for-management-validation state; calling it again has no effect while
        /// the state row exists.
        /// </summary>
        public void DemanderValidationDetailFournisseur(string commandeId)
        {
            AffecterEtatACommande(commandeId, ConstantesEtatsCommandes.EnAttenteValidationGestion);
        }

        private IQueryable<EtatParCommande> ObtenirEtatsPour(string commandeId, bool lectureSeule)
        {
            var query = ContexteDb.EtatsParCommande.Where(x => x.CommandeId == commandeId);
            if (lectureSeule) query = query.AsNoTracking();
            return query;
        }

        /// <summary>
        /// Delegates to the repository's current-state lookup.
        /// </summary>
        public EtatParCommande ObtenirEtatEnCours(string idCommande)
        {
            return CommandeRep.ObtenirEtatCommande(idCommande);
        }

        #endregion
    }
}
