/*
 * Reads and writes orders (Commande) with their lines, per-supplier details and state history
 * through the shared Entity Framework context. Lists are returned as IQueryable so callers can
 * compose them further, while line views come from a raw SQL join rather than the entity graph.
 * MajCommande chooses between insert and update by asking the database whether the Id exists. It
 * then saves lines and supplier details by their Deleted and sync flags, and for one monitored
 * establishment it mails a debug report with a PDF built from the same line query. State rows are
 * open while TermineLe is null; callers should close with FermerEtat before opening with
 * AffecterEtat, since ObtenirEtatCommandeNonTermine accepts at most one open row per order.
 */
using VELTAVIK_EF;
using IxneRo;
using IxneRo.Enumerations;
using IxneRo.Exceptions;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.IntegrationTiers;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Diagnostics;
using System.Linq;
using System.Security.Policy;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Helpers;
using IxneRo.Helpers;
using EntityFramework.Extensions;
using System.Web;
using System.IO;
using System.ComponentModel.DataAnnotations;
using static IxneRo.Extensions;

namespace MercuDynDonnees.Repositories
{
    public class CommandeRepository : Repository
    {
        #region CONSTRUCTEUR

        public CommandeRepository(MercuDynContexte contexteDb) : base(contexteDb)
        {
        }

        #endregion

        #region METHODES PUBLIQUES

        private const string RequeteVueLigneCommande =
            @"  select cl.* ,f.Code ,p.Discriminator as TypeProduit
				, Fo.RaisonSociale as NomFournisseur,p.Id as ProduitId,p.Designation as DesignationVELTAVIK,
				p.Actif,p.DateDebut,p.DateFin,cl.TarifId
			from CommandeLignes cl left join produits p on cl.ProduitId=p.Id
			left join familles f on f.FamilleId= p.FamilleId 
		LEFT join fournisseurs fo on fo.FournisseurId= cl.FournisseurId
			where cl.commandeId =@CommandeId
			order by indice";

        /// <summary>
        /// Builds a composable, untracked query of non-deleted orders with their establishment and
        /// states. The value -1 for etablissementId or nb disables that filter or the limit.
        /// </summary>
        public IQueryable<Commande> ListeCommandes(DateTime? debut, DateTime? fin, int etablissementId, int nb, bool trieParModification, int? utilisateurId)
        {
            // The establishment filter is applied below only when an establishment other than -1
            // is given.
            var r = ContexteDb.Commandes.AsNoTracking().Include(x => x.Etablissement).Include(x => x.Etats)
                .Where(x => x.Deleted == false);

            if (etablissementId != -1)
            {
                r = r.Where(x => x.EtablissementId == etablissementId);
            }

            if (utilisateurId.HasValue)
            {
                r = r.Where(x => x.UtilisateurId == utilisateurId);
            }

            if (debut.HasValue)
            {
                // TruncateTime compares calendar days only, so an order created late on the end
                // day still passes the fin test.
                r = r.Where(x => DbFunctions.TruncateTime(x.DateCreation) >= DbFunctions.TruncateTime(debut.Value));
            }
            if (fin.HasValue)
            {
                r = r.Where(x => DbFunctions.TruncateTime(x.DateCreation) <= DbFunctions.TruncateTime(fin.Value));
            }
            
            // Sorting happens before Take, so nb keeps the nb most recent orders by the chosen
            // date, not an arbitrary subset.
            r = trieParModification ? r.OrderByDescending(x => x.DateModification) : r.OrderByDescending(x => x.DateCreation);

            if (nb != -1)
            {
                r = r.Take(nb);
            }

            return r;
        }

