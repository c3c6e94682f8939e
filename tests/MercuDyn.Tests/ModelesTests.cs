/*
 * Tests the order, price and product model of the data layer without a SQL Server.
 * ContexteSansServeur builds the EF6 model from a fixed SQL Server provider token with database
 * initialization turned off, so contexts can be created and their metadata read without a
 * connection. BaseSansServeur, registered globally but acting only on one context's connection,
 * fakes opening and closing and answers each reader command with a DataTable from its Repondre
 * delegate, recording the command. The ModelesTests facts check totals and their rounding, tariff
 * application, line numbering, the application of view lines, order copies, the product's extra
 * JSON data and change list, and that the EF mapping holds the keys, discriminator values and
 * columns that hand-written SQL relies on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;
using System.Text.RegularExpressions;
using IxneRo;
using MercuDynDonnees;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using Xunit;

namespace MercuDyn.Tests
{
    /// <summary>
    /// EF6 sans serveur : le modèle SQL Server (jeton 2012) est construit sans lire la version sur une
    /// connexion, et aucun initialiseur ne touche la base. Sans DbConfiguration globale, l'ordre des
    /// tests qui créent d'autres contextes n'y change rien.
    /// </summary>
    static class ContexteSansServeur
    {
        /// <summary>
        /// Static initializer: Decrire runs once, before the first Creer, and every context shares
        /// this description.
        /// </summary>
        static readonly DbContextInfo Info = Decrire();

        static DbContextInfo Decrire()
        {
            // A null initializer stops EF from creating or checking the database when a context is
            // first used.
            Database.SetInitializer<MercuDynContexte>(null);
            // Giving the provider and manifest token "2012" lets EF build the store model without
            // asking a server for its version.
            return new DbContextInfo(typeof(MercuDynContexte), new DbProviderInfo("System.Data.SqlClient", "2012"));
        }

        /// <summary>Aucune connexion n'est ouverte.</summary>
        public static MercuDynContexte Creer() => (MercuDynContexte)Info.CreateInstance();
    }

    /// <summary>
    /// SQL Server remplacé pour un contexte : aucune connexion n'est ouverte, chaque requête est
    /// gardée dans Commandes et reçoit la table que Repondre lui donne (vide par défaut).
    /// </summary>
    sealed class BaseSansServeur : IDbConnectionInterceptor, IDbCommandInterceptor, IDisposable
    {
        /// <summary>
        /// Compared by reference in every handler, so the commands and connections of other
        /// contexts pass through untouched although DbInterception is global.
        /// </summary>
        readonly DbConnection _connexion;
        /// <summary>
        /// Each reader command, in the order it ran.
        /// </summary>
        public readonly List<DbCommand> Commandes = new List<DbCommand>();
        /// <summary>
        /// Swappable per test; the default empty table makes every query return no rows.
        /// </summary>
        public Func<DbCommand, DataTable> Repondre = commande => new DataTable();

        /// <summary>
        /// Registration is process-wide, so the instance must be disposed (using) or it keeps
        /// intercepting in later tests.
        /// </summary>
        public BaseSansServeur(DbContext contexte)
        {
            _connexion = contexte.Database.Connection;
            DbInterception.Add(this);
        }

        public void Dispose() => DbInterception.Remove(this);

        /// <summary>Les lignes de ces entités dans les colonnes que nomme la requête (son premier SELECT).</summary>
        public static DataTable Lignes(DbCommand commande, params object[] entites)
        {
            var table = new DataTable();
            // No entities: a table with neither columns nor rows, i.e. an empty result.
            if (entites.Length == 0) return table;
            // Keeps the text up to and including the first "FROM" and takes every alias followed
            // by a comma or by FROM. For "SELECT [E].[Id] AS [Id], [E].[Nom] AS [Nom] FROM ..."
            // the columns are Id then Nom.
            var colonnes = Regex.Matches(commande.CommandText.Substring(0, commande.CommandText.IndexOf("FROM") + 4), @"AS \[(\w+)\](?=,|\s+FROM)").Cast<Match>().Select(x => x.Groups[1].Value).ToList();
            foreach (var colonne in colonnes)
            {
                // Each alias must name a property of the first entity. Nullable types are
                // unwrapped because a DataTable column cannot be Nullable<T>; null values go in as
                // DBNull.
                var type = entites[0].GetType().GetProperty(colonne).PropertyType;
                table.Columns.Add(colonne, Nullable.GetUnderlyingType(type) ?? type);
            }
            foreach (var entite in entites)
                table.Rows.Add(colonnes.Select(x => entite.GetType().GetProperty(x).GetValue(entite) ?? DBNull.Value).ToArray());
            return table;
        }

        /// <summary>
        /// Opening and closing are suppressed and the state reads as Open, so no network call is
        /// made.
        /// </summary>
        public void Opening(DbConnection c, DbConnectionInterceptionContext i) { if (c == _connexion) i.SuppressExecution(); }
        public void Closing(DbConnection c, DbConnectionInterceptionContext i) { if (c == _connexion) i.SuppressExecution(); }
        public void StateGetting(DbConnection c, DbConnectionInterceptionContext<ConnectionState> i) { if (c == _connexion) i.Result = ConnectionState.Open; }
        public void ReaderExecuting(DbCommand c, DbCommandInterceptionContext<DbDataReader> i)
        {
            if (c.Connection != _connexion) return;
            Commandes.Add(c);
            // Setting Result skips the real execution; EF reads rows from this table instead of
            // from SQL Server.
            i.Result = Repondre(c).CreateDataReader();
        }

        /// <summary>
        /// The remaining handlers do nothing; non-query and scalar commands are not answered here.
        /// </summary>
        public void ReaderExecuted(DbCommand c, DbCommandInterceptionContext<DbDataReader> i) { }
        public void NonQueryExecuting(DbCommand c, DbCommandInterceptionContext<int> i) { }
        public void NonQueryExecuted(DbCommand c, DbCommandInterceptionContext<int> i) { }
        public void ScalarExecuting(DbCommand c, DbCommandInterceptionContext<object> i) { }
        public void ScalarExecuted(DbCommand c, DbCommandInterceptionContext<object> i) { }
        public void BeginningTransaction(DbConnection c, BeginTransactionInterceptionContext i) { }
        public void BeganTransaction(DbConnection c, BeginTransactionInterceptionContext i) { }
        public void Closed(DbConnection c, DbConnectionInterceptionContext i) { }
        public void ConnectionStringGetting(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void ConnectionStringGot(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void ConnectionStringSetting(DbConnection c, DbConnectionPropertyInterceptionContext<string> i) { }
        public void ConnectionStringSet(DbConnection c, DbConnectionPropertyInterceptionContext<string> i) { }
        public void ConnectionTimeoutGetting(DbConnection c, DbConnectionInterceptionContext<int> i) { }
        public void ConnectionTimeoutGot(DbConnection c, DbConnectionInterceptionContext<int> i) { }
        public void DatabaseGetting(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void DatabaseGot(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void DataSourceGetting(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void DataSourceGot(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void Disposing(DbConnection c, DbConnectionInterceptionContext i) { }
        public void Disposed(DbConnection c, DbConnectionInterceptionContext i) { }
        public void EnlistingTransaction(DbConnection c, EnlistTransactionInterceptionContext i) { }
        public void EnlistedTransaction(DbConnection c, EnlistTransactionInterceptionContext i) { }
        public void Opened(DbConnection c, DbConnectionInterceptionContext i) { }
        public void ServerVersionGetting(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void ServerVersionGot(DbConnection c, DbConnectionInterceptionContext<string> i) { }
        public void StateGot(DbConnection c, DbConnectionInterceptionContext<ConnectionState> i) { }
    }

    public class ModelesTests
    {
        /// <summary>
        /// A null product id makes a comment line, any other a product line; all lines belong to
        /// order "C".
        /// </summary>
        static CommandeLigne Ligne(string produitId, int? fournisseurId, decimal pu, decimal qte, decimal tva = 0) =>
            new CommandeLigne("C", "Ligne " + produitId, produitId == null ? ETypeLigneCommande.Commentaire : ETypeLigneCommande.Produit)
            { ProduitId = produitId, FournisseurId = fournisseurId, PU = pu, QuantiteDemandee = qte, TauxTVA = tva };

        /// <summary>
        /// Supplier 7 has one rate, "B" = 0.8, which ChangerTarif uses to turn the purchase price
        /// into the unit price.
        /// </summary>
        static Tarif TarifFournisseur(string produitId, decimal prixAchat, decimal pcb)
        {
            var fournisseur = new Fournisseur("Primeurs du Sud", "PDS") { FournisseurId = 7 };
            fournisseur.Taux = new List<FournisseurTauxValeur> { new FournisseurTauxValeur(7, "B", 0.8m) };
            return new Tarif(7, produitId, prixAchat, pcb, ETypeTarif.Fournisseur)
            { Id = "T1", Fournisseur = fournisseur, Designation = "Pommes golden cat. 1", Marque = "Verger", Reference = "PG1" };
        }

        [Fact]
        public void Ligne_totaux_HT_PCB_et_TTC_arrondis()
        {
            // PU 1.2345678, 7 requested at 5.5 % VAT, then 9 in packs.
            var ligne = Ligne("VIA000001", 1, 1.2345678m, 7, 5.5m);
            ligne.QuantitePCB = 9;

            // PU arrondi à 6 décimales avant produit, total à 3 ; TTC sur le PU TVA comprise
            Assert.Equal(8.642m, ligne.TotalHDT);
            // 1.234568 × 9 = 11.111112, rounded to 11.111.
            Assert.Equal(11.111m, ligne.TotalPCB);
            // 1.2345678 × 1.055 ≈ 1.302469; × 7 ≈ 9.11728, rounded to 9.117.
            Assert.Equal(9.117m, ligne.TotalTTC);
        }

        [Fact]
        public void ChangerTarif_prend_prix_au_taux_et_quantite_au_PCB_puis_s_efface_sans_tarif()
        {
            var ligne = Ligne("VIA000001", null, 0, 7, 20);
            var tarif = TarifFournisseur("VIA000001", 10, 3);

            // "B" selects the rate 0.8 from the supplier's Taux list.
            ligne.ChangerTarif(tarif, "B");

            Assert.Equal(12.5m, ligne.PU);               // 10 / 0,8
            Assert.Equal(9m, ligne.QuantitePCB);         // 7 arrondi au colis de 3
            Assert.Equal(3m, ligne.PCB);
            Assert.Equal(7, ligne.FournisseurId);
            Assert.Equal("T1", ligne.TarifId);
            Assert.Equal("Pommes golden cat. 1", ligne.Designation);
            Assert.Equal(20m, ligne.TauxTVA);            // produit non chargé : le taux reste
            // With the product loaded, its VAT of 5.5 replaces the 20 the line had.
            tarif.Produit = new Produit(1, "Pomme", EHierarchieProduit.Produit) { Id = "VIA000001", TauxTVA = 5.5m };
            ligne.ChangerTarif(tarif, "B");
            Assert.Equal(5.5m, ligne.TauxTVA);

            // A null tariff clears every field that came from the tariff and keeps the requested
            // quantity and the product.
            ligne.ChangerTarif(null, "B");
            Assert.Null(ligne.FournisseurId);
            Assert.Null(ligne.TarifId);
            Assert.Equal(0m, ligne.PU + ligne.PCB + ligne.QuantitePCB + ligne.TauxTVA);
            Assert.Equal(7m, ligne.QuantiteDemandee);
            Assert.Equal("VIA000001", ligne.ProduitId);

            // Assert.Throws needs exactly Exception, not a subclass; the check happens before the
            // line changes.
            Assert.Throws<Exception>(() => ligne.ChangerTarif(TarifFournisseur("VIA000002", 10, 3), "B"));
            // Le tarif d'un autre produit ne touche pas la ligne
            Assert.Null(ligne.FournisseurId);
            Assert.Equal(0m, ligne.PU + ligne.PCB);
        }

        [Fact]
        public void Commande_AjouterLigne_numerote_et_corrige_les_indices()
        {
            var commande = new Commande(3, 12);
            CommandeLigne a = Ligne("P1", 1, 1, 1), b = Ligne("P2", 1, 1, 1), c = Ligne("P3", 1, 1, 1), d = Ligne("P4", 1, 1, 1);
            commande.AjouterLigne(a);
            commande.AjouterLigne(b);
            commande.AjouterLigne(c);
            // AjouterLigne gives 1, 2, 3 in turn and sets each line's CommandeId to the order's
            // Id.
            Assert.Equal(new[] { 1, 2, 3 }, commande.Lignes.Select(x => x.Indice));
            Assert.All(commande.Lignes, x => Assert.Equal(commande.Id, x.CommandeId));

            // La nouvelle ligne suit la dernière de la liste (1 + 1 = 2, déjà pris) : elle passe après le plus grand
            a.Indice = 3;
            c.Indice = 1;
            commande.AjouterLigne(d);
            Assert.Equal(new[] { 3, 2, 1, 4 }, commande.Lignes.Select(x => x.Indice));

            // Un indice nul fait renuméroter toutes les lignes dans l'ordre de la liste
            var commande2 = new Commande(3, 12);
            commande2.Lignes.Add(Ligne("P1", 1, 1, 1));
            commande2.Lignes[0].Indice = 0;
            commande2.AjouterLigne(Ligne("P2", 1, 1, 1));
            Assert.Equal(new[] { 1, 2 }, commande2.Lignes.Select(x => x.Indice));
        }

        [Fact]
        public void Commande_totaux_et_details_par_fournisseur()
        {
            var commande = new Commande(3, 12);
            // A deleted line with a supplier and a price: it must count in neither the totals nor
            // supplier 2.
            var supprimee = Ligne("P5", 2, 4, 5);
            supprimee.Deleted = true;
            commande.Lignes.AddRange(new[]
            {
                Ligne("P1", 1, 2.4m, 7, 5.5m), Ligne("P2", 2, 10, 1, 20), Ligne("P3", 1, 3, 0),
                Ligne(null, 1, 0, 0), supprimee, Ligne("P6", null, 1, 3),
            });

            // Seventh line, a comment with no supplier, added through AjouterLigne while the
            // others went straight into the list.
            commande.AjouterLigne(Ligne(null, null, 0, 0));

            Assert.Equal(29.8m, commande.Total);             // 16,8 + 10 + 3 ; quantité nulle et supprimée exclues
            // P1 16.8 × 1.055 = 17.724, P2 10 × 1.2 = 12, P6 3 with no VAT.
            Assert.Equal(32.724m, commande.TotalTTC);        // 17,724 + 12 + 3
            Assert.Equal(3, commande.NbLignes);              // avec fournisseur : P1, P2 et le commentaire
            // Seven lines less the deleted one.
            Assert.Equal(6, commande.NbLignesTotal);
            var f1 = commande.DetailFournisseurs.Single(x => x.FournisseurId == 1);
            var f2 = commande.DetailFournisseurs.Single(x => x.FournisseurId == 2);
            Assert.Equal((2, 16.8m), (f1.NbLignes, f1.TotalHDT));
            // Supplier 2 shows only P2; the deleted P5 is left out.
            Assert.Equal((1, 10m), (f2.NbLignes, f2.TotalHDT));
            Assert.All(commande.DetailFournisseurs, x => Assert.Equal(commande.Id, x.CommandeId));
        }

        [Fact]
        public void Commande_AppliquerLignes_ajoute_modifie_et_supprime_logiquement()
        {
            var commande = new Commande(3, 12);
            var l1 = Ligne("P1", 1, 2, 1);
            var l2 = Ligne("P2", 2, 5, 1);
            commande.AjouterLigne(l1);
            commande.AjouterLigne(l2);
            // A null list is refused before anything changes.
            Assert.Throws<ArgumentNullException>(() => commande.AppliquerLignes(null));

            // DesignationFournisseur is only a space, so the VELTAVIK designation is the one the
            // line takes.
            VueLigneCommande Vue(string id, string flag, string produitId, int? fournisseurId, decimal pu, decimal qte, int indice) => new VueLigneCommande
            {
                Id = id, FlagSynchro = flag, ProduitId = produitId, FournisseurId = fournisseurId, PrixUnitaire = pu, QuantiteDemandee = qte,
                Indice = indice, DesignationVELTAVIK = "Désignation VELTAVIK", DesignationFournisseur = " ",
                TypeLigneCommande = ETypeLigneCommande.Produit.GetDescription(),
            };

            // Flags: "M" updates l1, "S" deletes l2, "A" with no id adds P3, "S" on an unknown id
            // finds nothing, and "" on l1 changes nothing (quantity stays 4, not 99).
            commande.AppliquerLignes(new[]
            {
                Vue(l1.Id, "M", "P1", 1, 2, 4, 1),
                Vue(l2.Id, "S", "P2", 2, 5, 1, 2),
                Vue(null, "A", "P3", 1, 1.5m, 2, 3),
                Vue("inconnue", "S", "P9", 1, 9, 9, 9),
                Vue(l1.Id, "", "P1", 1, 99, 99, 1),
            });

            // Three lines: l2 is only marked deleted and stays in the list; the unknown id added
            // nothing.
            Assert.Equal(3, commande.Lignes.Count);
            Assert.Equal((4m, "Désignation VELTAVIK"), (l1.QuantiteDemandee, l1.Designation));
            Assert.True(l2.Deleted);
            var ajoutee = commande.Lignes.Single(x => x.ProduitId == "P3");
            // The new Id ends with the user (3), the establishment (12) and the line index (3).
            Assert.EndsWith("-3-12-3", ajoutee.Id);
            Assert.Equal((commande.Id, ETypeLigneCommande.Produit), (ajoutee.CommandeId, ajoutee.TypeLigneCommande));
            // 2 × 4 for l1 plus 1.5 × 2 for the added line; the deleted l2 no longer counts.
            Assert.Equal(11m, commande.Total);
            Assert.Equal(2, commande.NbLignesTotal);
            // Supplier 2's only line is deleted, so its detail is marked deleted.
            Assert.True(commande.DetailFournisseurs.Single(x => x.FournisseurId == 2).EstSupprime);
        }

        [Fact]
        public void Commande_copie_refait_les_lignes_sans_prix()
        {
            var source = new Commande(3, 12);
            source.AjouterLigne(Ligne("P1", 1, 2, 4));
            source.AjouterLigne(Ligne(null, 1, 0, 0));
            source.Lignes[1].Designation = "Livrer avant 7 h";

            // The copy is made for establishment 40; the user stays 3.
            var copie = new Commande(source, "Copie", true, false, 40);

            Assert.Equal((3, 40), (copie.UtilisateurId, copie.EtablissementId));
            Assert.Equal(2, copie.Lignes.Count);
            Assert.Empty(copie.Lignes.Select(x => x.Id).Intersect(source.Lignes.Select(x => x.Id)));
            Assert.Equal(4m, copie.Lignes[0].QuantiteDemandee);
            // Product lines lose supplier, price and designation and keep the quantity; comment
            // lines keep their text.
            Assert.Null(copie.Lignes[0].FournisseurId);
            Assert.Null(copie.Lignes[0].Designation);                   // le tarif la redonnera
            Assert.Equal("Livrer avant 7 h", copie.Lignes[1].Designation);
            Assert.Equal(0m, copie.Total);
            // Deux copies faites à la suite ont chacune leur Id
            Assert.NotEqual(new Commande(source, "Copie", true, false, 40).Id, new Commande(source, "Copie", true, false, 40).Id);
        }

        [Fact]
        public void Produit_donnees_supplementaires_JSON()
        {
            var produit = new Produit(1, "Pomme", EHierarchieProduit.Produit);
            Assert.False(produit.EstObligatoireClicMarche);
            // An absent key gives the default passed in.
            Assert.Equal(3, produit.ObtenirDonneeSupplementaire("NB", 3));

            produit.AjouterModifierDonneesSupplementaires("CM-OBLIG", true.ToString(), false.ToString());
            produit.AjouterModifierDonneesSupplementaires("NB", "12", "0");
            Assert.True(produit.EstObligatoireClicMarche);
            Assert.Equal(12, produit.ObtenirDonneeSupplementaire("NB", 3));

            // Une valeur inchangée ne réécrit pas le texte ; la valeur par défaut retire la clé
            var texte = produit.DonneesSupplementaires;
            produit.AjouterModifierDonneesSupplementaires("NB", "12", "0");
            // Same string object: a value equal to the stored one leaves DonneesSupplementaires
            // untouched.
            Assert.Same(texte, produit.DonneesSupplementaires);
            produit.AjouterModifierDonneesSupplementaires("CM-OBLIG", false.ToString(), false.ToString());
            // Setting CM-OBLIG to its default "False" removes the key, leaving only NB.
            Assert.Equal("{\"NB\":\"12\"}", produit.DonneesSupplementaires);

            produit.DonneesSupplementaires = "{\"CM-OBLIG\":null}";
            // A JSON null is read as false.
            Assert.False(produit.EstObligatoireClicMarche);
        }

        [Fact]
        public void Produit_charge_par_EF_garde_son_type()
        {
            using (var contexte = ContexteSansServeur.Creer())
            {
                // Create returns an EF proxy, a type derived from ProduitClient, so GetType
                // differs.
                var produit = contexte.Produits.Create<ProduitClient>();

                Assert.NotEqual(typeof(ProduitClient), produit.GetType());
                // The proxy still reports "ProduitClient", so TypeProduit does not come from the
                // runtime type's name.
                Assert.Equal(nameof(ProduitClient), produit.TypeProduit);
                Assert.True(produit.EstProduitClient);
            }
        }

        [Fact]
        public void Produit_Compare_ne_rend_que_les_champs_changes()
        {
            var ancien = new Produit(1, "Pomme", EHierarchieProduit.Produit) { Id = "VIA000001", UC = "KG", Version = new byte[] { 1 } };
            // Only Designation, EstTop and Version differ; Version must not show up among the
            // changes.
            var nouveau = new Produit(1, "Pomme golden", EHierarchieProduit.Produit) { Id = "VIA000001", UC = "KG", Version = new byte[] { 2 }, EstTop = true };

            var changes = nouveau.Compare(ancien);

            // Sorted because the order of the returned tuples is not asserted.
            Assert.Equal(new[] { "Designation", "EstTop" }, changes.Select(x => x.Item1).OrderBy(x => x));
            Assert.Equal(("Pomme", "Pomme golden"), ((string)changes.Single(x => x.Item1 == "Designation").Item2, (string)changes.Single(x => x.Item1 == "Designation").Item3));
            // Even against null, where every property counts as changed, Version and CreatedAt are
            // left out.
            Assert.DoesNotContain(nouveau.Compare(null), x => x.Item1 == "Version" || x.Item1 == "CreatedAt");
        }

        [Fact]
        public void Modele_EF_SqlServer_se_construit_sans_serveur_et_porte_ce_que_le_code_ecrit()
        {
            using (var ctx = ContexteSansServeur.Creer())
            {
                var ws = ((IObjectContextAdapter)ctx).ObjectContext.MetadataWorkspace;
                // Store-side entity sets by table name, case-insensitive, each with its store
                // type, i.e. its columns and keys.
                var tables = ws.GetItems<EntityContainer>(DataSpace.SSpace).Single().EntitySets
                    .ToDictionary(x => x.Table, x => x.ElementType, StringComparer.OrdinalIgnoreCase);
                // Mappings of a single entity type whose fragments carry a value condition on
                // column "Discriminator", as (type, table, value).
                var discriminants = ws.GetItems<EntityContainerMapping>(DataSpace.CSSpace).Single().EntitySetMappings
                    .SelectMany(x => x.EntityTypeMappings).Where(x => x.EntityTypes.Count == 1)
                    .SelectMany(x => x.Fragments.SelectMany(f => f.Conditions.OfType<ValueConditionMapping>()
                        .Where(c => c.Column.Name == "Discriminator")
                        .Select(c => (Type: x.EntityType.Name, Table: f.StoreEntitySet.Table, Valeur: (string)c.Value))))
                    .ToList();

                // Clés des entités écrites dans ce dépôt
                var cles = new Dictionary<string, string>
                {
                    ["Fournisseurs"] = "FournisseurId", ["DepotFournisseurs"] = "DepotFournisseurId", ["Etablissements"] = "EtablissementId",
                    ["LogConnexions"] = "LogId", ["Parametres"] = "Cle", ["TauxDefinitions"] = "TauxId", ["Speciaux"] = "SpeciauxId",
                    ["SpeciauxMercuriales"] = "SpeciauxId,TauxId", ["UtilisateurSelections"] = "Id", ["ProduitSelectionnes"] = "UtilisateurSelectionId,ProduitId",
                };
                // Key columns in declaration order, joined with commas, e.g. "SpeciauxId,TauxId".
                foreach (var cle in cles)
                    Assert.Equal(cle.Value, string.Join(",", tables[cle.Key].KeyMembers.Select(x => x.Name)));

                // Les hiérarchies tiennent dans une table, le discriminant vaut le nom du type (TypeProduit, SQL brut)
                foreach (var type in new[] { typeof(Fournisseur), typeof(FournisseurLocal), typeof(Industriel), typeof(Produit), typeof(ProduitClient), typeof(ProduitLocal) })
                    Assert.Contains((type.Name, typeof(FournisseurAbstrait).IsAssignableFrom(type) ? "Fournisseurs" : "Produits", type.Name), discriminants);

                // Colonnes que le code écrit en SQL, hors EF
                var produit = new Produit(1, "Pomme", EHierarchieProduit.Produit)
                { Id = "VIA000001", IngredientId = 2, UC = "KG", DonneesSupplementaires = "{}", MarqueDesiree = "M", Indice = 1, TauxTVA = 5.5m, Grammage = 1, Deleted = true };
                // For each table, the columns some code writes in SQL; each must exist in the EF
                // store model.
                var ecrites = new Dictionary<string, IEnumerable<string>>
                {
                    ["Produits"] = produit.Compare(null).Select(x => x.Item1),     // ProduitRepository.AjouterProduitEnBaseParDapper
                    ["Fournisseurs"] = ColonnesInsert(new FournisseurLocal(0, "R", "N").RemplirSqlTemplateInsertion()),
                    ["EtatParCommandes"] = ColonnesInsert(EtatParCommande.SqlPourInsertion),
                    ["AuditLogs"] = new[] { "UserName", "EventDateUTC", "EventType", "TypeFullName", "RecordId" },   // AGAPDbContexte.SauverLogDetails
                    ["AuditLogDetails"] = new[] { "PropertyName", "OriginalValue", "NewValue", "AuditLogId" },
                    // DepotFournisseur.GenererRequetesInsertion, Speciaux.GenererRequeteInsertion
                    ["DepotFournisseurs"] = new[] { "DepotFournisseurId", "FournisseurId", "RaisonSociale", "Actif", "ActifERP", "Departements", "Adresse1", "Adresse2",
                        "Adresse3", "CodePostal", "Ville", "Contact", "Email", "Tel", "Siret", "Agrements", "IdExterneEasilys" },
                    ["Speciaux"] = new[] { "SpeciauxId", "Nom", "FournisseurId", "DateDebut", "DateFin", "AModerer", "Commentaire", "LienVideo", "Section", "DateCreation", "DateDerniereModif", "NombreDeVues" },
                };
                foreach (var table in ecrites)
                {
                    var colonnes = tables[table.Key].Properties.Select(x => x.Name).ToList();
                    // Empty means every written column is a column of that table, case aside.
                    Assert.Empty(table.Value.Except(colonnes, StringComparer.OrdinalIgnoreCase));
                }
            }
        }

        static IEnumerable<string> ColonnesInsert(string sql)
        {
            // Column list between the first "(" and the first ")", split on commas, brackets and
            // spaces trimmed: "INSERT INTO [T] ([A], [B]) VALUES ..." gives A and B.
            var debut = sql.IndexOf('(') + 1;
            return sql.Substring(debut, sql.IndexOf(')') - debut).Split(',').Select(x => x.Trim(' ', '[', ']'));
        }
    }
}
