/*
 * Tests of the synchronisation side. They check how DomaineSynchro turns Entity Framework's
 * command log into single-line INSERT templates, wraps blocks in IDENTITY_INSERT, zips the script
 * and reports pending work. They also cover the INSERT text produced for model entities, the XML
 * round trip of items to send, and the UpdatedAt trigger emitted for local tables. DomaineSynchro
 * is built with a null context throughout, so these paths run without a database. The private log
 * handler is reached through a delegate bound to the instance, and its output accumulates in
 * CommandesLogguees until cleared.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.Migrations.Model;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Ionic.Zip;
using MercuDyn_Synchro;
using MercuDyn_Synchro.EntityJustWorks;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using Xunit;

namespace MercuDyn.Tests
{
    public class SynchroTests
    {
        /// <summary>
        /// Every expected script line ends with the platform newline, as the code under test
        /// appends it.
        /// </summary>
        static readonly string NL = Environment.NewLine;

        // Le journal que GenererScriptsInsertBase branche sur Contexte.Database.Log (LoggerCommande est
        // privé, et la capture elle-même demande SQL Server) : on lui passe ce qu'EF y écrit.
        static Action<string> JournalEF(DomaineSynchro domaine) =>
            (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), domaine,
                typeof(DomaineSynchro).GetMethod("LoggerCommande", BindingFlags.NonPublic | BindingFlags.Instance));

        [Fact]
        public void Journal_EF_donne_le_modele_INSERT_avec_son_discriminant()
        {
            // A null context is enough because the log handler only parses text.
            var domaine = new DomaineSynchro(null);
            var journal = JournalEF(domaine);

            // Connection notices are ignored and produce no entry.
            journal("Opened connection at 01/03/2024 10:00:00 +01:00" + NL);
            // EF logs the INSERT over several lines, followed by the SELECT that reads back the
            // identity.
            journal("INSERT [dbo].[FournisseurAbstraits]([Nom], [Code], [Discriminator])" + NL + "VALUES (@0, @1, @2)" + NL +
                    "SELECT [FournisseurId]" + NL + "FROM [dbo].[FournisseurAbstraits]" + NL +
                    "WHERE @@ROWCOUNT > 0 AND [FournisseurId] = scope_identity()");
            // A bare newline adds nothing.
            journal(NL);
            journal("-- @0: 'Toto' (Type = String, Size = -1)" + NL);
            journal("-- @2: 'FournisseurLocal' (Type = String, Size = 128)" + NL);
            journal("-- Executing at 01/03/2024 10:00:00 +01:00" + NL);
            // The INSERT is folded onto one line, spaces after commas are dropped, the SELECT is
            // cut and a semicolon plus newline closes it. Only the Discriminator parameter @2 is
            // replaced by its quoted value; @0 stays a placeholder.
            Assert.Equal(new[] { "INSERT [dbo].[FournisseurAbstraits]([Nom],[Code],[Discriminator]) VALUES (@0,@1,'FournisseurLocal');" + NL },
                domaine.CommandesLogguees);

            // Sans discriminant, les valeurs des paramètres ne touchent pas le modèle
            domaine.CommandesLogguees.Clear();
            // The entry appears without any 'Executing' line, and with no Discriminator column the
            // later value line for @2 changes nothing.
            journal("INSERT [dbo].[TauxDefinitions]([TauxId], [Nom], [Code])" + NL + "VALUES (@0, @1, @2)");
            journal("-- @2: 'N' (Type = String, Size = -1)" + NL);
            Assert.Equal(new[] { "INSERT [dbo].[TauxDefinitions]([TauxId],[Nom],[Code]) VALUES (@0,@1,@2);" + NL }, domaine.CommandesLogguees);
        }

        [Fact]
        public void Script_bloc_entoure_d_IDENTITY_INSERT_seulement_pour_une_table_nommee()
        {
            var domaine = new DomaineSynchro(null);
            string bloc = "INSERT [dbo].[Familles]([Nom],[FamilleId]) VALUES ('Fruits',3);" + NL;

            // The bare table name, without schema, goes into the ON and OFF statements around the
            // unchanged block.
            Assert.Equal("SET IDENTITY_INSERT Familles ON;" + NL + bloc + "SET IDENTITY_INSERT Familles OFF;" + NL,
                domaine.GenererScriptInsertionPour("Familles", () => bloc));
            // With no table name the block is returned as is.
            Assert.Equal(bloc, domaine.GenererScriptInsertionPour(null, () => bloc));
        }

        [Fact]
        public void Zip_du_script_relu_comme_le_client_le_lit()
        {
            string sql = "INSERT [dbo].[Familles]([Nom],[FamilleId]) VALUES ('Épicerie',3);";
            var envoi = new MemoryStream();
            // The zip is saved to a stream and then reread from a copy of its bytes, as a client
            // receiving it would.
            using (var zip = new DomaineSynchro(null).GenererZipScriptsSynchro(sql))
                zip.Save(envoi);

            using (var zip = ZipFile.Read(new MemoryStream(envoi.ToArray())))
            {
                var entree = zip.Entries.First();
                var contenu = new MemoryStream();
                entree.Extract(contenu);
                // Extract leaves the stream at its end, so it is rewound before reading.
                contenu.Position = 0;
                Assert.Equal("synchro.sql", entree.FileName);
                // The single entry holds the script plus a trailing newline, and the accented text
                // reads back intact.
                Assert.Equal(sql + NL, new StreamReader(contenu).ReadToEnd());
            }
        }

        [Fact]
        public void Detail_a_synchroniser_sans_synchro_locale_ne_lit_pas_la_base()
        {
            // With DateTime.MinValue as the last local synchro the method returns this message
            // alone; the null context shows it never reaches the database.
            Assert.Equal(new[] { "Aucun synchro locale trouvée" },
                new DomaineSynchro(null).ObtenirTexteDetailASynchroniser(DateTime.MinValue));
        }

        [Fact]
        public void Famille_en_INSERT_avec_ses_conditions_de_revision_et_sa_fiche_technique_obligatoire()
        {
            // A new family starts active and food, which shows as Actif 1 and EstNonAlimentaire 0.
            var famille = new Famille("EPI", "Epicerie", "Sec") { FamilleId = 3, Indice = 2, ConditionsRevisions = "Mensuelle", FicheTechniqueObligatoire = true };
            // Columns follow a fixed order with FamilleId after Indice. Booleans become 0 or 1,
            // strings are quoted, and the statement ends with a newline and no semicolon.
            Assert.Equal("INSERT [dbo].[Familles]([Code],[Nom],[ZoneStockage],[EstNonAlimentaire],[Actif],[Indice],[FamilleId],[ConditionsRevisions],[FicheTechniqueObligatoire])" +
                " VALUES('EPI','Epicerie','Sec',0,1,2,3,'Mensuelle',1)" + NL, famille.RemplirSqlTemplateInsertion());
        }

        [Fact]
        public void Affectations_de_fournisseurs_locaux_en_INSERT_sans_les_navigations()
        {
            // Navigation property names to leave out, so only the two key columns remain.
            var exclues = new List<string> { "Fournisseur", "Etablissement" };

            // The table name is the class name with an 's' appended, and the statement has no
            // trailing newline.
            Assert.Equal("INSERT INTO [dbo].[FournisseurLocalAffecteAs] ([FournisseurId],[EtablissementId]) VALUES (12,34);",
                SQLScript.InsertInto(exclues, new[] { new FournisseurLocalAffecteA(12, 34) }));
            // Une navigation gardée n'est pas une colonne
            Assert.Throws<NotSupportedException>(() =>
                SQLScript.InsertInto(new List<string> { "Etablissement" }, new[] { new FournisseurLocalAffecteA(12, 34) }));
        }

        [Fact]
        public void Elements_a_envoyer_serialises_en_xml_et_relus()
        {
            var commande = new Commande(7, 3) { Nom = "Semaine 12" };
            commande.Lignes.Add(new CommandeLigne(commande.Id, "Carottes", ETypeLigneCommande.Produit));
            var selection = new UtilisateurSelection(2, 7, "Légumes");
            selection.ProduitsSelectionnes.Add(new ProduitSelectionne { UtilisateurSelectionId = selection.Id });
            var elements = new ASynchroniser();
            elements.Commandes.Add(commande);
            elements.Tarifs.Add(new Tarif(4, "P1", 1.5m, 6m, new DateTime(2024, 3, 1)));
            elements.ProduitsClient.Add(new ProduitClient(2, 7, EHierarchieProduit.Produit, "Pommes"));
            elements.Selections.Add(selection);

            var flux = elements.SerializeToMemoryStream();
            // The returned stream is rewound before the XmlSerializer reads it.
            flux.Seek(0, SeekOrigin.Begin);
            var relu = (ASynchroniser)new XmlSerializer(typeof(ASynchroniser)).Deserialize(flux);

            // Compte counts top-level items across the four collections; the command line and the
            // selected product are not counted.
            Assert.Equal(4, elements.Compte);
            Assert.Equal("Carottes", relu.Commandes.Single().Lignes.Single().Designation);
            Assert.Equal(1.5m, relu.Tarifs.Single().PrixAchat);
            Assert.Equal("Pommes", relu.ProduitsClient.Single().Designation);
            // Child collections, lines and selected products alike, come back with their parents.
            Assert.Single(relu.Selections.Single().ProduitsSelectionnes);
        }

        [Fact]
        public void Base_locale_tient_UpdatedAt_a_chaque_modification()
        {
            // Une table de MyEntityData, annotée comme MercuDynContexte le fait.
            ColumnModel Colonne(string nom, PrimitiveTypeKind type, TableColumnType role) => new ColumnModel(type)
            {
                Name = nom,
                Annotations = new Dictionary<string, AnnotationValues> { { TableColumnAttribute.TableColumnAnnotation, new AnnotationValues(null, role.ToString()) } }
            };
            // dbo.Commandes is split into schema and table for the bracketed names in the trigger.
            var table = new CreateTableOperation("dbo.Commandes");
            table.Columns.Add(Colonne("Id", PrimitiveTypeKind.String, TableColumnType.Id));
            table.Columns.Add(Colonne("UpdatedAt", PrimitiveTypeKind.DateTimeOffset, TableColumnType.UpdatedAt));
            table.PrimaryKey = new AddPrimaryKeyOperation();
            table.PrimaryKey.Columns.Add("Id");

            // The generator returns several statements for the table, joined here so the
            // assertions can find the trigger anywhere in the output; '2012' is the provider
            // manifest token.
            var sql = string.Join(NL, new EntityTableSqlGenerator().Generate(new[] { table }, "2012").Select(x => x.Sql));

            // The UpdatedAt annotation yields an AFTER UPDATE trigger named after the table and
            // the column.
            Assert.Contains("CREATE TRIGGER [dbo].[TR_Commandes_UpdatedAt] ON [dbo].[Commandes] AFTER UPDATE AS", sql);
            // The trigger stamps UpdatedAt with the server's UTC time on each updated row, matched
            // to inserted through the primary key column Id.
            Assert.Contains("UPDATE t SET t.[UpdatedAt] = SYSUTCDATETIME() FROM [dbo].[Commandes] t INNER JOIN inserted i ON t.[Id] = i.[Id];", sql);
        }
    }
}