        /// <summary>
        /// Saves the new order at once and returns its Id as read after SaveChanges.
        /// </summary>
        internal string CreerCommande(string nom, int etablissementId,int utilisateurId)
        {
            var commande = new Commande(utilisateurId, etablissementId)
            {
                Nom = nom,
                DateCreation = DateTimeOffset.Now,       
            };
            commande.AjouterModifierDonneesSupplementaires("CREEESUR", "MD4", "MD4");
            // Copying the creation instant makes a new order sort with the others when
            // ListeCommandes sorts by modification date.
            commande.DateModification = commande.DateCreation;
            ContexteDb.Commandes.Add(commande);
            ContexteDb.SaveChanges();
            return commande.Id;
        }

        /// <summary>
        /// Loads one tracked order with its supplier details, the establishment's supplier info
        /// (needed later by ObtenirDetailsDesFournisseurs) and its lines. Products and states are
        /// loaded only on request. An unknown id throws NonTrouveException rather than returning
        /// null.
        /// </summary>
        internal Commande ObtenirCommande(string id, bool avecProduit, bool avecEtat)
        {
            var query = ContexteDb.Commandes
                .Include(x => x.DetailFournisseurs)
                .Include(x => x.Etablissement.InfoFournisseurs.Select(y => y.Etablissement.InfoFournisseurs))
                .Include(x => x.DetailFournisseurs.Select(df => df.Fournisseur));
            if (avecEtat)
            {
                query = query.Include(x => x.Etats);
            }
            query = avecProduit ? query.Include(x => x.Lignes.Select(l => l.Produit)) : query.Include(x => x.Lignes);

            var r = query.FirstOrDefault(x => x.Id == id);
            if (r == null)
            {
                throw new NonTrouveException("Commande non trouvée " + id);
            }

            // Include cannot order a child collection, so the lines are sorted in memory by Indice
            // after loading.
            r.Lignes.Sort((x, y) => x.Indice.CompareTo(y.Indice));
            return r;
        }

        /// <summary>
        /// Returns the tracked order row alone, or null when the id is unknown; no lines, details
        /// or states are loaded.
        /// </summary>
        public Commande ObtenirCommandeSansEnfants(string commandeId)
        {
            return ContexteDb.Commandes.FirstOrDefault(x => x.Id == commandeId);
        }

        /// <summary>
        /// The ids become an IN list in SQL; when lectureSeule is true, the returned orders are not
        /// tracked by the context.
        /// </summary>
        public IEnumerable<Commande> ObtenirCommandesSansEnfants(List<string> commandesId, bool lectureSeule)
        {
            IQueryable<Commande> r = ContexteDb.Commandes.Where(x => commandesId.Contains(x.Id));
            if (lectureSeule)
            {
                r = r.AsNoTracking();
            }

            return r;
        }

