/*
 * Creates or migrates the application database, and fills it with reference and sample data when
 * it has just been created. InitializeDatabase runs pending migrations on an existing database
 * whose model no longer matches, or creates a missing database and calls Seed, which hands off to
 * InitialiserDb. InitialiserDb loads families, rates, suppliers, depots and products from XML
 * files located by ObtenirChemin, and bulk-writes tariffs and supplier rates. It then builds
 * users, establishments, orders, selections, options, local suppliers and special offers through
 * the domain layer. The static helpers share _accesDonnees, _familles, IdProduits and ConvFournId,
 * so they only work in the order InitialiserDb calls them.
 */
using IxneRo;
using IxneRo.Helpers;
using IxneRo.Identite;
using IxneRo.Interface;
using IxneRo.Infrastructure;
using BulkWriter;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Migrations;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Configuration = MercuDynDonnees.Migrations.ConfigurationMercuDynDB;

namespace MercuDynDonnees
{
    /// <summary>
    /// EF calls the explicit IDatabaseInitializer&lt;TContext&gt; implementation below for
    /// TContext. The base create-if-missing class contributes the Seed hook that this
    /// implementation calls after it creates the database. TConfiguration needs a parameterless
    /// constructor because both constructors build the migrations configuration with new().
    /// </summary>
    public class CreateOrMigrateDatabaseInitializer<TContext, TConfiguration>
        : CreateDatabaseIfNotExists<MercuDynContexte>, IDatabaseInitializer<TContext>
        where TContext : DbContext
        where TConfiguration : DbMigrationsConfiguration<TContext>, new()
    {
        /// <summary>
        /// Fixed Id given to the client-specific product in CreerProduitsClients. CreerBio uses it
        /// again to put that product in the BIO range, so the product must exist before that call.
        /// </summary>
        public const string IdProduitClient = "PRODUITIDCLIENT";
        /// <summary>
        /// Set at the start of InitialiserDb and read by every static helper below. Calling a
        /// helper before InitialiserDb has run finds it null.
        /// </summary>
        private static AccesDonnees _accesDonnees;

        /// <summary>
        /// Migrations configuration used by DbMigrator when an existing database does not match the
        /// model. Seed also reads its BaseVide flag.
        /// </summary>
        private readonly DbMigrationsConfiguration _configuration;
        /// <summary>
        /// Maps each supplier id read from Fournisseur.xml to the id it was inserted with.
        /// ChargerFournisseurs clears and fills it, and ChargerFournisseurFamilles reads it, so the
        /// supplier load must come first.
        /// </summary>
        private static readonly Dictionary<int, int> ConvFournId = new Dictionary<int, int>();
        /// <summary>
        /// Product ids in the row order of Produit.xml. Orders built later pick products by
        /// position, for example IdProduits[906]. ChargerProduits never clears the list, so a
        /// second load in the same process appends to the earlier ids and the positions change.
        /// </summary>
        private static readonly List<string> IdProduits = new List<string>();
        /// <summary>
        /// Families read back after the optional XML load. CreerFournisseurLocal and the local
        /// product imports look families up here by Code.
        /// </summary>
        private static List<Modeles.Familles.Famille> _familles;

        /// <summary>
        /// Only ConfigurationMercuDynDB carries the BaseVide flag. With any other configuration
        /// type the argument is ignored.
        /// </summary>
        public CreateOrMigrateDatabaseInitializer(bool baseVide)

        {
            _configuration = new TConfiguration();
            if (_configuration is Configuration conf)
            {
                conf.BaseVide = baseVide;
            }
        }

        /// <summary>
        /// Setting TargetDatabase makes DbMigrator work against this connection string. BaseVide
        /// keeps the configuration's default value.
        /// </summary>
        public CreateOrMigrateDatabaseInitializer(string connection)

        {
            var cfg = new TConfiguration();
            cfg.TargetDatabase = new System.Data.Entity.Infrastructure.DbConnectionInfo(connection);
            _configuration = cfg;
        }

        void IDatabaseInitializer<TContext>.InitializeDatabase(TContext context)
        {
            try
            {
                // Three outcomes: an existing, compatible database is left as it is; an existing,
                // incompatible one is migrated; a missing one is created and seeded.
                if (context.Database.Exists())
                {
                    // Passing false means a database with no model metadata is not treated as
                    // compatible, so the migrator runs in that case too.
                    if (!context.Database.CompatibleWithModel(false))
                    {
                        var migrator = new DbMigrator(_configuration);
                        // Applies every pending migration up to the latest one known to
                        // _configuration.
                        migrator.Update();
                    }
                }
                else
                {
                    context.Database.Create();

                    // Seed takes a MercuDynContexte, so the cast only suits initializers whose
                    // TContext is that context type.
                    var meContext = context as MercuDynContexte;
                    Seed(meContext);
                    // Commits whatever the seed steps left tracked without saving them themselves.
                    context.SaveChanges();
                }
            }
            catch (SqlException )
            {
                throw;
            }
        }

        /// <summary>
        /// The BaseVide flag is only read when the configuration is ConfigurationMercuDynDB. With
        /// any other configuration type InitialiserDb is skipped.
        /// </summary>
        protected override void Seed(MercuDynContexte context)
        {
            // Turns off EF's SQL logging for the seed, which runs a large number of statements.
            context.Database.Log = null;
            if (_configuration is Configuration conf)
            {
                InitialiserDb(context, conf.BaseVide);
            }
            base.Seed(context);
        }

        /// <summary>
        /// Entry point for filling the database, and also usable directly without the initializer.
        /// With baseVide true it only creates the admin user and the global parameters. Otherwise
        /// it also loads the reference XML files, sample orders, options, local suppliers and
        /// imports. The steps depend on one another: families before products, suppliers before the
        /// supplier-family links, and products before orders.
        /// </summary>
        public static void InitialiserDb(MercuDynContexte context, bool baseVide)
        {
            GenerateurExcel.ReglerLicenseGemBox();
            // Automatic change detection and audit tracking are turned off so the bulk inserts
            // stay fast. They are switched back on around the order steps and off again before the
            // imports.
            context.Configuration.AutoDetectChangesEnabled = false;
            TrackerEnabledDbContext.Common.Configuration.GlobalTrackingConfig.Enabled = false;
            context.NePasUtiliserMemoryCache = true;
            _accesDonnees = new AccesDonnees(new MockServiceIdentite(1), context);
            // Existing families mean the database is already filled, so the method stops here.
            // This makes a repeated call harmless.
            if (_accesDonnees.DomaineMercuriale.ObtenirFamilles().Any())
            {
                return;
            }

            var sw = new Stopwatch();
            if (!baseVide)
            {
                ChargerFamilles(context);
                ChargerTaux(context);
                ChargerFournisseurs(context);
                ChargerDepotFournisseurs(context);
                // Needs ConvFournId, which ChargerFournisseurs has just filled.
                ChargerFournisseurFamilles();
            }

            _familles = _accesDonnees.DomaineMercuriale.ObtenirFamilles().ToList();

            // Users 1 and 3 are read back here. In the full path, AjouterUtilisateurs must have
            // created both, each with establishments.
            AjouterUtilisateurs(baseVide);
            var u = _accesDonnees.DomaineUtilisateur.ObtenirUtilisateurComplet(1, false);
            var uPaid = _accesDonnees.DomaineUtilisateur.ObtenirUtilisateurComplet(3, false);

            var paramGlobal = _accesDonnees.DomaineGeneral.ObtenirParametres(true);
            // The application title depends on whether the base is empty. The parameters are saved
            // through the domain layer, and the context is saved right after.
            paramGlobal.TitreApplication = baseVide ? "TitreApplication" : "Zalvotia";
            paramGlobal.UrlFichesTechniques = "https://stockage.example/fichestech/";
            _accesDonnees.DomaineGeneral.SauverParametres(paramGlobal);

            context.SaveChanges();

            if (baseVide)
            {
                return;
            }

            sw.Restart();
            // Creates 100 sample ingredients. ChargerProduits spreads them over the products in
            // turn by row index.
            var lIng = new List<Ingredient>();
            for (int i = 0; i < 100; i++)
            {
                lIng.Add(new Ingredient(null, "Ingredient" + i)
                {
                    UniteProduction = "KG"
                });
            }
            context.Ingredients.AddRange(lIng);

            ChargerProduits(context, lIng);
            // top
            ((Produit)context.Produits.SingleOrDefault(x => x.Id == "BOF000002")).EstTop = true;
            sw.Stop();
            System.Diagnostics.Trace.WriteLine($"Initialisation produits en {(decimal)sw.ElapsedMilliseconds / 1000}s ");

            sw.Restart();
            ChargerTarifsVersion4(context);
            sw.Stop();
            System.Diagnostics.Trace.WriteLine($"Initialisation tarifs en {(decimal)sw.ElapsedMilliseconds / 1000}s ");

            // Change detection is switched back on because the order and option steps that follow
            // change loaded entities.
            context.Configuration.AutoDetectChangesEnabled = true;
            ChargerTauxFournisseurs(context);

            // Orders are created for the establishments with ids 1 and 2 of user 1.
            // AjouterCommande throws when the user has no establishment with the requested id.
            AjouterCommande(u, 1, context, "Initialisation");
            AjouterCommande(u, 2, context, "Initialisation");
            System.Threading.Thread.Sleep(200);
            
            // avec vieux tarifs
            var c3 = AjouterCommande(u, 1, context, "Initialisation Avec Vieux Tarif (Assiettes)");
            // Uses the default tariff choice, so the first supplier offer for quantity 5 is
            // attached.
            AjouterUnProduitDansCommande("ENT000004", c3, 5, _accesDonnees.DomaineMercuriale, u.Etablissements.First());

            // l'un des deux packages doit être consolidé dans l'autre
            var tarifs = _accesDonnees.DomaineFournisseur.ObtenirTarifs("EPI000168", 10, u);
            // Passing an explicit tariff id forces the line onto that tariff.
            // AjouterUnProduitDansCommande then looks it up among the offers for quantity 10 at a
            // fixed date, and throws if that offer is not returned.
            AjouterUnProduitDansCommande("EPI000168", c3, 10, _accesDonnees.DomaineMercuriale, u.Etablissements.First(), tarifs.First().Id);
            System.Threading.Thread.Sleep(1000);

            _accesDonnees.DomaineCommande.Sauver(c3);
            System.Threading.Thread.Sleep(1000);

            // Commande Longue
            AjouterCommandeLongue(u, 1, context, "Commande Longue");

            // Fournisseur préféré pour un produit (les deux photos produit sont necessaires pour cela)
            _accesDonnees.DomaineUtilisateur.MettreAJourChoixFournisseur(
                new VueChoixFournisseur(u.Etablissements.First().EtablissementId, 12, 20, false));

            // création des produits clients
            CreerProduitsClients(_accesDonnees.DomaineMercuriale, _accesDonnees.DomaineFournisseur, u);

            // Sélection
            AjouterSelection(u.UtilisateurId);
            System.Threading.Thread.Sleep(1000);

            // Commande sans fournisseur (cad en brouillon)
            string idCommandeSansFournisseur = _accesDonnees.DomaineCommande.CreerCommande("Sans fournisseur", u.Etablissements.First().EtablissementId, u.UtilisateurId);
            var csf = _accesDonnees.DomaineCommande.ObtenirCommandeSiAuthorise(idCommandeSansFournisseur, false);
            // A null tariff id adds each product line without choosing a supplier. Positions 4 and
            // 906 require Produit.xml to hold at least 907 rows.
            AjouterUnProduitDansCommande(IdProduits[4], csf, 5, _accesDonnees.DomaineMercuriale, u.Etablissements.First(), null);
            AjouterUnProduitDansCommande(IdProduits[906], csf, 11.2m, _accesDonnees.DomaineMercuriale, u.Etablissements.First(), null);
            AjouterUnProduitDansCommande("BOF000179", csf, 12, _accesDonnees.DomaineMercuriale, u.Etablissements.First(), null);
            _accesDonnees.DomaineCommande.Sauver(csf);

            // Commentaires
            string idCommandeCommentaires = _accesDonnees.DomaineCommande.CreerCommande("Commentaires", u.Etablissements.First().EtablissementId, u.UtilisateurId);
            // The detailed view of the new order is the object the comment lines are added to, and
            // MajLignes then persists its LignesCommande.
            VueCommandeDetaillee commandeDetaillee = _accesDonnees.DomaineCommande.ObtenirCommandeDetaillee(idCommandeCommentaires, u);
            var fournisseur = _accesDonnees.DomaineFournisseur.ObtenirFournisseur(11, false, true);
            // Adds 94 comment lines, numbered 1 to 94, all attached to supplier 11. Quantities and
            // the last numeric argument grow with i, for example i = 10 gives 10 and 20.
            for (int i = 1; i < 95; i++)
            {
                commandeDetaillee.AjouterCommentaire(i.ToString(), "ref" + i, 0, null, i, 5.5m, i * 2, fournisseur);
            }
            _accesDonnees.DomaineCommande.MajLignes(commandeDetaillee.LignesCommande, idCommandeCommentaires);
            // HODIS et FourLoc
            _accesDonnees.DomaineGeneral.AjouterOption("HODIS", "Intégration HODIS");
            _accesDonnees.DomaineGeneral.AjouterOption("FourLoc", "Fournisseurs Locaux");
            _accesDonnees.DomaineIntegration.AjouterTierApplicatif("HODIS", "Hodis de Berger-Levrault");
            _accesDonnees.DomaineUtilisateur.GererOptionPour(u.UtilisateurId, "HODIS", true);
            _accesDonnees.DomaineUtilisateur.GererOptionPour(u.UtilisateurId, "FourLoc", true);
            _accesDonnees.DomaineUtilisateur.GererOptionPour(uPaid.UtilisateurId, "FourLoc", true);
            
            // Creates the two order states before c3 is moved into the first of them.
            _accesDonnees.DomaineCommande.AjouterEtatCommande(ConstantesEtatsCommandes.PourHodis, "A transférer vers Hodis");
            _accesDonnees.DomaineCommande.AjouterEtatCommande(ConstantesEtatsCommandes.HodisFait, "Transféré vers Hodis");
            _accesDonnees.DomaineCommande.AffecterEtatACommande(c3.Id, ConstantesEtatsCommandes.PourHodis);
            _accesDonnees.DomaineCommande.AffecterEtatACommande(c3.Id, ConstantesEtatsCommandes.PourHodis);

            // Change detection is turned off again for the supplier creation and the spreadsheet
            // imports that follow.
            context.Configuration.AutoDetectChangesEnabled = false;
            // faire fournisseur local
            CreerFournisseurLocal("Paul_MARTIN", u.Etablissements.Single(x => x.CodePostal == "11000").EtablissementId,
                "11000", ImportationLocaux.NomCourtRamon);
            CreerFournisseurLocal(ImportationLocaux.NomTestLocal, uPaid.Etablissements.First().EtablissementId, "99000",
                 "TEST");
            sw.Restart();
            // Importation : Importation complete 190s -> IMPORTANT : lancer l'initialisation db puis virer db
            ImportationLocaux.ImporterProduitsEtTarifs(
                    _familles.Single(x => x.Code == "BOF").FamilleId,
                    u.UtilisateurId, ObtenirChemin("bof AVRIL2016.xlsx"), _accesDonnees, null);
            ImportationLocaux.ImporterProduitsEtTarifs(
                    _familles.Single(x => x.Code == "BGO").FamilleId,
                    u.UtilisateurId, ObtenirChemin("bof AVRIL2016.xlsx"), _accesDonnees, "BGO");
            sw.Stop();
            System.Diagnostics.Trace.WriteLine($"Initialisation Locaux en {(decimal)sw.ElapsedMilliseconds / 1000}s ");

            // Writes one inventory line for product VOL000012 through AjouterOuModifierInventaire.
            var invent = new VueInventaire(2);
            invent.Lignes.Add(new VueInventaireLigne("VOL000012", 12, 8));
            _accesDonnees.DomaineUtilisateur.AjouterOuModifierInventaire(invent, null, true);

            // These steps run last because CreerBio needs the client product and CreerSpeciaux
            // needs the suppliers loaded earlier.
            CreerSpeciaux();
            CreerBio();
            // Attaches a technical-sheet link to the tariff with reference 80015 of supplier 2.
            var fiche = new PropositionTarif() { Reference = "80015", FournisseurId = 2, FicheTech = "https://perdu.com" };
            _accesDonnees.DomaineFournisseur.AjouterOuModifierFicheTechnique(fiche, null, null, false);
        }

        private static void CreerBio()
        {
            // Creates the BIO range and puts six products in it, the client product among them.
            // Every id in the list must exist by then.
            var idGamme = _accesDonnees.DomaineMercuriale.CreerGamme("BIO", "Produits Bio", 1);
            var idProduitsBio = new List<string>() { "VOL000012", "BOF000179", "EPI000144", "CHA000057", "BGN000150", IdProduitClient };
            _accesDonnees.DomaineMercuriale.AffecterProduitsDansGamme(idProduitsBio, idGamme);
        }

        private static void CreerSpeciaux()
        {
            // The supplier is found by the name "brake" and cast to Fournisseur, so the lookup
            // must return that concrete type.
            var brake = (Fournisseur)_accesDonnees.DomaineFournisseur.ObtenirFournisseur("brake");
            var image = new Modeles.Fournisseurs.FournisseurImage(ETypeImage.Banniere, "Test.jpg", brake.FournisseurId)
            {
                Fournisseur = brake
            };
            // The banner image is added and saved straight through the context, before the special
            // offer is built on the same supplier.
            _accesDonnees.ContexteDb.FournisseursImages.Add(image);
            _accesDonnees.ContexteDb.SaveChanges();
            // The special offer runs from one year before now until ten years after now, so it is
            // active whenever the seeded data is used. After creation it is given rates M and P.
            var sp = new Speciaux("TestSpeciaux", brake.FournisseurId)
            {
                DateDebut = DateTimeOffset.Now.LocalDateTime.AddYears(-1),
                DateFin = DateTimeOffset.Now.LocalDateTime.AddYears(10),
                Section = "Section Test",
                Fournisseur = brake
            };
            _accesDonnees.DomaineSpeciaux.CreerOuMajSpeciaux(sp, false);
            _accesDonnees.DomaineSpeciaux.AffecterTaux(sp.SpeciauxId, new[] { "M", "P" });

            var infoAccueil = new InformationAccueil("Ceci est un Titre test", "Bloc d'information") { Couleur = "#FF0000" };
            _accesDonnees.DomaineGeneral.AjouterOuMajInformationAccueil(infoAccueil);
        }

        /// <summary>
        /// Creates a local supplier with a franco amount of 30.5 and placeholder address fields
        /// derived from its name. It adds one depot for department "11", links the supplier to
        /// establishment ide, and references the BOF, EPI and BGO families. Returns the new
        /// supplier id. _familles must already be loaded.
        /// </summary>
        private static int CreerFournisseurLocal(string nomFournisseur, int ide, string codePostal, string nomCourt)
        {
            var postier = new FournisseurLocal(30.5m, nomFournisseur, nomCourt)
            {
                Adresse1 = "A1" + nomFournisseur
                ,
                Adresse2 = "A2" + nomFournisseur
                ,
                Adresse3 = null
                ,
                CodePostal = codePostal
                ,
                DonneesSupplementaires = "{\"CM-Statut\":\"SARL\"}"
                ,
                Ville = "Ville" + nomFournisseur
                ,
                Contact = "Contact"
                ,
                Email = nomFournisseur + "EmailLocal@local.com"
                ,
                Tel = "TEstTel"
            };
            var i = _accesDonnees.DomaineFournisseur.CreerFournisseurLocal(postier);
            // The depot takes the id returned by CreerFournisseurLocal, so it is created after the
            // supplier exists.
            var depot = new DepotFournisseur("11", "Depot" + nomFournisseur, i);
            _accesDonnees.DomaineFournisseur.AjouterDepot(depot);
            _accesDonnees.DomaineUtilisateur.AffecterFournisseurLocal(i, ide);
            var ln = _familles.Where(x => x.Code == "BOF" || x.Code == "EPI" || x.Code == "BGO")
                .Select(x => x.FamilleId).ToList();
            // Replaces whatever families the supplier referenced before with the ids found in
            // _familles. A code that is missing from _familles is simply not included.
            _accesDonnees.DomaineFournisseur.RemplacerReferencementFamillesPar(ln, i);
            return i;
        }

        /// <summary>
        /// Deserializes FournisseurTaux.xml into XmlTauxFournisseur rows and writes them with
        /// BulkWriter over the raw connection string. EF change tracking is bypassed, and nothing
        /// in the context needs saving afterwards.
        /// </summary>
        private static void ChargerTauxFournisseurs(MercuDynContexte context)
        {
            Stopwatch sw = new Stopwatch();
            var fichierSql = ObtenirChemin("FournisseurTaux.xml");
            sw.Start();
            List<XmlTauxFournisseur> lTaux = new List<XmlTauxFournisseur>();
            XmlSerializer ser = new XmlSerializer(typeof(HF_DOCUMENTTauxFournissuer));
            HF_DOCUMENTTauxFournissuer res = (HF_DOCUMENTTauxFournissuer)ser.Deserialize(new StreamReader(fichierSql));
            lTaux = res.TauxFournisseurs;
            using (var bw = new BulkWriter<XmlTauxFournisseur>(context.ConnexionString))
            {
                bw.WriteToDatabase(lTaux);
            }

            sw.Stop();
            System.Diagnostics.Trace.WriteLine($"Initialisation FournisseurTaux en {(decimal)sw.ElapsedMilliseconds / 1000}s ");

        }

        /// <summary>
        /// Adds three client products for family 12 under user utilisateur: a category, a
        /// subcategory and a product that carries the fixed IdProduitClient id. The designations
        /// include the current time, so each run produces different labels.
        /// </summary>
        private static void CreerProduitsClients(Domaines.DomaineMercuriale domaineM, Domaines.DomaineFournisseur domaineF, Modeles.Utilisateur.Utilisateur utilisateur)
        {
            var p = new ProduitClient(12, utilisateur.UtilisateurId, EHierarchieProduit.Categorie)
            {
                Designation = "Cat " + DateTimeOffset.Now,
                Indice = 1
            };
            domaineM.AjouterProduitHorsMarche(p, true);

            p = new ProduitClient(12, utilisateur.UtilisateurId, EHierarchieProduit.SousCategorie)
            {
                Designation = "SousCat " + DateTimeOffset.Now,
                Indice = 2
            };
            domaineM.AjouterProduitHorsMarche(p, true);

            p = new ProduitClient(12, utilisateur.UtilisateurId, EHierarchieProduit.Produit)
            {
                Designation = "ProduitClient " + DateTimeOffset.Now,
                Id = IdProduitClient,
                Indice = 3
            };
            domaineM.AjouterProduitHorsMarche(p, false);
        }

        /// <summary>
        /// Creates one selection for family 12, reads it back with its products, adds BOF000003 and
        /// saves the selection through MettreAJourSelection.
        /// </summary>
        private static void AjouterSelection(int iduser)
        {
            // création 1 sélection
            string selectionId = _accesDonnees.DomaineUtilisateur.CreerSelection("Sel. BOF", 12, iduser);
            VueSelection selection = _accesDonnees.DomaineUtilisateur.ObtenirSelectionAvecProduits(selectionId);
            selection.AjouterProduit(_accesDonnees.DomaineMercuriale.ObtenirProduit("BOF000003", false));
            _accesDonnees.DomaineUtilisateur.MettreAJourSelection(selection);
        }

        /// <summary>
        /// Runs the whole file found by ObtenirChemin as one SQL command on the context's database.
        /// </summary>
        private static void ChargerSQL(string cheminSQL, MercuDynContexte context)
        {
            string script = File.ReadAllText(ObtenirChemin(cheminSQL));
            context.Database.ExecuteSqlCommand(script);
        }

        /// <summary>
        /// Creates the admin user 1, with rate M, or with no rate when the base is empty. In the
        /// full path it also creates two establishments for user 1, links a contact person to user
        /// 1, and creates users 3 and 4 with rate P and their own establishments.
        /// </summary>
        private static void AjouterUtilisateurs(bool baseVide)
        {
            _accesDonnees.DomaineUtilisateur.CreerUtilisateur(1,
                DateTimeOffset.Now.LocalDateTime.AddDays(-1), DateTimeOffset.Now.LocalDateTime.AddYears(10), baseVide?null:"M","Admin");
            if (baseVide)
            {
                return;
            }

            var etab = new Etablissement("Etablissement n1", "33100")
            {
                Adresse1 = "1 rue de l'Exemple"
                    ,
                Adresse2 = "LigneAdresse 2"
                    ,
                Adresse3 = "Ligne Adresse 3"
                    ,
                Ville = "Tresses"
                    ,
                Email = "mdupont@societe.example"
                    ,
                Tel = "01.00.00.00.00"
                    ,
                Contact = "Marc Dupont"
                    ,
                CommentairePourToutFournisseur = "La porte se situe sur l'arrière"
            };
            // Reading the establishment back gives its InfoFournisseurs entries. Single requires
            // exactly one entry for supplier 2, which depends on the suppliers loaded before this
            // call.
            var idetab = _accesDonnees.DomaineUtilisateur.CreerEtablissement(etab, 1);
            etab = _accesDonnees.DomaineUtilisateur.ObtenirEtablissement(idetab, false);
            var ifour = etab.InfoFournisseurs.Single(x => x.FournisseurId == 2);
            ifour.CodeClient = "CodeChezBrake";
            ifour.Commentaire = "Commentaire spécifique pour Brake";
            // Saves the customer code and comment that were set on the tracked supplier-info
            // entity.
            _accesDonnees.ContexteDb.SaveChanges();

            // le deuxième 
            etab = new Etablissement("Etablissement n1", "11000")
            {
                Adresse1 = "Carcassonne"
                    ,
                Adresse2 = "LigneAdresse 2"
                    ,
                Adresse3 = "Ligne Adresse 3"
                    ,
                Ville = "Tresses"
                    ,
                Email = "mdupont@societe.example"
                    ,
                Tel = "01.00.00.00.00"
                    ,
                Contact = "Marc Dupont"
                    ,
                CommentairePourToutFournisseur = "La porte se situe envant"
                    ,
                CodeAF = 9999
            };
            // Extra establishment data is stored as a JSON-like string. It is set after the
            // initializer and before creation, so it is saved with the establishment.
            etab.DonneesSupplementaires = "{'ClientGraal':'120'}";

            _accesDonnees.DomaineUtilisateur.CreerEtablissement(etab, 1);

            // affectation personne à un utilisateur
            var u = _accesDonnees.DomaineUtilisateur.ObtenirUtilisateurComplet(1, false);

            var idPers = _accesDonnees.DomaineGeneral.AjouterVELTAVIKPersonne(new Modeles.Personne("Durand", "Pierre", "Responsable IT", "pdurand@societe.example", "0100 000 000 / 0600 000 000"));
            _accesDonnees.DomaineUtilisateur.AffecterPersonne(idPers, u);
            // autre utilisateur
            _accesDonnees.DomaineUtilisateur.CreerUtilisateur(3,
                DateTimeOffset.Now.LocalDateTime.AddDays(-1), DateTimeOffset.Now.LocalDateTime.AddYears(10),"P", "Chez Pierre");
            _accesDonnees.DomaineUtilisateur.CreerEtablissement(new Etablissement("Etablissement R01", "01000"), 3);
            _accesDonnees.DomaineUtilisateur.CreerEtablissement(new Etablissement("Etablissement R33", "33000"), 3);
            _accesDonnees.DomaineUtilisateur.CreerEtablissement(new Etablissement("Etablissement FRANCE", "99000"), 3);

            _accesDonnees.DomaineUtilisateur.CreerUtilisateur(4,
                DateTimeOffset.Now.LocalDateTime.AddDays(-1), DateTimeOffset.Now.LocalDateTime.AddYears(10), "P", "Chez User");
            _accesDonnees.DomaineUtilisateur.CreerEtablissement(new Etablissement("Etablissement U33", "33000"), 4);
        }

        /// <summary>
        /// Creates an order titled titreCommande for establishment eId of user u. It adds three
        /// product lines using the default tariff choice and one free-text line, then saves the
        /// order. The domain objects are built on the passed context with a mock identity for user
        /// 1.
        /// </summary>
        private static Commande AjouterCommande(Modeles.Utilisateur.Utilisateur u, int eId, MercuDynContexte context,string titreCommande)
        {
            DomaineCommande domaineCmd = new DomaineCommande(context, new MockServiceIdentite(1));
            DomaineMercuriale domaineM = new DomaineMercuriale(context, new MockServiceIdentite(1));
            string cmdId = domaineCmd.CreerCommande(titreCommande, eId, u.UtilisateurId);
            Commande c = domaineCmd.ObtenirCommandeSiAuthorise(cmdId, false);
            // First throws when u has no establishment with this id, so eId must belong to the
            // user.
            var e = u.Etablissements.First(x => x.EtablissementId == eId);

            AjouterUnProduitDansCommande(IdProduits[4], c, 5, domaineM, e);
            AjouterUnProduitDansCommande("BOF000076", c, 5, domaineM, e);
            AjouterUnProduitDansCommande("BOF000078", c, 11.2m, domaineM, e);
            // A null product id produces the free-text line in AjouterUnProduitDansCommande.
            AjouterUnProduitDansCommande(null, c, 11.2m, domaineM, e);

            domaineCmd.Sauver(c);
            System.Threading.Thread.Sleep(900);
            return c;
        }

        /// <summary>
        /// Builds a long order from fixed positions in IdProduits, which requires at least 1664
        /// loaded products. Quantities are the position divided by 10 or 15, for example position
        /// 85 gives 8.5 and position 990 gives 66. After saving, it makes two products in the last
        /// range unavailable.
        /// </summary>
        private static Commande AjouterCommandeLongue(Modeles.Utilisateur.Utilisateur u, int eId, MercuDynContexte context,string titreCommande)
        {
            DomaineCommande domaineCmd = new DomaineCommande(context, new MockServiceIdentite(1));
            DomaineMercuriale domaineM = new DomaineMercuriale(context, new MockServiceIdentite(1));
            string cmdId = domaineCmd.CreerCommande(titreCommande, eId, u.UtilisateurId);
            Commande c = domaineCmd.ObtenirCommandeSiAuthorise(cmdId, false);
            var e = u.Etablissements.First(x => x.EtablissementId == eId);

            AjouterUnProduitDansCommande(IdProduits[4], c, 5, domaineM, e);
            AjouterUnProduitDansCommande(IdProduits[77], c, 5, domaineM, e);
            AjouterUnProduitDansCommande(IdProduits[906], c, 11.2m, domaineM, e);
            AjouterUnProduitDansCommande(null, c, 11.2m, domaineM, e);

            for (int i = 81; i <= 94; i++)
            {
                // A product with no supplier offer makes AjouterUnProduitDansCommande return null
                // without adding a line, so the saved order can hold fewer lines than positions
                // listed.
                AjouterUnProduitDansCommande(IdProduits[i], c, (decimal)i / 10, domaineM, e);
            }
            for (int i = 181; i <= 186; i++)
            {
                AjouterUnProduitDansCommande(IdProduits[i], c, (decimal)i / 10, domaineM, e);
            }
            for (int i = 987; i <= 992; i++)
            {
                AjouterUnProduitDansCommande(IdProduits[i], c, (decimal)i / 15, domaineM, e);
            }
            for (int i = 1151; i <= 1167; i++)
            {
                AjouterUnProduitDansCommande(IdProduits[i], c, (decimal)i / 15, domaineM, e);
            }
            for (int i = 1207; i <= 1215; i++)
            {
                AjouterUnProduitDansCommande(IdProduits[i], c, (decimal)i / 15, domaineM, e);
            }
            for (int i = 1568; i <= 1572; i++)
            {
                AjouterUnProduitDansCommande(IdProduits[i], c, (decimal)i / 15, domaineM, e);
            }
            for (int i = 1648; i <= 1663; i++)
            {
                AjouterUnProduitDansCommande(IdProduits[i], c, (decimal)i / 15, domaineM, e);
            }

            domaineCmd.Sauver(c);

            // Désactiver un produit pour le rendre indisponible
            Trace.WriteLine("InitDb Desactivés : " + IdProduits[1649] + " " + IdProduits[1663]);
            // Positions 1649 and 1663 are both in the 1648–1663 range already in the saved order.
            // The order therefore holds one inactive product and one whose end date is a month in
            // the past.
            var prod = (Produit)domaineM.ObtenirProduit(IdProduits[1649], false);
            prod.Actif = false;
            domaineM.ModifierProduit(prod);

            prod = (Produit)domaineM.ObtenirProduit(IdProduits[1663], false);
            prod.DateFin = DateTimeOffset.Now.LocalDateTime.AddMonths(-1);
            domaineM.ModifierProduit(prod);

            return c;
        }

        /// <summary>
        /// Builds one order line and applies it to c. A null produitId gives a free-text line with
        /// quantity 2. Otherwise tarifId chooses the supplier: "0" (the default) takes the first
        /// offer for qte, null leaves the line without a supplier, and any other value picks the
        /// one offer with that TarifId.
        /// </summary>
        private static VueLigneCommande AjouterUnProduitDansCommande(string produitId, Commande c, decimal qte, DomaineMercuriale domaineM,
            Etablissement e, string tarifId = "0")
        {
            VueLigneCommande lc;
            if (produitId != null)
            {
                // ObtenirNouvelIndice supplies the line's position in the order before the line is
                // applied.
                lc = new VueLigneCommande(domaineM.ObtenirProduit(produitId, false), c.Lignes.ObtenirNouvelIndice()) { QuantiteDemandee = qte };
                if (tarifId != null)
                {
                    DetailOffreFournisseur doff;
                    if (tarifId == "0")
                    {
                        // FirstOrDefault yields null when no supplier offers the product to this
                        // establishment. The method then returns null and c is left unchanged.
                        doff = domaineM.OffreFournisseursPour(produitId, qte, e).DetailFournisseurs.FirstOrDefault();
                    }
                    else
                    {
                        doff =
                            domaineM.OffreFournisseursPour(produitId, 10, e, new DateTime(2016, 1, 8))
                                .DetailFournisseurs.Single(x => x.TarifId == tarifId);
                    }
                    if (doff == null)
                    {
                        return null;
                    }
                    lc.ChangeFournisseur(doff);

                }
            }
            else
            {
                lc = new VueLigneCommande("10 Kilos de sel s'il vous plait", 2, c.Lignes.ObtenirNouvelIndice());
            }

            // The line is added to c only here. Callers still have to save the order through
            // DomaineCommande.
            c.AppliquerLignes(new List<VueLigneCommande>() { lc });

            return lc;
        }


        private static void ChargerTarifsVersion4(MercuDynContexte context)
        {
            // Both tariff files are bulk-written through ChargerTarifsXml, then every tariff row
            // gets the same CreatedAt value through SQL. A technical sheet for product 10 is added
            // through EF at the end.
            ChargerTarifsXml(ObtenirChemin("tarifBOI.xml"), context);
            ChargerTarifsXml(ObtenirChemin("tarifVersion4.xml"), context);

            // passage des dates de début
            context.Database.ExecuteSqlCommand("update Tarifs set CreatedAt='2018-01-01'");

            var ficheTech = new ProduitFicheTech(10, "87091", "testRef");
            context.FichesTechniques.Add(ficheTech);
            context.SaveChanges();
        }

        /// <summary>
        /// Deserializes an HF_Document and writes its Tarifs list with BulkWriter on the context's
        /// connection string. The rows go straight to the database without passing through the EF
        /// context.
        /// </summary>
        private static void ChargerTarifsXml(string chemin, MercuDynContexte context)
        {
            List<XmlTarif> lResultat = new List<XmlTarif>();
            XmlSerializer ser = new XmlSerializer(typeof(HF_Document));
            HF_Document res = (HF_Document)ser.Deserialize(new StreamReader(chemin));
            lResultat = res.Tarifs;

            using (var bw = new BulkWriter<XmlTarif>(context.ConnexionString))
            {
                bw.WriteToDatabase(lResultat);
            }
        }

        /// <summary>
        /// Reads tariffs from a DataSet XML file by column name, with prices and PCB parsed in the
        /// invariant culture and dates parsed with DateTime.Parse. Rows are added through EF and
        /// saved every 200 rows, at i = 200, 400 and so on, with a final save for the remainder.
        /// </summary>
        private static void ChargerTarifs(string chemin, MercuDynContexte context)
        {
            var ds = new DataSet();
            ds.ReadXml(chemin);
            context.Configuration.AutoDetectChangesEnabled = false;
            TrackerEnabledDbContext.Common.Configuration.GlobalTrackingConfig.Enabled = false;
            var dt = ds.Tables[0];

            for (int i = 0; i <= dt.Rows.Count - 1; i++)
            {
                var dr = dt.Rows[i];
                var dc = dt.Columns;
                string produit = dr.ItemArray[dc["ProduitId"].Ordinal].ToString();
                int fourn = Convert.ToInt32(dr.ItemArray[dc["FournisseurId"].Ordinal]);
                string refe = dr.ItemArray[dc["Reference"].Ordinal].ToString();
                decimal pcb = Convert.ToDecimal(dr.ItemArray[dc["PCB"].Ordinal], System.Globalization.CultureInfo.InvariantCulture);
                decimal prix = Convert.ToDecimal(dr.ItemArray[dc["PrixAchat"].Ordinal], System.Globalization.CultureInfo.InvariantCulture);
                string marque = dr.ItemArray[dc["Marque"].Ordinal].ToString();
                string desig = dr.ItemArray[dc["Designation"].Ordinal].ToString();
                string debut = dr.ItemArray[dc["DateDebut"].Ordinal].ToString();
                string fin = dr.ItemArray[dc["DateFin"].Ordinal].ToString();
                string id = dr.ItemArray[dc["Id"].Ordinal].ToString();

                // A blank designation is replaced by the Designation of a product found in
                // context.Produits. First throws when no product matches.
                if (string.IsNullOrWhiteSpace(desig))
                {
                    desig = context.Produits.First(x => x.Id == id).Designation;
                }

                Tarif p = new Tarif(fourn, produit, prix, pcb, ETypeTarif.Fournisseur)
                {
                    Id = id,
                    Marque = marque,
                    Reference = refe,
                    Designation = desig,
                    DateDebut = DateTime.Parse(debut),
                    DateFin = DateTime.Parse(fin)
                };
                context.Tarifs.Add(p);
                if (i > 0 && i % 200 == 0)
                {
                    context.SaveChanges();
                }
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Reads Produit.xml by column position: 0 id, 1 index, 2 family id, 4 hierarchy level, 5
        /// designation, 6 unit, 8 end date. Each row becomes a Produit and its id is appended to
        /// IdProduits. SaveChanges runs at rows 0, 200, 400 and so on, plus once at the end.
        /// </summary>
        private static void ChargerProduits(MercuDynContexte context, List<Ingredient> lIng)
        {
            Dictionary<int, int> dicCount = new Dictionary<int, int>();
            List<Modeles.Familles.Famille> ls = context.Familles.ToList();
            string chemin = ObtenirChemin("Produit.xml");
            bool verifDebutModifie = false;
            var ds = new DataSet();
            ds.ReadXml(chemin);
            for (int i = 0; i <= ds.Tables[0].Rows.Count - 1; i++)
            {
                var dr = ds.Tables[0].Rows[i];
                string des = dr.ItemArray[5].ToString().Trim();
                // A leading "**" is stripped from the designation, so "**Pain" becomes "Pain".
                if (des.StartsWith("**"))
                {
                    des = des.Substring(2);
                }

                int idFamille = Convert.ToInt32(dr.ItemArray[2]);
                string refe = dr.ItemArray[0].ToString();
                string uc = dr.ItemArray[6].ToString();
                var h = (EHierarchieProduit)Convert.ToInt32(dr.ItemArray[4]);
                int ind = Convert.ToInt32(dr.ItemArray[1]);
                // The end date must be year-month-day numbers separated by '-'. When the date
                // cannot be built, the product id and raw value are written to Trace and the
                // exception is rethrown.
                string[] t = dr.ItemArray[8].ToString().Split('-');
                DateTime dt;
                try
                {
                    dt = new System.DateTime(Convert.ToInt32(t[0]), Convert.ToInt32(t[1]), Convert.ToInt32(t[2]));
                }
                catch (Exception)
                {
                    System.Diagnostics.Trace.WriteLine(refe);
                    System.Diagnostics.Trace.WriteLine(dr.ItemArray[8].ToString());
                    throw;
                }

                // First throws when the row's family id is not among the loaded families, so
                // famille.xml must cover every family used here.
                var fam = ls.First(x => x.FamilleId == idFamille);

                Produit p = new Produit
                {
                    FamilleId = idFamille,
                    Designation = des.Trim(),
                    Actif = true,
                    UC = uc,
                    Hierarchie = h,
                    Indice = ind,
                    DateDebut = ConstantesGeneriques.DateDebutParDefaut,
                    DateFin = dt,
                    Id = refe
                };
                if (p.Hierarchie == EHierarchieProduit.Produit)
                {
                    // Ingredients are assigned in turn. With 100 ingredients, row 250 gets
                    // ingredient 50.
                    p.IngredientId = lIng[i % lIng.Count].Id;
                    p.DonneesSupplementaires = "{'E-FAMILLE':'" + fam.Code + ">Assais','E-SFAMILLE':'Herbe Arom'}";
                }
                if (!dicCount.ContainsKey(p.FamilleId))
                {
                    dicCount.Add(p.FamilleId, 0);
                }
                dicCount[p.FamilleId]++;
                IdProduits.Add(p.Id);

                // produit a regarder pour date debut modifier
                if (p.Designation == "Assiette Plastique Blanche D17 x 100")
                {
                    verifDebutModifie = true;
                    p.DateDebut = new DateTime(2015, 1, 1);
                    // ajout oblig pour excel
                    p.AjouterModifierDonneesSupplementaires("CM-OBLIG", true.ToString(), false.ToString());
                }
                if (p.Id == "ENT000006") // pour tests excel
                {
                    p.AjouterModifierDonneesSupplementaires("CM-OBLIG", true.ToString(), false.ToString());
                }
                context.Produits.Add(p);
                if (i % 200 == 0)
                {
                    context.SaveChanges();
                }
            }
            context.SaveChanges();
            // After everything has been saved, a missing marker product raises
            // InvalidDataException. Products saved before the exception stay in the database.
            if (!verifDebutModifie)
            {
                throw new InvalidDataException("Le produit avec date de début modifiée n'a pas été trouvé");
            }
        }

        /// <summary>
        /// Reads supplier/family pairs from FournisseurFamille.xml (column 0 supplier, column 1
        /// family) and groups the family ids per supplier. It then replaces each supplier's
        /// referenced families with its group. A supplier id absent from ConvFournId throws
        /// KeyNotFoundException.
        /// </summary>
        private static void ChargerFournisseurFamilles() 
        {
            string chemin = ObtenirChemin("FournisseurFamille.xml");
            var ds = new DataSet();
            ds.ReadXml(chemin);
            var lRessources = new Dictionary<int, List<int>>();
            for (int i = 0; i <= ds.Tables[0].Rows.Count - 1; i++)
            {
                int fam = Convert.ToInt32(ds.Tables[0].Rows[i].ItemArray[1]);
                int fourn = ConvFournId[Convert.ToInt32(ds.Tables[0].Rows[i].ItemArray[0])];
                if (!lRessources.ContainsKey(fourn))
                {
                    lRessources.Add(fourn, new List<int>());
                }
                lRessources[fourn].Add(fam);
            }

            foreach (var item in lRessources)
            {
                _accesDonnees.DomaineFournisseur.RemplacerReferencementFamillesPar(item.Value, item.Key);
            }
        }

        /// <summary>
        /// Reads famille.xml by column position: 2 code, 3 designation, 4 active flag ("1" means
        /// active), 5 comment. It saves all families, then deletes the family with code FAU through
        /// SQL.
        /// </summary>
        private static void ChargerFamilles(MercuDynContexte context)
        {
            string chemin = ObtenirChemin("famille.xml");
            var ds = new DataSet();
            ds.ReadXml(chemin);
            for (int i = 0; i <= ds.Tables[0].Rows.Count - 1; i++)
            {
                string code = ds.Tables[0].Rows[i].ItemArray[2].ToString();
                string des = ds.Tables[0].Rows[i].ItemArray[3].ToString();
                string act = ds.Tables[0].Rows[i].ItemArray[4].ToString();
                string comm = ds.Tables[0].Rows[i].ItemArray[5].ToString();
                bool actif = act == "1";
                Modeles.Familles.Famille f = new Modeles.Familles.Famille(code, des, comm) { Actif = actif };
                context.Familles.Add(f);
            }
            context.SaveChanges();

            // suppression alim
            context.Database.ExecuteSqlCommand("DELETE FROM Familles Where Code='FAU'");
        }

        /// <summary>
        /// Each row's first column becomes one TauxDefinition id. ChargerFournisseurs reads these
        /// rates back from the database, so this load must come first.
        /// </summary>
        private static void ChargerTaux(MercuDynContexte context)
        {
            string chemin = ObtenirChemin("Taux.xml");
            var ds = new DataSet();
            ds.ReadXml(XmlReader.Create(chemin, new XmlReaderSettings()));
            for (int i = 0; i <= ds.Tables[0].Rows.Count - 1; i++)
            {
                string tx = ds.Tables[0].Rows[i].ItemArray[0].ToString();

                TauxDefinition f = new TauxDefinition() { TauxId = tx };
                context.Taux.Add(f);
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Looks for the file in a fixed list of directories relative to the application base
        /// directory, returning the first one that exists. If none of them has it, the last
        /// candidate path is returned anyway, and the error only shows up when the caller opens the
        /// file.
        /// </summary>
        private static string ObtenirChemin(string fichier)
        {
            var c = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Donnees\initialisation");
            c = Path.Combine(c, fichier);
            if (File.Exists(c))
            {
                return c;
            }
            c = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\MercuDyn-Donnees-Test\Donnees\Initialisation", fichier);
            if (File.Exists(c))
            {
                return c;
            }
            c = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\..\MercuDyn4\services\Service-WebAPI", fichier);
            if (!File.Exists(c))
            {
                c = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\services\Service-WebAPI", fichier);
            }

            return c;
        }

        /// <summary>
        /// The resource name is "MercuDynDonnees.Infrastructure/Initialisation." followed by the file
        /// name.
        /// </summary>
        public string GetResourceTextFile(string filename)
        {
            string result = string.Empty;

            using (Stream stream = this.GetType().Assembly.
                GetManifestResourceStream("MercuDynDonnees.Infrastructure/Initialisation." + filename))
            using (StreamReader sr = new StreamReader(stream))
            {
                result = sr.ReadToEnd();
            }
            return result;
        }

       

        /// <summary>
        /// Reads DepotFournisseur.xml by column position: 1 supplier id, 2 departments, 3 company
        /// name, 4 active flag. The e-mail is built from the supplier id. Each depot is saved as
        /// soon as it is added, so the suppliers must already exist.
        /// </summary>
        private static void ChargerDepotFournisseurs(MercuDynContexte context)
        {
            string chemin = ObtenirChemin("DepotFournisseur.xml");
            var ds = new DataSet();
            ds.ReadXml(XmlReader.Create(chemin, new XmlReaderSettings()));
            for (int i = 0; i <= ds.Tables[0].Rows.Count - 1; i++)
            {
                string nom = ds.Tables[0].Rows[i].ItemArray[3].ToString();
                string dep = ds.Tables[0].Rows[i].ItemArray[2].ToString();
                bool actif = ds.Tables[0].Rows[i].ItemArray[4].ToString() == "1";
                int four = Convert.ToInt32(ds.Tables[0].Rows[i].ItemArray[1].ToString());
                DepotFournisseur d = new DepotFournisseur
                {
                    RaisonSociale = nom
                    ,
                    Actif = actif
                    ,
                    Departements = dep
                    ,
                    FournisseurId = four,
                    Email = "DepotEmail" + four.ToString() + "@test.com"
                };
                context.DepotFournisseurs.Add(d);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Streams Fournisseur.xml with XmlReader. Each Data element starts a new supplier, text
        /// nodes fill its fields according to the last element name seen, and the closing Data
        /// element inserts it through raw SQL with its original id. ConvFournId records each id and
        /// rejects duplicates.
        /// </summary>
        private static void ChargerFournisseurs(MercuDynContexte context)
        {
            List<TauxDefinition> lT = context.Taux.ToList();
            ConvFournId.Clear();
            int ancienid = -1;
            using (XmlReader reader = XmlReader.Create(ObtenirChemin("Fournisseur.xml"), new XmlReaderSettings()))
            {
                string currentElement = "";
                Fournisseur f = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                currentElement = reader.Name;
                                if (currentElement.Equals("Data", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // Every new supplier gets one rate entry, with value 1, per
                                    // TauxDefinition already in the database.
                                    f = new Fournisseur(null, null) { ASpeciaux = false, AMercurialeComparative = true, Taux = new List<FournisseurTauxValeur>() };
                                    foreach (var tau in lT)
                                    {
                                        f.Taux.Add(new FournisseurTauxValeur(0, tau.TauxId, 1));
                                    }
                                }
                                break;
                            }
                        case XmlNodeType.Text:
                            {
                                if (currentElement.Equals("FournisseurId"))
                                {
                                    ancienid = Convert.ToInt32(reader.Value);
                                    try
                                    {
                                        // A duplicate FournisseurId makes Add throw
                                        // ArgumentException, which is wrapped in an exception
                                        // naming that id.
                                        ConvFournId.Add(ancienid, -1);
                                    }
                                    catch (ArgumentException ae)
                                    {
                                        throw new Exception("Erreur sur ajout ancien " + ancienid, ae);
                                    }
                                }
                                else if (currentElement.Equals("RaisonSociale"))
                                {
                                    f.RaisonSociale = reader.Value;
                                    // The short name is cut to 9 characters only when the company
                                    // name is longer than 10, so a 12-character name gives 9
                                    // characters and a 10-character one stays whole. A later
                                    // NomCourt element overwrites it.
                                    f.NomCourt = f.RaisonSociale.Length > 10 ? f.RaisonSociale.Substring(0, 9) : f.RaisonSociale;
                                }
                                else if (currentElement.Equals("NomCourt"))
                                {
                                    f.NomCourt = reader.Value;
                                }
                                else if (currentElement.Equals("Actif"))
                                {
                                    f.Actif = reader.Value.Equals("1");
                                }
                                else if (currentElement.Equals("ASpeciaux"))
                                {
                                    f.ASpeciaux = reader.Value.Equals("1");
                                }
                                else if (currentElement.Equals("FrancoPort"))
                                {
                                    // FrancoPort is parsed in the invariant culture, so the file
                                    // must use '.' as the decimal separator.
                                    f.FrancoPort = Convert.ToDecimal(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                                }
                                break;
                            }
                        case XmlNodeType.EndElement:
                            {
                                if (reader.Name.Equals("Data", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    f.FournisseurId = ancienid;
                                    // IDENTITY_INSERT lets the row keep the supplier id from the
                                    // file instead of a generated one. Discriminator 'Fournisseur'
                                    // marks the row as the base type in the EF table-per-hierarchy
                                    // mapping, and the address and contact columns get fixed
                                    // placeholders.
                                    string q = "SET IDENTITY_INSERT fournisseurs ON;" + Environment.NewLine;
                                    q += "insert into Fournisseurs ( FournisseurId,Actif, FrancoPort,RaisonSociale,NomCourt,ASpeciaux,Discriminator,Adresse1,Ville,Contact,AMercurialeComparative) " + Environment.NewLine;
                                    q += " VALUES ("
                                         + f.FournisseurId.ToString() + ","
                                         + (f.Actif ? "1" : "0") + ","
                                         + f.FrancoPort.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ",";
                                    q += "@RaisonSociale,";

                                    q += "@NomCourt,";

                                    q += (f.ASpeciaux ? "1" : "0") + ",";

                                    q += "'Fournisseur','Adresse1','Ville','Contact',1)" + Environment.NewLine;
                                    q += "SET IDENTITY_INSERT fournisseurs Off;" + Environment.NewLine;
                                    try
                                    {
                                        context.Database.ExecuteSqlCommand(q,
                                            new SqlParameter("@RaisonSociale", f.RaisonSociale),
                                            new SqlParameter("@NomCourt", f.NomCourt));
                                    }
                                    catch (SqlException)
                                    {
                                        throw;
                                    }
                                    // The map entry ends up equal to its own key, since
                                    // FournisseurId was set to ancienid above. Readers of
                                    // ConvFournId therefore get back the id that was inserted.
                                    ConvFournId[ancienid] = f.FournisseurId;
                                }
                                break;
                            }
                    }
                }
                context.SaveChanges();
            }
        }
    }
}
