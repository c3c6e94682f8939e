/*
 * Builds SQL scripts that copy one user's data from the main database into a synchronisation
 * database, and collects data changed since a given date so it can be applied back.
 * GenererScriptsInsertBase saves AutoFixture-made sample entities inside a transaction that is
 * never committed. While it does so, LoggerCommande captures the INSERT text that EF generates.
 * Each captured text becomes a per-type template in the static InsertSqlQueries, which all
 * instances share. GenererScriptsSynchro builds the templates if they are missing, then has each
 * entity type script the user's rows in foreign-key order, and GenererZipScriptsSynchro packs the
 * result. ObtenirElementsASynchroniser gathers tariffs, client products, orders and selections
 * created or updated after a date, and AppliquerElementsASynchroniser passes them to other domain
 * classes to save.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using IxneRo;
using IxneRo.Identite;
using IxneRo.Interface;
using VELTAVIK_EF;
using AutoFixture;
using Dapper;
using MercuDynDonnees;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Fournisseur;
using Utilisateur = MercuDynDonnees.Modeles.Utilisateur.Utilisateur;
using Ionic.Zip;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDyn_Synchro.EntityJustWorks;

namespace MercuDyn_Synchro
{
    /// <summary>
    /// Every query, captured INSERT and loaded entity in one instance goes through the single
    /// context exposed by Contexte.
    /// </summary>
    public class DomaineSynchro
    {
        private MercuDynContexte _contexte;

        /// <summary>
        /// Creates the context on first read when no context was passed in, then keeps returning
        /// it, so all methods of one instance share one change tracker.
        /// </summary>
        public MercuDynContexte Contexte => _contexte ?? (_contexte = new MercuDynContexte());

        /// <summary>
        /// Requêtes pour l'insertion
        /// </summary>
        /// <remarks>Utilisé pour la synchronisation</remarks>
        public static Dictionary<Type, string> InsertSqlQueries = new Dictionary<Type, string>();

        /// <summary>
        /// Joins each order to its supplier details, so an order with several suppliers comes back
        /// as several rows; callers append their own WHERE clause.
        /// </summary>
        private const string BaseSQLPourCommandes = "SELECT C.*, cdf.* from Commandes C inner join commandeDetailFournisseurs cdf on c.Id=cdf.commandeId ";

        /// <summary>
        /// Filled by LoggerCommande with one normalised INSERT per saved entity; ObtenirSQL takes
        /// the last entry and then empties the list.
        /// </summary>
        public List<string> CommandesLogguees = new List<string>();
        /// <summary>
        /// This is an inner join, so a selection with no selected product never appears in results
        /// built on this text.
        /// </summary>
        private string BaseSQLPourSelection = "Select us.*,ps.* from utilisateurSelections us inner join ProduitSelectionnes ps on us.Id = ps.UtilisateurSelectionId";

        /// <summary>
        /// Leaves the context null; Contexte creates it the first time it is read.
        /// </summary>
        public DomaineSynchro(IIdentityService identiteService)
        {
            IdentiteService = identiteService;
        }
        public DomaineSynchro(MercuDynContexte contexteDb, IIdentityService identiteService)
        {
            _contexte = contexteDb;
            IdentiteService = identiteService;
        }

        public IIdentityService IdentiteService { get; set; }

        /// <summary>
        /// Prend la main sur le contexte pour pouvoir créer les tables en local
        /// </summary>
        public void GenererScriptsInsertBase()
        {
            // The dictionary is static and Add throws on a duplicate key, so it must be emptied
            // before the templates are captured again.
            InsertSqlQueries.Clear();
            // The fixture fills all other properties with generated values. Each injection below
            // makes any request for that type return the given instance: empty sequences keep the
            // sample entities free of child rows, and fixed objects cover abstract types or types
            // that need specific constructor arguments.
            Fixture fixture = new Fixture();
            fixture.Inject(Enumerable.Empty<FournisseurRefSurFamille>());
            fixture.Inject(Enumerable.Empty<DepotFournisseur>());
            fixture.Inject(Enumerable.Empty<Tarif>());
            fixture.Inject(Enumerable.Empty<Etablissement>());
            fixture.Inject(Enumerable.Empty<EtablissementChoixFournisseur>());
            fixture.Inject(Enumerable.Empty<EtablissementInfoFournisseur>());
            fixture.Inject(Enumerable.Empty<ProduitSelectionne>());
            fixture.Inject(Enumerable.Empty<CommandeLigne>());
            fixture.Inject(Enumerable.Empty<FournisseurTauxValeur>());
            fixture.Inject(Enumerable.Empty<FournisseurLocalAffecteA>());
            fixture.Inject<FournisseurAbstrait>(new Fournisseur("Toto", "to") { FrancoPort = 10 });
            fixture.Inject(new TauxDefinition("@"));
            fixture.Inject(new Ingredient(1, "Ing") { UniteProduction = "KG" });
            fixture.Inject(new EtatCommande("ECI", "Descr"));
            fixture.Inject<ProduitAbstrait>(new Produit(5, "desig", EHierarchieProduit.SousCategorie) { Id = "Test1234567890" });
            fixture.Inject(new OptionMercudyn { Id = "TestOM", Designation = "toto" });
            fixture.Inject(new Etablissement(1234567890, "raison", "12345"));
            fixture.Inject(new DepotFournisseur("99", "test", 1));

            // From here on, every command EF runs and every parameter line it logs goes to
            // LoggerCommande; the hook stays attached after this method returns.
            Contexte.Database.Log = LoggerCommande;

            // All sample rows are saved inside this transaction. It is disposed without a commit
            // at the end, so EF rolls the rows back and only the captured SQL text is kept.
            var transaction = Contexte.Database.BeginTransaction();

            // Calls run in dependency order so that each sample row can reference rows saved
            // earlier in the same transaction.
            ObtenirSQL(fixture.Build<TauxDefinition>().With(x => x.TauxId, "2").Create(), Contexte.Taux);

            // The key column name is passed because the logged INSERT leaves the generated key
            // out. ObtenirSQL adds it so the script can supply explicit ids, and Images is set to
            // null so no image rows are saved with the supplier.
            ObtenirSQL(fixture.Build<Fournisseur>().With(x => x.FrancoPort, 10).With(x => x.Images, (List<FournisseurImage>)null).Create(),
            Contexte.Fournisseurs,
            "FournisseurId");

            ObtenirSQL(fixture.Create<FournisseurRefSurFamille>(), Contexte.FournisseurRefSurFamilles);

            ObtenirSQL(fixture.Build<FournisseurTauxValeur>().With(x => x.TauxId, "M").Create(), Contexte.FournisseurTauxValeurs);

            // The id 1234567890 is used again below as UtilisateurId, so every user-owned sample
            // row points at this saved user.
            ObtenirSQL(fixture.Build<Utilisateur>().With(x => x.UtilisateurId, 1234567890).With(x => x.TauxId, "M")
                .With(x => x.ProduitsClients, (List<ProduitClient>)null)
                .With(x => x.EtablissementsParUtilisateur, (List<EtablissementParUtilisateur>)null)
                .With(x => x.Options, (IReadOnlyList<OptionMercudyn>)null)
                .With(x => x.ProduitsLocaux, (List<ProduitLocal>)null)
                .Create(),
                Contexte.Utilisateurs);
            // The Utilisateur navigation is set to null so EF does not insert a second generated
            // user; the foreign key alone links the row to the user above.
            ObtenirSQL(fixture.Build<Etablissement>().With(x => x.CodePostal, "12345").With(x => x.Utilisateur, (Utilisateur)null)
            .With(x => x.UtilisateurId, 1234567890).Create(),
            Contexte.Etablissements,
            "EtablissementId");

            ObtenirSQL(fixture.Build<UtilisateurSelection>().With(x => x.UtilisateurId, 1234567890).Create(),
               Contexte.UtilisateurSelections);


            ObtenirSQL(fixture.Create<EtablissementChoixFournisseur>(), Contexte.EtablissementChoixFournisseurs);

            ObtenirSQL(fixture.Create<EtablissementInfoFournisseur>(), Contexte.EtablissementInfoFournisseurs);

            ObtenirSQL(fixture.Build<EtablissementParUtilisateur>()
                .With(x => x.UtilisateurId, 1234567890)
                .With(x => x.EtablissementId, 1)
                .Create(),
                Contexte.EtablissementParUtilisateurs);

            ObtenirSQL(fixture.Create<Ingredient>(), Contexte.Ingredients, "Id");

            ObtenirSQL(fixture.Build<Produit>()
                .With(x => x.Hierarchie, EHierarchieProduit.SousCategorie)
                .With(x => x.PropositionsTarifs, (ICollection<PropositionTarif>)null)
                .Create(), Contexte.Produits);

            // Templates are keyed by the entity's compile-time type, so Produit, ProduitClient and
            // ProduitLocal each get their own entry even though all three are saved through
            // Contexte.Produits.
            ObtenirSQL(fixture.Build<ProduitClient>()
                .With(x => x.Hierarchie, EHierarchieProduit.SousCategorie)
                .With(x => x.Utilisateur, (Utilisateur)null)
                .With(x => x.UtilisateurId, 1234567890)
                .Create(), Contexte.Produits);

            ObtenirSQL(fixture.Build<ProduitLocal>().With(x => x.Hierarchie, EHierarchieProduit.SousCategorie).With(x => x.Ingredient, (Ingredient)null)
                .With(x => x.IngredientId, (int?)null).With(x => x.UtilisateurId, 1234567890).With(x => x.Utilisateur, (Utilisateur)null).Create(), Contexte.Produits);

            ObtenirSQL(fixture.Create<ProduitSelectionne>(), Contexte.ProduitSelectionnes);

            ObtenirSQL(fixture.Create<Parametre>(), Contexte.Parametres);

            ObtenirSQL(fixture.Create<Tarif>(), Contexte.Tarifs);

            ObtenirSQL(fixture.Create<OptionMercudyn>(), Contexte.OptionsMercudyn);

            ObtenirSQL(fixture.Build<OptionAffecteA>().With(x => x.UtilisateurId, 1234567890).With(x => x.Utilisateur, (Utilisateur)null).Create(),
                Contexte.OptionsAffectations);
            ObtenirSQL(fixture.Create<Personne>(), Contexte.Personnes, "Id");

            ObtenirSQL(fixture.Build<PersonneAffectation>().With(x => x.UtilisateurId, 1234567890).With(x => x.Utilisateur, (Utilisateur)null)
                .With(x => x.Personne).Create(), Contexte.PersonneAffectations);

            // The order is kept in a variable so the lines and supplier details below take its
            // generated Id as their CommandeId.
            var commande = fixture.Build<Commande>().With(x => x.EtablissementId, 1).With(x => x.DetailFournisseurs, (List<CommandeDetailFournisseur>)null)
                .With(x => x.Etablissement, (Etablissement)null).With(x => x.Etats, (List<EtatParCommande>)null).Create();
            ObtenirSQL(commande, Contexte.Commandes);

            ObtenirSQL(
                fixture.Build<CommandeLigne>().With(x => x.CommandeId, commande.Id).With(x => x.Commande, (Commande)null).Create(),
                Contexte.CommandeLignes);

            ObtenirSQL(
                fixture.Build<CommandeDetailFournisseur>().With(x => x.CommandeId, commande.Id).With(x => x.Commande, (Commande)null).Create(),
                Contexte.CommandeDetailFournisseurs);
            ObtenirSQL(fixture.Create<EtatCommande>(), Contexte.EtatsCommandes);
            // No sample row is saved for this type; its template comes from EtatParCommande's own
            // static text.
            InsertSqlQueries.Add(typeof(EtatParCommande), EtatParCommande.SqlPourInsertion);

            transaction.Dispose();
        }

        /// <summary>
        /// Génère un script à mettre dans une base SQL pour pouvoir la synchroniser. Attention, elle vide les tables !
        /// </summary>
        /// <returns></returns>
        public string GenererScriptsSynchro(int utilisateurId, DomaineUtilisateur du)
        {
            // Because the dictionary is static, the templates are built once per process unless
            // something empties them.
            if (InsertSqlQueries.Count == 0)
            {
                GenererScriptsInsertBase();
            }
            // Each section's output is appended in turn, and sections that other rows point at
            // come first.
            string sql = string.Empty;

            // The supplier ids are computed once and reused by the supplier, reference, deposit
            // and tariff sections, so all of them cover the same suppliers.
            List<int> fournisseursId = ObtenirFournisseursIdsPour(utilisateurId);

            //Dans le cas des entités liées à l'entité driver
            //Il faut d'abord remplir les tables liées avant de remplir la table qui pointe dessus

            // Taux et Famille
            {
                // A null table name means the output is not wrapped; a name such as "Familles"
                // wraps that section in IDENTITY_INSERT so its explicit ids can be inserted.
                sql += GenererScriptInsertionPour(null, () => TauxDefinition.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(TauxDefinition)]));
                sql += GenererScriptInsertionPour("Familles", () => MercuDynDonnees.Modeles.Familles.Famille.GenererRequetesInsertion(Contexte, InsertSqlQueries));
            }

            // Utilisateurs et Établissements
            {
                sql += GenererScriptInsertionPour(
                    null,
                    () => Utilisateur.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(Utilisateur)], utilisateurId));

                sql += GenererScriptInsertionPour(
                    null,
                    () => UtilisateurSelection.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(UtilisateurSelection)], utilisateurId));
                sql += GenererScriptInsertionPour(
                    "Etablissements",
                    () => Etablissement.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(Etablissement)], utilisateurId));
            }

            // Fournisseurs
            {
                sql += GenererScriptInsertionPour("Fournisseurs", () => GenererFournisseurs(fournisseursId, utilisateurId));
                sql += GenererScriptInsertionPour(null, () => FournisseurRefSurFamille.GenererRequetesInsertion(Contexte, fournisseursId, InsertSqlQueries[typeof(FournisseurRefSurFamille)]));
                sql += DepotFournisseur.GenererRequetesInsertion(Contexte, fournisseursId);
                sql += GenererScriptInsertionPour(null, () => EtablissementInfoFournisseur.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(EtablissementInfoFournisseur)], utilisateurId));
                sql += GenererScriptInsertionPour(null, () => EtablissementChoixFournisseur.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(EtablissementChoixFournisseur)], utilisateurId));
                sql += GenererScriptInsertionPour(null, () => EtablissementParUtilisateur.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(EtablissementParUtilisateur)], utilisateurId));
            }

            // Ingrédients et Produits

            {
                // AsNoTracking reads the ingredients without attaching them to the shared
                // context's change tracker.
                sql += GenererScriptInsertionPour("Ingredients", () => Ingredient.GenererRequetesInsertion(Contexte.Ingredients.AsNoTracking(),
                    InsertSqlQueries[typeof(Ingredient)]));
                sql += GenererScriptInsertionPour(null, () => ProduitAbstrait.GenererRequetesInsertion(Contexte, InsertSqlQueries, utilisateurId));
                sql += GenererScriptInsertionPour(null, () => ProduitSelectionne.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(ProduitSelectionne)], utilisateurId));

                // Exclusions de produit
                sql += GenererScriptInsertionPour(null, () => UtilisateurProduitExclusion.GenererRequetesInsertion(du.ObtenirProduitExclusions(utilisateurId).Select(x => x.ProduitId).ToList(), utilisateurId));

                sql += GenererScriptInsertionPour(null, () => Parametre.GenererRequetesInsertion(Contexte, InsertSqlQueries[typeof(Parametre)]));
                sql += GenererScriptInsertionPour(null, () => Tarif.GenererRequetesInsertion(Contexte, fournisseursId, InsertSqlQueries[typeof(Tarif)], utilisateurId));
            }

            // Commandes
            List<Commande> commandes =
                Contexte.Commandes.Where(x => x.UtilisateurId == utilisateurId).AsNoTracking().ToList();
            {
                // The order list loaded above feeds this section, and its ids also pick the order
                // states further down, so both sections cover exactly the same orders.
                sql += GenererScriptInsertionPour(
                    null,
                    () =>
                        Commande.GenererRequetesInsertion(
                            commandes,
                            InsertSqlQueries[typeof(Commande)]));
                sql += GenererScriptInsertionPour(
                    null,
                    () =>
                        CommandeDetailFournisseur.GenererRequetesInsertion(
                            Contexte,
                            InsertSqlQueries[typeof(CommandeDetailFournisseur)],
                            utilisateurId));

                sql += GenererScriptInsertionPour(
                    null,
                    () =>
                        CommandeLigne.GenererRequetesInsertion(
                            Contexte,
                            InsertSqlQueries[typeof(CommandeLigne)],
                            utilisateurId));
            }


            //Personnes
            {
                // Persons are reached through this user's affectations, so only persons linked to
                // the user are scripted.
                sql += GenererScriptInsertionPour(
                    "Personnes",
                    () =>
                        Personne.GenererRequetesInsertion(
                            Contexte.PersonneAffectations.Include(x => x.Personne)
                                .Where(x => x.UtilisateurId == utilisateurId)
                                .Select(x => x.Personne),
                            InsertSqlQueries[typeof(Personne)]));

                sql += GenererScriptInsertionPour(
                    null,
                    () =>
                        PersonneAffectation.GenererRequetesInsertion(
                            Contexte.PersonneAffectations.Where(x => x.UtilisateurId == utilisateurId).ToList(),
                            InsertSqlQueries[typeof(PersonneAffectation)]));
            }

            // Options
            {
                // Options are reached through this user's affectations, so only options assigned
                // to the user are scripted.
                sql += GenererScriptInsertionPour(
                    null,
                    () => // les options mercudyn
                        OptionMercudyn.GenererRequetesInsertion(
                            Contexte.OptionsAffectations.Include(x => x.OptionMercudyn)
                                .Where(x => x.UtilisateurId == utilisateurId)
                                .Select(x => x.OptionMercudyn),
                            InsertSqlQueries[typeof(OptionMercudyn)]));

                sql += GenererScriptInsertionPour(
                    null,
                    () => // les options affecteA
                        OptionAffecteA.GenererRequetesInsertion(
                            Contexte.OptionsAffectations.Where(x => x.UtilisateurId == utilisateurId).ToList(),
                            InsertSqlQueries[typeof(OptionAffecteA)]));
            }

            // Etat commande
            {
                sql += GenererScriptInsertionPour(
                    null,
                    () => EtatCommande.GenererRequetesInsertion(Contexte.EtatsCommandes, InsertSqlQueries[typeof(EtatCommande)]));
                // The ids are copied into a plain list so EF can translate Contains into an SQL IN
                // filter; an empty list yields no state rows.
                var commandesId = commandes.Select(x => x.Id).ToList();
                sql += GenererScriptInsertionPour("EtatParCommandes",
                    () =>
                        EtatParCommande.GenererRequetesInsertion(
                            Contexte.EtatsParCommande.AsNoTracking().Where(x => commandesId.Contains(x.CommandeId))
                            , InsertSqlQueries[typeof(EtatParCommande)]));
            }

            // Images fournisseurs
            sql += GenererScriptInsertionPour(null, () => FournisseurImage.GenererRequetesInsertion(Contexte));

            // Speciaux
            sql += GenererScriptInsertionPour("Speciaux", () => Speciaux.GenererRequetesInsertion(Contexte));
            sql += GenererScriptInsertionPour(null, () => SpeciauxMercuriale.GenererRequetesInsertion(Contexte));

            // InformationAccueil
            sql += GenererScriptInsertionPour(null, () => InformationAccueil.GenererRequetesInsertion(Contexte));

            return sql;
        }

        /// <summary>
        /// Starts from the inserts for the suppliers in fournisseursId, then adds the local
        /// suppliers assigned to the user's establishments and one link row for each assignment.
        /// </summary>
        private string GenererFournisseurs(List<int> fournisseursId, int utilisateurId)
        {
            StringBuilder sb = FournisseurAbstrait.GenererRequetesInsertion(Contexte, InsertSqlQueries, fournisseursId, utilisateurId);

            // Only establishments owned by the user decide which local suppliers are added.
            var etablissementsId = Contexte.Etablissements.Where(x => x.UtilisateurId == utilisateurId).Select(x => x.EtablissementId).ToList();
            var fClientAffecte = Contexte.FournisseursLocauxAffectes.Where(x => etablissementsId.Contains(x.EtablissementId)).Select(x => x.FournisseurId).ToList();


            // ToList ends the query before the loop, and each local supplier fills its own insert
            // template.
            foreach (var f in Contexte.Fournisseurs.OfType<FournisseurLocal>().Where(x => fClientAffecte.Contains(x.FournisseurId)).ToList())
            {
                var s = f.RemplirSqlTemplateInsertion();
                sb.Append(s);
            }


            foreach (var fla in Contexte.FournisseursLocauxAffectes.Where(f => etablissementsId.Contains(f.EtablissementId)).ToList())
            {
                // Newlines inside each generated statement are removed so every link row becomes
                // exactly one line of the script.
                var s = SQLScript.InsertInto(new List<string> { "Fournisseur", "Etablissement" }, new[] { fla }).Replace(Environment.NewLine, string.Empty);
                sb.Append(s).Append(Environment.NewLine);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Delegates to DomaineFournisseur over the same context, so supplier selection follows
        /// that class's rules.
        /// </summary>
        public List<int> ObtenirFournisseursIdsPour(int utilisateurId)
        {
            DomaineFournisseur daf = new DomaineFournisseur(Contexte, new MockServiceIdentite(1), (FournisseurRepository)null);
            var fournisseursId = daf.ObtenirFournisseursIdsPour(utilisateurId);
            return fournisseursId;
        }

        /// <summary>
        /// Génère un script avec la génération des requêtes à exécuter
        /// </summary>
        public string GenererScriptInsertionPour(string table, Func<string> genererPourSet)
        {
            // A blank table name means no wrapping. For "Fournisseurs", the result is "SET
            // IDENTITY_INSERT Fournisseurs ON;", then the generated text, then the matching OFF
            // line.
            bool utiliserIdentityInsert = !string.IsNullOrWhiteSpace(table);
            string sql = string.Empty;
            if (utiliserIdentityInsert)
            {
                // SQL Server allows IDENTITY_INSERT ON for only one table per session, which is
                // why each wrapped section switches it back off.
                sql += "SET IDENTITY_INSERT " + table + " ON;" + Environment.NewLine;
            }
            sql += genererPourSet.Invoke();
            if (utiliserIdentityInsert)
            {
                sql += "SET IDENTITY_INSERT " + table + " OFF;" + Environment.NewLine;
            }
            return sql;
        }

        /// <summary>
        /// Génère un .zip avec les scripts à exécuter sur l'application de synchronisation
        /// </summary>
        /// <param name="sourceSQL"></param>
        /// <returns></returns>
        public ZipFile GenererZipScriptsSynchro(string sourceSQL)
        {
            const string nomFichier = "synchro.sql";
            var ms = new MemoryStream();
            StreamWriter tw = new StreamWriter(ms);
            tw.WriteLine(sourceSQL);
            // Flush moves the writer's buffered text into the stream; without it the entry could
            // be empty or cut short.
            tw.Flush();
            // Rewinds the stream so the zip entry reads the script from its first byte.
            ms.Seek(0, SeekOrigin.Begin);

            ZipFile sourceSQLZip = new ZipFile { Name = "synchro.zip", CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression };

            // The memory stream is left open because the zip reads the entry's content from it
            // when the caller saves the ZipFile.
            sourceSQLZip.AddEntry(nomFichier, ms);
            return sourceSQLZip;
        }

        /// <summary>
        /// Saves one entity and turns its captured INSERT into a template stored under typeof(T).
        /// The caller must have attached LoggerCommande and opened a transaction, and each T may be
        /// captured only once per fill of the dictionary.
        /// </summary>
        private void ObtenirSQL<T>(T entite, DbSet dbSet, string keyfieldName = null) where T : class
        {
            dbSet.Add(entite);

            // Saving runs the INSERT, which the log hook records.
            Contexte.ObjetContext.SaveChanges();

            string sql = CommandesLogguees.Last();

            if (!string.IsNullOrWhiteSpace(keyfieldName))
            {
                // The '@' count is the next free parameter number. With VALUES (@0,@1), countArgs
                // is 2, the column list gains ",[FournisseurId]" and VALUES becomes (@0,@1,@2).
                var countArgs = sql.Count(x => x == '@');
                if (!keyfieldName.StartsWith("["))
                    keyfieldName = "[" + keyfieldName + "]";
                // The first closing parenthesis ends the column list, so the key column is added
                // there.
                sql = sql.ReplaceFirst(")", "," + keyfieldName + ")");

                // The search starts eight characters from the end so it finds the parenthesis that
                // closes the VALUES list, just before the semicolon and line break that
                // LoggerCommande appended.
                var lastBracketIndex = sql.IndexOf(")", sql.Length - 8);
                sql = sql.Insert(lastBracketIndex, ",@" + countArgs);
            }

            InsertSqlQueries.Add(typeof(T), sql.Trim());
            // Clearing the list means the next entity's Last() cannot pick up this entity's
            // statement.
            CommandesLogguees.Clear();
        }

        /// <summary>
        /// Receives each log text from EF. INSERT statements are trimmed and stored, and the
        /// parameter line for a discriminator is then folded into the stored statement as a
        /// literal.
        /// </summary>
        private void LoggerCommande(string log)
        {
            int indexSelect;
            string txt;

            if (log.StartsWith("Insert", StringComparison.OrdinalIgnoreCase))
            {
                // The INSERT text is followed by a SELECT that reads back generated values; only
                // the part before that SELECT is kept.
                indexSelect = log.IndexOf("Select ", StringComparison.OrdinalIgnoreCase);
                if (indexSelect > 0)
                {
                    log = log.Substring(0, indexSelect);
                }
                // The discriminator is taken to be the last parameter: with parameters @0 to @3
                // the value is 3. The value -1 means the current INSERT has no discriminator
                // column.
                ParamDiscriminator = log.Contains("[Discriminator]") ? log.Count(x => x == '@') - 1 : -1;

                // Collapses the statement to one line with no spaces after commas, which is the
                // form ObtenirSQL edits.
                txt = log.Trim().Replace(Environment.NewLine, " ").Replace(", ", ",");
                CommandesLogguees.Add((txt + ";" + Environment.NewLine));
            }
            else
            {
                if ((ParamDiscriminator != -1))
                {
                    // This matches the log line for the discriminator parameter, for example "--
                    // @3: 'Fournisseur' (Type = ...)".
                    if (log.StartsWith("-- @" + ParamDiscriminator + ":"))
                    {
                        var derniereCommande = CommandesLogguees.Last();
                        indexSelect = log.IndexOf("'", StringComparison.Ordinal);
                        var substring = log.Substring(indexSelect);
                        // Keeps the quoted value itself: from "'Fournisseur' (Type = ...)" this
                        // leaves "'Fournisseur'".
                        substring = substring.Substring(0, substring.IndexOf("'", 3) + 1); // on prend ainsi jusqu'à la données
                        // The stored template then holds the concrete type's discriminator value
                        // instead of a parameter for it.
                        CommandesLogguees[CommandesLogguees.Count - 1] = derniereCommande.Replace("@" + ParamDiscriminator, substring);
                    }
                }
            }
        }

        /// <summary>
        /// Index of the discriminator parameter in the INSERT being captured, or -1; it is written
        /// and read only by LoggerCommande.
        /// </summary>
        public int ParamDiscriminator { get; set; }

        /// <summary>
        /// Returns one French summary line for each category that has changes after dateDepart. The
        /// list is empty when nothing changed, and DateTime.MinValue means no previous
        /// synchronisation exists.
        /// </summary>
        public List<string> ObtenirTexteDetailASynchroniser(DateTime dateDepart)
        {
            if (dateDepart == DateTime.MinValue)
                return new List<string> { "Aucun synchro locale trouvée" };

            List<string> lst = new List<string>();
            var modifies = ObtenirTarifsModifies(dateDepart).Count();
            var ajoutes = ObtenirTarifsAjoutes(dateDepart).Count();
            // A category is reported only when at least one of its rows was added or modified.
            if ((modifies + ajoutes) > 0)
            {
                lst.Add($"Tarifs : {modifies} modifié(s), {ajoutes} ajouté(s)");
            }


            modifies = ObtenirProduitClientModifies(dateDepart).Count();
            ajoutes = ObtenirProduitClientAjoutes(dateDepart).Count();
            if ((modifies + ajoutes) > 0)
            {
                lst.Add($"Vos Produits : {modifies} modifié(s), {ajoutes} ajouté(s)");
            }

            // Orders and selections are read with Dapper over a separate connection built from the
            // context's connection string; Dapper opens and closes it around each query.
            using (var cnx = new System.Data.SqlClient.SqlConnection(Contexte.ConnexionString))
            {
                modifies = ObtenirCompteCommandesModifiees(dateDepart, cnx);
                ajoutes = ObtenirCompteCommandesAjoutees(dateDepart, cnx);
                if ((modifies + ajoutes) > 0)
                {
                    lst.Add($"Commandes : {modifies} modifiée(s) ou supprimée(s), {ajoutes} ajoutée(s)");
                }

                // Selections are fully loaded and then counted, whereas orders are counted
                // directly in SQL.
                modifies = ObtenirSelectionsModifiees(dateDepart, cnx).Count();
                ajoutes = ObtenirSelectionsAjoutees(dateDepart, cnx).Count();
            }

            if ((modifies + ajoutes) > 0)
            {
                lst.Add($"Selection : {modifies} modifiée(s) ou supprimé(e), {ajoutes} ajoutée(s)");
            }
            return lst;
        }

        private List<UtilisateurSelection> ObtenirSelectionsAjoutees(DateTime dateDepart, System.Data.SqlClient.SqlConnection cnx)
        {
            string SQL;
            // Added means created strictly after the date.
            SQL = BaseSQLPourSelection + " where  us.CreatedAt>@date";
            var sel = ExtraireResultatsSelection(SQL, cnx, new { date = dateDepart });
            return sel;
        }

        private List<UtilisateurSelection> ExtraireResultatsSelection(string sql,
            System.Data.SqlClient.SqlConnection cnx, object parametres)
        {
            // Dapper produces one callback per joined row, that is one row per selected product.
            // The dictionary merges those rows into a single UtilisateurSelection per Id, and each
            // product is added to it.
            var userSels = new Dictionary<string, UtilisateurSelection>();
            // splitOn names the column where the ProduitSelectionne part of each joined row
            // begins.
            cnx.Query<UtilisateurSelection, ProduitSelectionne, UtilisateurSelection>(
                sql,
                (c, cdf) =>
                {
                    UtilisateurSelection usel;
                    if (!userSels.TryGetValue(c.Id, out usel))
                        userSels.Add(c.Id, usel = c);
                    if (!usel.ProduitsSelectionnes.Contains(cdf))
                        usel.ProduitsSelectionnes.Add(cdf);

                    return usel;
                },
                parametres,
                splitOn: "UtilisateurSelectionId");


            var ensemble = userSels.Values.ToList();
            return ensemble;
        }


        private List<UtilisateurSelection> ObtenirSelectionsModifiees(DateTime dateDepart, System.Data.SqlClient.SqlConnection cnx)
        {
            string SQL;
            // Modified means updated after the date but created before it; a row created exactly
            // at the date falls in neither query.
            SQL = BaseSQLPourSelection + " where us.UpdatedAt>@date and us.CreatedAt<@date";
            var sel = ExtraireResultatsSelection(SQL, cnx, new { date = dateDepart });
            return sel;
        }

        private IQueryable<ProduitClient> ObtenirProduitClientModifies(DateTime dateDepart)
        {
            var produitsClients = Contexte.Produits.AsNoTracking().OfType<ProduitClient>();
            // Rows created after the date are excluded here, so they are counted only as added.
            var modifies = produitsClients.Where(x => x.UpdatedAt > dateDepart && x.CreatedAt < dateDepart);
            return modifies;
        }

        private IQueryable<ProduitClient> ObtenirProduitClientAjoutes(DateTime dateDepart)
        {
            var produitsClients = Contexte.Produits.AsNoTracking().OfType<ProduitClient>();
            var ajoutes = produitsClients.Where(x => x.CreatedAt > dateDepart);
            return ajoutes;
        }

        private IQueryable<Tarif> ObtenirTarifsModifies(DateTime dateDepart)
        {
            var tarifs = Contexte.Tarifs.AsNoTracking();
            var modifies = tarifs.Where(x => x.UpdatedAt > dateDepart && x.CreatedAt < dateDepart);
            return modifies;
        }

        private IQueryable<Tarif> ObtenirTarifsAjoutes(DateTime dateDepart)
        {
            var tarifs = Contexte.Tarifs.AsNoTracking();
            var ajoutes = tarifs.Where(x => x.CreatedAt > dateDepart);
            return ajoutes;
        }

        private int ObtenirCompteCommandesModifiees(DateTime dateDepart, System.Data.SqlClient.SqlConnection cnx)
        {
            // The same modified and added rules as the EF queries, but counted on the server.
            string SQL = "select count(*) from Commandes C where c.UpdatedAt>@date and c.CreatedAt<@date";
            var compte = cnx.ExecuteScalar<int>(SQL, new { date = dateDepart });
            return compte;
        }
        private int ObtenirCompteCommandesAjoutees(DateTime dateDepart, System.Data.SqlClient.SqlConnection cnx)
        {
            string SQL = "select count(*) from Commandes C where " + " c.CreatedAt>@date";
            var compte = cnx.ExecuteScalar<int>(SQL, new { date = dateDepart });
            return compte;
        }

        private List<Commande> ObtenirCommandesModifies(DateTime dateDepart, System.Data.SqlClient.SqlConnection cnx)
        {
            string SQL;
            SQL = BaseSQLPourCommandes + " where c.UpdatedAt>@date and c.CreatedAt<@date";
            var resultats = ExtraireResultats(SQL, cnx, new { date = dateDepart });
            return resultats;
        }

        /// <summary>
        /// Extraire les résultats de la requête
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="cnx"></param>
        /// <param name="parametres"></param>
        /// <remarks>Attention à bien ramener le bon nombre de colonnes requis par Commande et CommandeDetailFournisseur</remarks>
        /// <returns></returns>
        private List<Commande> ExtraireResultats(string sql, System.Data.SqlClient.SqlConnection cnx, object parametres)
        {
            // Merges the joined rows into one Commande per Id with distinct supplier details, then
            // loads every line for those orders in a single extra query.
            var commandes = new Dictionary<string, Commande>();
            cnx.Query<Commande, CommandeDetailFournisseur, Commande>(
                sql,
                (c, cdf) =>
                {
                    Commande commande;
                    if (!commandes.TryGetValue(c.Id, out commande))
                        commandes.Add(c.Id, commande = c);
                    // A supplier detail is added only once per order, matched by FournisseurId.
                    if (!commande.DetailFournisseurs.Any(x => x.FournisseurId == cdf.FournisseurId))
                        commande.DetailFournisseurs.Add(cdf);

                    return commande;
                },
                parametres,
                splitOn: "CommandeId");

            var ensemble = commandes.Values.ToList();

            // On prend les lignes seulement s'il y en a qui ont été remontées.
            if (ensemble.Any())
            {
                // Ids are embedded as quoted literals with single quotes doubled; an id O'1
                // becomes 'O''1'.
                var arrIds = string.Join(",", commandes.Keys.Select(x => "'" + x.Replace("'", "''") + "'").ToList());
                var sqlLignes = "SELECT * FROM CommandeLignes where commandeid in (" + arrIds + ") order by CommandeId";
                foreach (var ligne in cnx.Query<CommandeLigne>(sqlLignes))
                {
                    // First always finds a match, because each line was selected by one of these
                    // order ids.
                    ensemble.First(x => x.Id == ligne.CommandeId).Lignes.Add(ligne);
                }
            }

            return ensemble;
        }

        private List<Commande> ObtenirCommandesAjoutes(DateTime dateDepart, System.Data.SqlClient.SqlConnection cnx)
        {
            string SQL;
            SQL = BaseSQLPourCommandes + " where  c.CreatedAt>@date";
            var resultats = ExtraireResultats(SQL, cnx, new { date = dateDepart });
            return resultats;
        }

        public ASynchroniser ObtenirElementsASynchroniser()
        {
            // Uses the current UTC time as the cutoff.
            return ObtenirElementsASynchroniser(DateTime.UtcNow);
        }

        /// <summary>
        /// Collects rows created or updated after dateDepartUTC; for tariffs, client products and
        /// selections the added rows come before the modified ones.
        /// </summary>
        public ASynchroniser ObtenirElementsASynchroniser(DateTime dateDepartUTC)
        {
            ASynchroniser elements = new ASynchroniser();
            // A failure while reading tariffs or client products is written to the console and the
            // remaining categories are still read, so those lists can come back empty or partly
            // filled.
            try
            {
                var list = ObtenirTarifsAjoutes(dateDepartUTC).ToList();
                elements.Tarifs.AddRange(list);
                elements.Tarifs.AddRange(ObtenirTarifsModifies(dateDepartUTC));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            try
            {
                elements.ProduitsClient.AddRange(ObtenirProduitClientAjoutes(dateDepartUTC));
                elements.ProduitsClient.AddRange(ObtenirProduitClientModifies(dateDepartUTC));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // Order and selection errors are not caught here and propagate to the caller.
            using (var cnx = new System.Data.SqlClient.SqlConnection(Contexte.ConnexionString))
            {
                elements.Commandes.AddRange(ObtenirCommandesModifies(dateDepartUTC, cnx));
                elements.Commandes.AddRange(ObtenirCommandesAjoutes(dateDepartUTC, cnx));

                elements.Selections.AddRange(ObtenirSelectionsAjoutees(dateDepartUTC, cnx));
                elements.Selections.AddRange(ObtenirSelectionsModifiees(dateDepartUTC, cnx));
            }
            return elements;
        }

        /// <summary>
        /// Client products and tariffs are applied before the orders, and selections are applied
        /// after them; each item is passed to the matching domain method one at a time.
        /// </summary>
        public void AppliquerElementsASynchroniser(ASynchroniser elements, DomaineCommande dCmd, DomaineUtilisateur dUser, Utilisateur user)
        {
            foreach (var pc in elements.ProduitsClient)
            {
                dUser.AjouterOuModifierProduitClient(pc, user);
            }
            foreach (var tarif in elements.Tarifs)
            {
                var vueTarif = new VueTarifHorsMarche(tarif);
                dUser.AjoutOuModifierTarifHorsMarche(vueTarif, user);
            }
            // Les commandes en dernier
            foreach (var commande in elements.Commandes)
            {
                dCmd.SauverSynchro(commande);
            }

            foreach (UtilisateurSelection sel in elements.Selections)
            {
                dUser.AjouterOuModifierSelection(sel);
            }
        }
    }
}