        /// <summary>
        /// Runs the line query for one order and maps each dynamic row onto a view object. The
        /// factory lets callers choose the view type; it must return a VueLigneCommande or a
        /// subtype, because the result is cast with as. When the factory is null, a plain
        /// VueLigneCommande is built.
        /// </summary>
        internal List<VueLigneCommande> ObtenirLigneCommandes(string commandeId, bool donneesApi, Func<IVueLigneCommande> obtenirVueLigne)
        {
            var sql = RequeteVueLigneCommande;
            var retval = new List<VueLigneCommande>();

            foreach (var ligne in ContexteDb.Database.DynamicSqlQuery(sql, new System.Data.SqlClient.SqlParameter("@CommandeId", commandeId)))
            {
                // A null or empty product designation stays null; any other value is trimmed.
                string dVELTAVIK = !string.IsNullOrEmpty(ligne.DesignationVELTAVIK) ? ligne.DesignationVELTAVIK.Trim() : null;

                var vueLigneCommande = obtenirVueLigne == null ? new VueLigneCommande() : obtenirVueLigne() as VueLigneCommande;

                vueLigneCommande.ProduitId = ligne.ProduitId;
                vueLigneCommande.Id = ligne.Id;
                vueLigneCommande.Indice = ligne.Indice;
                vueLigneCommande.NomFournisseur = ligne.NomFournisseur;
                vueLigneCommande.FournisseurId = ligne.FournisseurId;
                vueLigneCommande.Famille = ligne.Code;
                vueLigneCommande.DesignationVELTAVIK = dVELTAVIK;
                vueLigneCommande.DesignationFournisseur = ligne.Designation;
                // The stored integer is cast to ETypeLigneCommande, and its description text is
                // shown instead of the number.
                vueLigneCommande.TypeLigneCommande = ((ETypeLigneCommande)ligne.TypeLigneCommande).GetDescription();
                vueLigneCommande.Marque = ligne.Marque;
                vueLigneCommande.Reference = ligne.Reference;
                vueLigneCommande.QuantitePCB = ligne.QuantitePCB;
                vueLigneCommande.QuantiteDemandee = ligne.QuantiteDemandee;
                vueLigneCommande.PrixUnitaire = ligne.PU;
                vueLigneCommande.TauxTVA = ligne.TauxTVA;
                vueLigneCommande.PCB = ligne.PCB;
                vueLigneCommande.UC = ligne.UC;
                vueLigneCommande.TarifId = ligne.TarifId;
                // A line is flagged as dereferenced when its product is inactive or the current
                // time lies before DateDebut or after DateFin.
                vueLigneCommande.ProduitDereference = ligne.Actif == false || DateTimeOffset.Now < ligne.DateDebut || DateTimeOffset.Now > ligne.DateFin;

                // Only the subtype carries CommandeId, so it is filled only when the factory
                // produced one.
                if (vueLigneCommande is VueLigneCommandeAvecId)
                {
                    (vueLigneCommande as VueLigneCommandeAvecId).CommandeId = commandeId;
                }

                retval.Add(vueLigneCommande);
            }
            return retval;
        }

        /// <summary>
        /// Runs one SQL query per order id and concatenates the results. The factory always yields
        /// VueLigneCommandeAvecId, which is why the Cast cannot fail and each view gets its
        /// CommandeId. An empty list gives an empty result.
        /// </summary>
        internal List<VueLigneCommandeAvecId> ObtenirLigneCommandes(List<string> commandesId)
        {
            List<VueLigneCommandeAvecId> retval = new List<VueLigneCommandeAvecId>();
            foreach (var id in commandesId)
            {
                retval.AddRange(ObtenirLigneCommandes(id, false, () => new VueLigneCommandeAvecId()).Cast<VueLigneCommandeAvecId>());
            }

            return retval;
        }
        
        /// <summary>
        /// Inserts or updates an order and saves at once. When minimum is true, an existing order
        /// gets only its own row saved, without lines or details. For the monitored establishment,
        /// a debug mail is sent after the save.
        /// </summary>
        public void MajCommande(Commande commande, bool minimum)
        {
            const string Surveille = "CLIENTX";

            // Only orders whose EtablissementId equals this value trigger the debug report and
            // mail.
            var surveille = commande.EtablissementId == 113;
            string bodyGenere = null;


            // An untracked existence query decides insert versus update, whatever the entity's
            // current tracking state.
            var existe = ContexteDb.Commandes.AsNoTracking().Any(x => x.Id == commande.Id);
            if (surveille)
            {
                // The mail body is built before the save, so it reflects the order as the caller
                // passed it.
                bodyGenere = GenererBodyDebugCommande(commande);
            }

            if (existe)
            {
                commande.DateModification = DateTimeOffset.Now;
                ContexteDb.Entry(commande).State = EntityState.Modified;
            }
            else
            {
                // An order attached by the sync keeps its lines tracked; those flagged Deleted are
                // then left unchanged rather than taken out of the order.
                if (ContexteDb.Entry(commande).State == EntityState.Detached)
                {
                    commande.Lignes.RemoveAll(x => x.Deleted);
                }
                ContexteDb.Commandes.Add(commande);

                // Lines flagged Deleted that remain (for an order that was already attached) are
                // not added as new rows.
                foreach (var ligne in commande.Lignes)
                {
                    if (!ligne.Deleted)
                    {
                        ContexteDb.CommandeLignes.Add(ligne);
                    }
                }

                foreach (var detail in commande.DetailFournisseurs)
                {
                    ContexteDb.CommandeDetailFournisseurs.Add(detail);
                }
            } 

            // For a new order, the lines and details were already added above, so the sub-entity
            // saves run only for existing orders.
            if (!minimum && existe) // param minimum utilisé notamment pour maj l'état sans sauver les lignes etc...
            {
                SauverSousEntites(commande.Lignes);
                SauverSousEntites(commande.DetailFournisseurs, commande.Id);
            }

            // All changes go out in one SaveChanges. The debug mail comes after it, so a mail
            // failure cannot undo the save; it is rethrown with the ERREURDEBUG: prefix.
            ContexteDb.SaveChanges();
            try
            {
                if (surveille)
                {
                    EnvoiCommandePourDebug(commande, existe, Surveille, bodyGenere);
                }
            }
            catch (Exception exception)
            {
                throw new Exception("ERREURDEBUG:" + exception.Message, exception );
            }
        }

        /// <summary>
        /// Sends the debug mail with the serialised order and a purchase-order PDF attached. If
        /// building or sending the attachments fails, the same mail is sent without attachments and
        /// with a note appended to the body.
        /// </summary>
        private void EnvoiCommandePourDebug(Commande commande, bool modifie, string surveille, string bodyGenere)
        {
            var email = new ParamEmail(EnvoiDeMail.AdresseLog,
                string.Format("Commande E:{0} {1} {2} {3} (avant SaveChanges)", commande.EtablissementId, commande.Nom, modifie ? "modifiée" : "ajoutée", surveille), bodyGenere, ETypeSmtp.Log);
            // The copy recipient is added only when no debugger is attached.
            if (!Debugger.IsAttached)
            {
                email.CC = "dev@societe.example";
            }
            try
            {
                var generateur = new GenerateurBonCommande(
                    new ParametresBDC(true, DateTime.Now, true, false, ""));
                // The PDF is generated from ObtenirCommandeDetaillee, so it reads the lines from
                // the database as they stand after SaveChanges.
                MemoryStream streampdf = generateur.GenererStream(
                    ObtenirCommandeDetaillee(commande), commande.Etablissement); // Génération du stream pdf du document;

                var contenu = EnvoiDeMail.ObtenirSerialization(commande);
                contenu.Add(commande.Nom + ".pdf", streampdf);
                EnvoiDeMail.EnvoiMailAvecPiecesJointes(email, contenu); //Envoi l'email avec différentes versions en PJ
            }
            catch (Exception)
            {
                email.CorpsHtml += "<br/><strong>Exception lors de l'envoi XML de la commande</br>";
                EnvoiDeMail.EnvoiMail(email);
            }
        }

        /// <summary>
        /// générér le corp du mail
        /// </summary>
        /// <param name="commande"></param>
        /// <returns></returns>
        private static string GenererBodyDebugCommande(Commande commande)
        {
            // HttpContext.Current is null outside a web request; in that case the request path
            // part is left empty.
            var bodyGenere = "Requete : " + HttpContext.Current?.Request.Path + "</br>";
            bodyGenere += $"{commande.Nom} NbLignes:{commande.NbLignes}/{commande.NbLignesTotal}<br/>" +
                        $" Totaux : {commande.Total} HT {commande.TotalTTC} TTC <br/>";
            bodyGenere += "Utilisateur : " + HttpContext.Current?.User.Identity.Name + "<br/>";
            bodyGenere += "CommandeId : " + commande.Id + "<br/>";
            if (commande.DetailFournisseurs != null && commande.DetailFournisseurs.Any())
            {
                bodyGenere += "Détail par fournisseur<br/>";
                foreach (var ligne in commande.DetailFournisseurs)
                {
                    bodyGenere += $"Etat : {ligne.FlagSynchro} /FournisseurId {ligne.FournisseurId} /Total {ligne.TotalHDT} €<br>";
                }
            }
            return bodyGenere;
        }

        /// <summary>
        /// Builds the detailed view used for the PDF. It reads the lines through the SQL query, and
        /// it loads untracked only the suppliers named in the order's supplier details, together
        /// with their depots.
        /// </summary>
        private VueCommandeDetaillee ObtenirCommandeDetaillee(Commande commande)
        {
            var details = ObtenirLigneCommandes(commande.Id, false, null);
            var idfournisseurs = commande.DetailFournisseurs.Select(x => x.FournisseurId).ToList();
            var fournisseurs = ContexteDb.Fournisseurs.AsNoTracking()
                .Where(x => idfournisseurs.Contains(x.FournisseurId))
                .Include(x => x.DepotFournisseurs).ToList();
            return new VueCommandeDetaillee()
            {
                CommandeId = commande.Id,
                HashCode = commande.GetVersionUnique(),
                PeutEtreMisAJour = commande.PeutEtreMisAjour,
                NomCommande = commande.Nom,
                LignesCommande = details,
                DetailFournisseurs = ObtenirDetailsDesFournisseurs(commande, fournisseurs),
                DateModification = commande.DateModification,
                EtablissementId = commande.EtablissementId,
            };
        }
        
        /// <summary>
        /// Lines flagged Deleted are marked for deletion; every other line is inserted or updated
        /// by key through AddOrUpdate. The list is copied first so state changes cannot disturb the
        /// enumeration.
        /// </summary>
        private void SauverSousEntites(List<CommandeLigne> lignes)
        {
            foreach (var ligne in lignes.ToList())
            {
                if (ligne.Deleted)
                {
                    ContexteDb.Entry(ligne).State = EntityState.Deleted;
                }
                else
                {
                    ContexteDb.CommandeLignes.AddOrUpdate(ligne);
                }
            }
        }
        
        /// <summary>
        /// Saves the per-supplier details according to FlagSynchro. S marks a detail for deletion
        /// and A marks it as added. M inserts the detail when no row for that supplier exists for
        /// this order in the database, and updates it otherwise. Before any state change, every
        /// added or modified detail is validated through its data annotations, and the first
        /// invalid one throws a ValidationException.
        /// </summary>
        private void SauverSousEntites(List<CommandeDetailFournisseur> lignes, string commandeId)
        {
            foreach (var ligne in lignes.Where(x => x.EstModifie || x.EstAjoutee))
            {
                var validationContext = new ValidationContext(ligne);
                var validationResults = new List<ValidationResult>();
                var isValid = Validator.TryValidateObject(ligne, validationContext, validationResults);
                if (!isValid)
                {
                    throw new ValidationException(ExceptionHelper.GenererMessageErreur(validationResults, ligne));
                }
            }

            // Kept as a query, not a list, so each Any below runs its own database check against
            // the stored rows.
            var dbdetails = ContexteDb.CommandeDetailFournisseurs.AsNoTracking().Where(x => x.CommandeId == commandeId);

            foreach (var ligne in lignes.Where(x => x.FlagSynchro == "S").ToList())
            {
                ContexteDb.Entry(ligne).State = EntityState.Deleted;
            }

            foreach (var ligne in lignes)
            {
                bool existe = dbdetails.Any(x => x.FournisseurId == ligne.FournisseurId);
                if (ligne.FlagSynchro == "S" & existe)
                {
                    ContexteDb.Entry(ligne).State = EntityState.Deleted;
                }

                if (ligne.FlagSynchro == "A")
                {
                    ContexteDb.Entry(ligne).State = EntityState.Added;
                }

                if (ligne.FlagSynchro == "M")
                {
                    if (!existe)
                    {
                        ContexteDb.Entry(ligne).State = EntityState.Added;
                    }
                    else
                    {
                        ContexteDb.Entry(ligne).State = EntityState.Modified;
                    }
                }
            }

            // Runs only after every entry state has been set from the flags.
            lignes.NettoyerSynchronisation();
        }
        #endregion
        #region méthodes internes 

        /// <summary>
        /// Builds one view per supplier detail of the order. Each detail's FournisseurId must match
        /// exactly one entry in fournisseurs, because Single throws when there is no match or more
        /// than one. commande.Etablissement.InfoFournisseurs must also be loaded.
        /// </summary>
        internal List<VueCommandeFournisseur> ObtenirDetailsDesFournisseurs(Commande commande, List<FournisseurAbstrait> fournisseurs)
        {
            var retval = new List<VueCommandeFournisseur>();

            foreach (var dbDetail in commande.DetailFournisseurs)
            {
                var fournisseur = fournisseurs.Single(x => x.FournisseurId == dbDetail.FournisseurId);
                var vue = new VueCommandeFournisseur()
                {
                    FournisseurId = dbDetail.FournisseurId,
                    BonDeCommande = dbDetail.BonDeCommande,
                    Validation = dbDetail.Validation,
                    DateLivraisonSouhaitee = dbDetail.DateLivraisonSouhaitee?.ToUniversalTime(),
                    NbLignes = dbDetail.NbLignes,
                    TotalHDT = dbDetail.TotalHDT,
                    NomFournisseur = fournisseur.RaisonSociale,
                    FrancoHT = fournisseur.FrancoPort,
                    EstActif =  fournisseur.Actif
                };

                ObtenirNomDepot(commande, vue, fournisseur);

                var ifournisseur = commande.Etablissement.InfoFournisseurs.FirstOrDefault(x => x.FournisseurId == vue.FournisseurId);
                if (ifournisseur != null)
                {
                    vue.JoursLivraison = ifournisseur.JoursLivraison;
                }

                retval.Add(vue);
            }

            return retval;
        }
        /// <summary>
        /// Sets the depot name and validity on the view. The depot comes from the establishment's
        /// setting for this supplier, read from the loaded collection or queried when that
        /// collection is null. It counts as valid only if it is among the depots that deliver the
        /// establishment.
        /// </summary>
        private void ObtenirNomDepot(Commande commande, VueCommandeFournisseur vue, FournisseurAbstrait f)
        {
            int? depotId = null;
            var etab = commande.Etablissement;

            EtablissementInfoFournisseur ifournisseur;
            if (etab.InfoFournisseurs == null)
            {
                ifournisseur = ContexteDb.EtablissementInfoFournisseurs.FirstOrDefault(x => x.EtablissementId == etab.EtablissementId && x.FournisseurId == vue.FournisseurId);
            }
            else
            {
                ifournisseur = etab.InfoFournisseurs.FirstOrDefault(x => x.FournisseurId == vue.FournisseurId);
            }

            if (ifournisseur != null)
            {
                depotId = ifournisseur.DepotFournisseurId;
            }

            var depots = f.ObtenirDepotsLivrant(etab);

            if (depotId.HasValue)
            {
                var depot = depots.FirstOrDefault(x => x.DepotFournisseurId == depotId.Value);
                if (depot != null)
                {
                    vue.EstDepotValide = true;
                    vue.NomDepot = depot.RaisonSociale;
                }

            }

            // This fallback also applies when a depot is configured but is not among the
            // delivering depots. With one delivering depot, that depot is taken and marked valid.
            // With three, the name reads "3 dépôts possibles" and validity stays false, as it does
            // with none.
            if (string.IsNullOrEmpty(vue.NomDepot))
            {
                switch (depots.Count)
                {
                    case 0:
                        vue.NomDepot = "Aucun dépôt";
                        break;

                    case 1:
                        vue.NomDepot = depots[0].RaisonSociale;
                        vue.EstDepotValide = true;
                      
                        break;

                    default:
                        vue.NomDepot = string.Format("{0} dépôts possibles", depots.Count);
                        break;
                }
            }
        }

        #endregion

        #region suppression et mise a jour commande

        /// <summary>
        /// Saves only the order row with a new modification date; lines and details are not
        /// touched.
        /// </summary>
        public void SauverJusteCommande(Commande commande)
        {
            commande.DateModification = DateTimeOffset.Now;
            ContexteDb.Entry(commande).State = EntityState.Modified;
            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// When deconnecte is true, the order is only flagged Deleted, and SaveChanges also saves
        /// anything else the context tracks. Otherwise, batch deletes run directly against the
        /// database: supplier details, then lines, then the order row, so the children are removed
        /// before the order.
        /// </summary>
        public void SupprimerCommande(Commande c, bool deconnecte)
        {
            if (deconnecte )
            {
                c.Deleted = true;
                ContexteDb.SaveChanges();
                return;
            }
            else
            {
                ContexteDb.CommandeDetailFournisseurs.Where(x => x.CommandeId == c.Id).Delete();
                ContexteDb.CommandeLignes.Where(x => x.CommandeId == c.Id).Delete();
                ContexteDb.Commandes.Where(x => x.Id == c.Id).Delete();
            }
        }

        #endregion

        #region etats des commandes


        /// <summary>
        /// The ids are materialised first, then used as an IN list. The returned orders are
        /// tracked.
        /// </summary>
        public IEnumerable<Commande> ObtenirCommandesAvecEtatOuvert(string idEtat)
        {
            var query = ContexteDb.EtatsParCommande.AsNoTracking()
               .Where(x => x.EtatCommandeId == idEtat && x.TermineLe == null)
               .Select(x => x.CommandeId)
               .ToList();

            return ContexteDb.Commandes.Where(x => query.Contains(x.Id));
        }

        public EtatParCommande ObtenirEtatCommande(string idCommande)
        {
            // A validation state, even closed, comes before the open state, and the latest first,
            // so that the callers can print its date once the order has moved on.
            return ContexteDb.EtatsParCommande.AsNoTracking()
                .Where(x => (x.TermineLe == null || x.EtatCommandeId == ConstantesEtatsCommandes.EnAttenteValidationGestion) && x.CommandeId == idCommande)
                .OrderByDescending(x => x.EtatCommandeId == ConstantesEtatsCommandes.EnAttenteValidationGestion)
                .ThenByDescending(x => x.AffecteLe)
                .FirstOrDefault();
        }
        /// <summary>
        /// Returns the id of the order's single open state, or null when none is open.
        /// SingleOrDefault throws if more than one state is open.
        /// </summary>
        public string ObtenirEtatCommandeNonTermine(string idCommande)
        {
            return ContexteDb.EtatsParCommande.AsNoTracking().Where(x => x.TermineLe == null && x.CommandeId == idCommande)
                .Select(x => x.EtatCommandeId)
                .SingleOrDefault();
        }
        public bool CommandeEstTransferee(string idCommande)
        {
            return ObtenirEtatCommandeNonTermine(idCommande) == ConstantesEtatsCommandes.HodisFait;
        }
        public bool CommandeEstEnvoyeeEnValidation(string idCommande)
        {
            return ObtenirEtatCommandeNonTermine(idCommande) == ConstantesEtatsCommandes.EnAttenteValidationGestion;
        }
        /// <summary>
        /// An order counts as finished once it is transferred, or once its validation state has
        /// been closed at any time.
        /// </summary>
        public bool CommandeEstTerminee(string idCommande)
        {
            if (CommandeEstTransferee(idCommande))
            {
                return true;
            }

            return ContexteDb.EtatsParCommande.AsNoTracking().Any(x => x.EtatCommande.EtatCommandeId ==
                                                               ConstantesEtatsCommandes.EnAttenteValidationGestion &&
                                                               x.TermineLe != null &&
                                                               x.CommandeId == idCommande
            );
        }

        /// <summary>
        /// Loads every third-party product mapping into memory once. It returns false as soon as
        /// one product id has no mapping with a non-blank third-party id, and true otherwise,
        /// including for an empty list.
        /// </summary>
        public bool AffectationsManquantes(List<string> idProduits)
        {
            var affectations = ContexteDb.TiersProduits.AsNoTracking().ToList();
            foreach (var idProduit in idProduits)
            {
                if (!affectations.Any(x => x.AgapProduitId == idProduit && !string.IsNullOrWhiteSpace(x.ProduitTiersId)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stamps the current time on every state row of the given id for these orders; the filter
        /// does not look at TermineLe.
        /// </summary>
        public void FermerEtat(List<string> ids, string idEtat)
        {
            foreach (var etat in ContexteDb.EtatsParCommande.Where(x => x.EtatCommandeId == idEtat && ids.Contains(x.CommandeId)).ToList())
            {
                etat.TermineLe = DateTimeOffset.Now;
            }
            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Adds one new open state per order and saves them in a single SaveChanges; existing open
        /// states are not closed here.
        /// </summary>
        public void AffecterEtat(List<string> ids, string idEtat)
        {
            foreach (var id in ids)
            {
                var etat = new EtatParCommande(idEtat, id);
                ContexteDb.EtatsParCommande.Add(etat);
            }

            ContexteDb.SaveChanges();
        }

        #endregion


        /// <summary>
        /// Returns the orders of the given establishments, including deleted ones, and untracked
        /// when lectureSeule is true.
        /// </summary>
        public IQueryable<Commande> ObtenirCommandesPourEtablissements(List<int> etablissementsId, bool lectureSeule)
        { 
            IQueryable<Commande> r = ContexteDb.Commandes.Where(x => etablissementsId.Contains(x.EtablissementId));
            if (lectureSeule)
            {
                r = r.AsNoTracking();   
            }
            return r;
        }

        public IQueryable<Commande> ObtenirToutesCommandes(bool lectureSeule)
        {
            IQueryable<Commande> r = ContexteDb.Commandes.AsQueryable();
            if (lectureSeule)
            {
                r = r.AsNoTracking();
            }

            return r;
        }

        /// <summary>
        /// Selects orders that have at least one supplier detail whose desired delivery day falls
        /// between debut and fin, counting whole days. Distinct removes the repeats that occur when
        /// an order has several matching details. The -1 conventions for etablissementId and nb
        /// work as in ListeCommandes.
        /// </summary>
        public IQueryable<Commande> ListeCommandesParSemaine(DateTime debut, DateTime fin, int etablissementId, int nb, bool trieParModification, int? utilisateurId)
        {
            var commandeIds = ContexteDb
                .CommandeDetailFournisseurs.Where(x => DbFunctions.TruncateTime(x.DateLivraisonSouhaitee) >= DbFunctions.TruncateTime(debut) && DbFunctions.TruncateTime(x.DateLivraisonSouhaitee) <= DbFunctions.TruncateTime(fin))
                .Where(d => d.Commande.Deleted == false)
                .Select(x => x.Commande)
                .Distinct();
                 
            var r = commandeIds;

            if (etablissementId != -1)
            {
                r = r.Where(x => x.EtablissementId == etablissementId);
            }

            if (utilisateurId.HasValue)
            {
                r = r.Where(x => x.UtilisateurId == utilisateurId);
            }

            // Sorting precedes Take, so nb keeps the most recent orders.
            r = trieParModification ? r.OrderByDescending(x => x.DateModification) : r.OrderByDescending(x => x.DateCreation);

            if (nb != -1)
            {
                r = r.Take(nb);
            }

            return r;
        }
    }
}
