/*
 * Runs each document generator end to end and checks the cells of the workbooks or the page count
 * of the PDFs it produces. Orders, inventories, price lists, statistics and recipes are built as
 * objects in memory; the inventory cases go through a domain whose context serves lists instead of
 * tables. Every test gets a fresh instance, and with it its own temporary folder and a licence key
 * set before any generator is built. The licence case runs a generator in a separate application
 * domain, which starts with no key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using GemBox.Spreadsheet;
using IxneRo;
using IxneRo.Exceptions.Metier;
using IxneRo.Helpers;
using IxneRo.Identite;
using IxneRo.Interface;
using MercuDynDonnees;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Inventaire;
using MercuDynDonnees.Modeles.Nutrition;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Vues.Mercuriale;
using Xunit;

namespace MercuDyn.Tests
{
    /// <summary>
    /// The document generators, run on their embedded templates through the GemBox stand-in with
    /// the free key, on objects in memory.
    /// </summary>
    public class GenerateursTests : IDisposable
    {
        /// <summary>
        /// Set on every construction, so each test runs with the key whatever order xUnit picks.
        /// </summary>
        const string CleGratuite = "FREE-LIMITED-KEY";
        /// <summary>
        /// A new GUID per instance, and xUnit builds one instance per test, so parallel tests never
        /// share output files.
        /// </summary>
        readonly string _dossier = Path.Combine(Path.GetTempPath(), "MercuDynGenerateurs-" + Guid.NewGuid().ToString("N"));

        public GenerateursTests()
        {
            SpreadsheetInfo.SetLicense(CleGratuite);
            Directory.CreateDirectory(_dossier);
        }

        /// <summary>
        /// Recursive delete: it removes the workbooks and PDFs the generators left in the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_dossier, true);

        #region Données

        /// <summary>
        /// Builds one product line of an order. Supplier 1 gets one name and any other id gets the
        /// second; the VAT rate and product line type are fixed. pcb defaults to 1, so quantities
        /// stay as asked unless a test passes another pack size.
        /// </summary>
        static VueLigneCommande Ligne(int indice, string produitId, string designation, int fournisseurId, decimal quantite, decimal prix, string uc, decimal pcb = 1)
        {
            var l = new VueLigneCommande
            {
                Id = "L" + indice, Indice = indice, ProduitId = produitId, DesignationFournisseur = designation,
                FournisseurId = fournisseurId, NomFournisseur = fournisseurId == 1 ? "Moulins Bio" : "Laiterie Alpine",
                Reference = "R-" + produitId, Famille = "EPI", Marque = "Marque " + produitId, UC = uc,
                QuantiteDemandee = quantite, PrixUnitaire = prix, PCB = pcb, TauxTVA = 5.5m,
                TypeLigneCommande = ETypeLigneCommande.Produit.GetDescription()
            };
            // Computed only after quantity and pack size are set, so the pack values the
            // generators read match them.
            l.MettreAjourValeursPCB();
            return l;
        }

        /// <summary>
        /// An order for two suppliers: two products and a comment for Moulins Bio, one product and
        /// one without quantity for Laiterie Alpine. Supplier details are computed as the client does.
        /// </summary>
        static VueCommandeDetaillee Commande()
        {
            var c = new VueCommandeDetaillee { CommandeId = "CMD1", NomCommande = "Semaine 12" };
            c.LignesCommande.Add(Ligne(1, "P1", "Farine T55", 1, 10m, 1.25m, "Kg"));
            c.LignesCommande.Add(Ligne(2, "P2", "Sucre", 1, 4m, 2.10m, "Kg"));
            c.LignesCommande.Add(Ligne(3, "P3", "Lait demi-écrémé", 2, 12m, 0.95m, "Litre"));
            c.LignesCommande.Add(Ligne(4, "P4", "Beurre", 2, 0m, 8m, "Kg"));
            // A comment line with no product; the first test finds its text on supplier 1's sheet,
            // under the products.
            c.LignesCommande.Add(new VueLigneCommande("Livrer avant 8h", 1, 5));
            // Builds one supplier detail per supplier that has lines, named from this list.
            c.MiseAJour(new List<FournisseurMinimum>
            {
                new FournisseurMinimum { FournisseurId = 1, RaisonSociale = "Moulins Bio" },
                new FournisseurMinimum { FournisseurId = 2, RaisonSociale = "Laiterie Alpine" },
            });
            // Marks every supplier active with a valid depot. The depot name is what the A3 layout
            // prints under the supplier name.
            foreach (var d in c.DetailFournisseurs)
            {
                d.EstActif = true;
                d.EstDepotValide = true;
                d.NomDepot = "Dépôt " + d.NomFournisseur;
            }
            return c;
        }

        /// <summary>
        /// Supplier 1 has a client code and phone and supplier 2 only a client code; the client
        /// codes come back in cell F3 of each supplier's sheet.
        /// </summary>
        static Etablissement Etablissement() => new Etablissement
        {
            EtablissementId = 7, RaisonSociale = "Collège Jean Moulin", Adresse1 = "1 rue des Écoles",
            CodePostal = "69000", Ville = "Lyon", Tel = "04 00 00 00 00", Contact = "M. Durand",
            InfoFournisseurs = new List<EtablissementInfoFournisseur>
            {
                new EtablissementInfoFournisseur { FournisseurId = 1, CodeClient = "C-001", Tel = "04 11 11 11 11" },
                new EtablissementInfoFournisseur { FournisseurId = 2, CodeClient = "C-002" },
            }
        };

        /// <summary>
        /// The two output flags are always set opposite, so each call asks for either a PDF or a
        /// workbook, never both.
        /// </summary>
        static ParametresBDC ParametresBDC(bool a3, bool pdf, string dossier) =>
            new ParametresBDC(new List<int> { 1, 2 }, a3, false, true, true, new DateTime(2025, 3, 17), pdf, !pdf, dossier, true);

        /// <summary>
        /// Null for an empty cell, so tests can assert that a cell stayed blank.
        /// </summary>
        static string Texte(ExcelWorksheet ws, string adresse) => ws.Cells[adresse].Value?.ToString();

        static double Nombre(ExcelWorksheet ws, string adresse) => Convert.ToDouble(ws.Cells[adresse].Value);

        /// <summary>Read from where the stream stands, as the client copies it.</summary>
        static ExcelFile Relire(MemoryStream m) => ExcelFile.Load(m, LoadOptions.XlsxDefault);

        /// <summary>
        /// Counts page objects in the raw bytes after checking the PDF header. The lookahead keeps
        /// "/Type /Pages", the page tree node, out of the count, so one page gives exactly one
        /// match.
        /// </summary>
        static int NbPagesPdf(byte[] pdf)
        {
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
            return Regex.Matches(Encoding.ASCII.GetString(pdf), @"/Type\s*/Page(?![a-zA-Z])").Count;
        }

        #endregion

        #region Bons de commande

        [Fact]
        public void BonCommande_une_feuille_par_fournisseur_avec_lignes_quantites_prix_et_total()
        {
            var commande = Commande();
            var destination = Path.Combine(_dossier, "MD4-BCA4.xlsx");

            // Not A3, so the factory returns the A4 generator, which writes one sheet per
            // supplier.
            IGenerateurBonCommande bon = GenerateurBonCommandeAbstrait.CreerGenerateurBDC(ParametresBDC(false, false, _dossier));
            bon.Generer(destination, new List<VueCommandeDetaillee> { commande }, Etablissement());

            var ef = ExcelFile.Load(bon.DestinationExcel);
            // Sheets come in this order even though supplier 1's lines come first in the order.
            Assert.Equal(new[] { "Laiterie Alpine", "Moulins Bio" }, ef.Worksheets.Select(x => x.Name));

            var moulins = ef.Worksheets["Moulins Bio"];
            Assert.Equal("Collège Jean Moulin", Texte(moulins, "A2"));
            Assert.Equal("C-001", Texte(moulins, "F3"));
            Assert.Equal("Commande du 17/03/2025", Texte(moulins, "F6"));
            // Only product lines are counted: supplier 1 has two plus the comment line, which is
            // not counted.
            Assert.Equal("2 lignes", Texte(moulins, "F10"));
            // The header total is the sum of the line totals: 10 × 1.25 = 12.50 plus 4 × 2.10 =
            // 8.40, giving 20.90.
            Assert.Equal(20.90m.PrixAffiche() + " €", Texte(moulins, "H10"));
            // Lines by index from row 12: designation, quantity, unit price and total; the comment
            // line keeps its text only.
            Assert.Equal("Farine T55", Texte(moulins, "C12"));
            // The quantity is written as text with two decimals, formatted with the current
            // culture like the expected value.
            Assert.Equal(10m.ToString("0.00"), Texte(moulins, "G12"));
            Assert.Equal(1.25m.PrixAffiche(), Texte(moulins, "H12"));
            Assert.Equal(12.50m.PrixAffiche(), Texte(moulins, "I12"));
            Assert.Equal("Sucre", Texte(moulins, "C13"));
            Assert.Equal(8.40m.PrixAffiche(), Texte(moulins, "I13"));
            Assert.Equal("Livrer avant 8h", Texte(moulins, "C14"));
            // The comment line has no quantity, so G14 stays empty.
            Assert.Null(Texte(moulins, "G14"));

            // The line without quantity is left out.
            var laiterie = ef.Worksheets["Laiterie Alpine"];
            // Singular wording for one line: the butter line, with quantity 0, is dropped, and
            // only milk remains (12 × 0.95 = 11.40).
            Assert.Equal("1 ligne", Texte(laiterie, "F10"));
            Assert.Equal("Lait demi-écrémé", Texte(laiterie, "C12"));
            Assert.Equal(11.40m.PrixAffiche(), Texte(laiterie, "I12"));
            Assert.Null(Texte(laiterie, "C13"));
        }

        [Fact]
        public void BonCommande_de_plusieurs_commandes_sans_controle_a_reception_garde_des_pages_de_26_lignes()
        {
            // 27 lines of one supplier, one more than a page holds, to force a second page.
            var grande = new VueCommandeDetaillee { CommandeId = "CMD2", NomCommande = "Semaine 13" };
            for (var i = 1; i <= 27; i++)
                grande.LignesCommande.Add(Ligne(i, "P" + i, "Produit " + i, 1, 1m, 1m, "Kg"));
            grande.MiseAJour(new List<FournisseurMinimum> { new FournisseurMinimum { FournisseurId = 1, RaisonSociale = "Moulins Bio" } });
            // Only this flag is set here, unlike the shared order, whose supplier details are also
            // marked active.
            grande.DetailFournisseurs[0].EstDepotValide = true;
            // Empty list and the reception check off; the workbook goes into the test folder.
            var parametres = new ParametresBDC(new List<int>(), false, false, false, false, new DateTime(2025, 3, 17), false, true, _dossier, false);
            var bon = GenerateurBonCommandeAbstrait.CreerGenerateurBDC(parametres);

            // Two orders in one call: the sheet name gets an index suffix, and this test reads
            // "Moulins Bio 1".
            bon.Generer(Path.Combine(_dossier, "MD4-BCA4.xlsx"), new List<VueCommandeDetaillee> { Commande(), grande }, Etablissement());

            // The 20 lines of the template page plus the 6 of the reception check area: the 27th
            // line of the second order goes on page 2, under the copied header.
            var ws = ExcelFile.Load(bon.DestinationExcel).Worksheets["Moulins Bio 1"];
            Assert.Equal("Produit 26", Texte(ws, "C37"));
            Assert.Equal("BON DE COMMANDE", Texte(ws, "A38"));
            Assert.Equal("2 / 2", Texte(ws, "J38"));
            Assert.Equal("Produit 27", Texte(ws, "C49"));
        }

        [Fact]
        public void BonCommande_en_pdf_une_page_par_fournisseur()
        {
            var bon = GenerateurBonCommandeAbstrait.CreerGenerateurBDC(ParametresBDC(false, true, _dossier));

            // ToArray copies the whole stream whatever its position, so the PDF header check reads
            // from byte 0.
            var pdf = bon.GenererStream(Commande(), Etablissement()).ToArray();

            // One page per supplier with lines: two suppliers give two pages.
            Assert.Equal(2, NbPagesPdf(pdf));
        }

        [Fact]
        public void BonCommandeA3_un_bloc_de_colonnes_par_fournisseur()
        {
            // The A3 flag makes the factory return the A3 generator, which writes one sheet named
            // "Commande".
            var bon = GenerateurBonCommandeAbstrait.CreerGenerateurBDC(ParametresBDC(true, false, _dossier));
            Assert.IsType<GenerateurBonCommandeA3>(bon);

            var ws = Relire(bon.GenererStream(Commande(), Etablissement())).Worksheets["Commande"];

            // Row 1 joins the establishment and the order name; each supplier then takes three
            // columns, with its name on row 2, its depot on row 3 and its lines from row 4.
            Assert.Equal("Collège Jean Moulin - Semaine 12", Texte(ws, "A1"));
            Assert.Equal("Laiterie Alpine", Texte(ws, "A2"));
            Assert.Equal("Dépôt Laiterie Alpine", Texte(ws, "A3"));
            Assert.Equal("Lait demi-écrémé", Texte(ws, "A4"));
            // The quantity is the third column of the block: C for supplier 2 (A–C) and F for
            // supplier 1 (D–F).
            Assert.Equal("12", Texte(ws, "C4"));
            Assert.Equal("Moulins Bio", Texte(ws, "D2"));
            Assert.Equal("Farine T55", Texte(ws, "D4"));
            Assert.Equal("10", Texte(ws, "F4"));
            Assert.Equal("Sucre", Texte(ws, "D5"));
            // The comment line follows the products in supplier 1's block, in its first column.
            Assert.Equal("Livrer avant 8h", Texte(ws, "D6"));
        }

        [Fact]
        public void BonCommande_email_avec_message_encode_et_piece_jointe()
        {
            var parametres = new ParametresEnvoiBDC(2, false, false, false, true, new DateTime(2025, 3, 17), false, true, _dossier, false,
                "site@college.test", "message");
            var bon = GenerateurBonCommandeAbstrait.CreerGenerateurBDC(parametres);
            var message = "Livraison le matin" + Environment.NewLine + "<quai 2>";

            // Both line breaks and markup in the message go into the HTML body.
            var email = bon.GenererEmail(Commande(), Etablissement(), "ventes@laiterie.test", "site@college.test", "site@college.test", message);

            // The newline becomes <br/> and the angle brackets are HTML-encoded, so the text
            // cannot inject markup.
            Assert.Contains("Livraison le matin<br/>&lt;quai 2&gt;", email.CorpsHtml);
            // The message placeholder of the template is replaced and none of it remains.
            Assert.DoesNotContain("{{var:message", email.CorpsHtml);
            // One attachment, keyed by its file name, whose stream is a workbook with only
            // supplier 2's sheet.
            var pj = Assert.Single(email.PiecesJointes);
            Assert.EndsWith(".xlsx", pj.Key);
            Assert.Equal(new[] { "Laiterie Alpine" }, Relire(pj.Value).Worksheets.Select(x => x.Name));

            // Without a message, no e-mail.
            Assert.Null(bon.GenererEmail(Commande(), Etablissement(), "ventes@laiterie.test", "site@college.test", "site@college.test", " "));
        }

        #endregion

        #region Inventaire

        /// <summary>
        /// DbSet over a list, for a context that never reaches a database.
        /// </summary>
        class Jeu<T> : DbSet<T>, IQueryable<T> where T : class
        {
            /// <summary>
            /// The list the set serves; Add appends to it, and the queryable below reads it live,
            /// so added entities show up in later queries.
            /// </summary>
            readonly List<T> _donnees;
            readonly IQueryable<T> _requete;

            public Jeu(IEnumerable<T> donnees)
            {
                _donnees = donnees.ToList();
                _requete = _donnees.AsQueryable();
            }

            public override T Add(T entity)
            {
                _donnees.Add(entity);
                return entity;
            }

            /// <summary>
            /// Ignores the path: navigation properties are already set on the objects in memory.
            /// </summary>
            public override DbQuery<T> Include(string path) => this;

            /// <summary>
            /// These explicit members route LINQ to the in-memory provider, so queries on the set
            /// run as LINQ to Objects and never build SQL.
            /// </summary>
            Type IQueryable.ElementType => _requete.ElementType;
            Expression IQueryable.Expression => _requete.Expression;
            IQueryProvider IQueryable.Provider => _requete.Provider;
            IEnumerator<T> IEnumerable<T>.GetEnumerator() => _donnees.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => _donnees.GetEnumerator();
        }

        class ContexteEnMemoire : MercuDynContexte
        {
            /// <summary>
            /// The connection string is only stored here; the test replaces every set the domain
            /// reads before any query runs.
            /// </summary>
            public ContexteEnMemoire() : base("Data Source=(local);Initial Catalog=MercuDynTests;Integrated Security=True")
            {
            }
        }

        /// <summary>
        /// The identity of an administrator: only the properties answer, and every method throws,
        /// so a test fails at once if the domain reaches one.
        /// </summary>
        class AdminMercu : IIdentityService
        {
            public int IdentityUserId => 1;
            public List<string> Roles => new List<string>();
            public bool EstAPI => false;
            public bool EstAdminSurMercu => true;
            public bool EstSuperAdmin => false;
            public bool AUnAccesFournisseur => false;
            public bool PeutGererUserSurMercu => false;
            public bool PeutGererSpeciauxSurMercu => false;
            public int? IdentityParentUserId => null;
            public int UtilisateurPrincipalId => 1;
            public VueIdentityUser ObtenirIdentityPourUserCourant() => throw new NotSupportedException();
            public VueIdentityUser ObtenirIdentityPourUser(int userId) => throw new NotSupportedException();
            public VueIdentityUser ObtenirIdentityPourUser(string login) => throw new NotSupportedException();
            public IVueIdentityUser ObtenirIdentityPourUser(int id, IVueIdentityUser vueARemplir) => throw new NotSupportedException();
            public int CreerIdentite(string userName, string password, string email, List<string> roles, int? parentId) => throw new NotSupportedException();
            public int? ModifierIdentite(int id, string userName, string password, string email, List<string> roles, int? parentId) => throw new NotSupportedException();
            public void SupprimerIdentite(int userId) => throw new NotSupportedException();
            public List<int> IdSousComptes() => throw new NotSupportedException();
            public bool IsParentFor(int utilisateurId) => throw new NotSupportedException();
        }

        /// <summary>
        /// The inventory 7-1 of the Collège: flour and sugar (Épicerie, dry store), milk
        /// (Crèmerie, cold store), in a context held in memory.
        /// </summary>
        static DomaineUtilisateur DomaineAvecInventaire()
        {
            // Two families with different storage labels, with ids set by hand because no database
            // assigns them.
            var epicerie = new Famille("EPI", "Épicerie", "Sec") { FamilleId = 1 };
            var cremerie = new Famille("CRE", "Crèmerie", "Froid") { FamilleId = 2 };
            // Sets both FamilleId and the Famille navigation, since the generator goes through the
            // navigation and Include adds nothing.
            Produit Produit(string id, string designation, Famille f, string uc) =>
                new Produit(f.FamilleId, designation, EHierarchieProduit.Produit) { Id = id, UC = uc, Famille = f };
            var produits = new List<ProduitAbstrait>
            {
                Produit("P1", "Farine T55", epicerie, "Kg"), Produit("P2", "Sucre", epicerie, "Kg"), Produit("P3", "Lait demi-écrémé", cremerie, "Litre"),
            };
            var inventaire = new Inventaire { Id = "7-1", EtablissementId = 7, Etablissement = Etablissement() };
            // Parallel to the products by index: flour 12.5 at 1.2, sugar 3 at 2.1, milk 20 at
            // 0.9.
            var quantites = new[] { 12.5m, 3m, 20m };
            var prix = new[] { 1.2m, 2.1m, 0.9m };
            for (var i = 0; i < produits.Count; i++)
                inventaire.Lignes.Add(new InventaireLigne
                {
                    Id = i + 1, InventaireId = inventaire.Id, Inventaire = inventaire, ProduitId = produits[i].Id, Produit = produits[i],
                    Indice = i + 1, Quantite = quantites[i], PrixAchat = prix[i]
                });

            var contexte = new ContexteEnMemoire
            {
                Familles = new Jeu<Famille>(new[] { epicerie, cremerie }),
                Produits = new Jeu<ProduitAbstrait>(produits),
                Inventaires = new Jeu<Inventaire>(new[] { inventaire }),
                InventaireLignes = new Jeu<InventaireLigne>(inventaire.Lignes),
            };
            return new DomaineUtilisateur(contexte, new AdminMercu());
        }

        static VueInventaire VueInventaire() => new VueInventaire(7) { Id = "7-1", RaisonSocialeEtab = "Collège Jean Moulin" };

        [Fact]
        public void Inventaire_excel_un_onglet_par_famille_et_synthese_des_totaux()
        {
            var generateur = new GenerateurInventaire(new ParametresCommuns(false, true, _dossier));

            // A new domain per call, so earlier tests leave no trace in the data.
            var ef = Relire(generateur.Generer(DomaineAvecInventaire(), VueInventaire()));

            // The summary sheet comes first, then the families in this order.
            Assert.Equal(new[] { "Synthèse", "Crèmerie", "Épicerie" }, ef.Worksheets.Select(x => x.Name));
            var epicerie = ef.Worksheets["Épicerie"];
            Assert.EndsWith("famille : Épicerie", Texte(epicerie, "A1"));
            // Row 4 holds the first line: index as int, then designation, unit, and quantity and
            // price as doubles.
            Assert.Equal(new object[] { 1, "Farine T55", "Kg", 12.5, 1.2 }, Enumerable.Range(0, 5).Select(c => epicerie.Cells[3, c].Value));
            Assert.Equal("Sucre", Texte(epicerie, "B5"));
            // Flour line total 12.5 × 1.2 = 15.0; the family total on row 6 adds sugar 3 × 2.1 =
            // 6.3, giving 21.3.
            Assert.Equal(15.0, Nombre(epicerie, "F4"), 6);
            Assert.Equal(21.3, Nombre(epicerie, "F6"), 6);

            var synthese = ef.Worksheets["Synthèse"];
            Assert.Equal("Site : Collège Jean Moulin", Texte(synthese, "A2"));
            Assert.Equal("Crèmerie", Texte(synthese, "A4"));
            // One row per family: Crèmerie 20 × 0.9 = 18.0, Épicerie 21.3, then the grand total
            // 39.3 on row 6.
            Assert.Equal(18.0, Nombre(synthese, "B4"), 6);
            Assert.Equal("Épicerie", Texte(synthese, "A5"));
            Assert.Equal(21.3, Nombre(synthese, "B5"), 6);
            Assert.Equal(39.3, Nombre(synthese, "B6"), 6);
        }

        [Fact]
        public void Inventaire_pdf_une_page_pour_trois_lignes()
        {
            // The PDF flag is set instead of the workbook flag.
            var generateur = new GenerateurInventaire(new ParametresCommuns(true, false, _dossier));

            var pdf = generateur.Generer(DomaineAvecInventaire(), VueInventaire()).ToArray();

            // Three lines fit on one page.
            Assert.Equal(1, NbPagesPdf(pdf));
        }

        /// <summary>
        /// A workbook as the inventory export writes it: a summary sheet, then one sheet per
        /// family with lines from row 4 (index, designation, unit, quantity, price).
        /// </summary>
        string FichierInventaire(string nom, params object[][] lignes)
        {
            // Only the family sheet gets lines; the summary sheet stays empty.
            var ef = new ExcelFile();
            ef.Worksheets.Add("Synthèse");
            var ws = ef.Worksheets.Add("Épicerie");
            for (var i = 0; i < lignes.Length; i++)
                for (var c = 0; c < lignes[i].Length; c++)
                    ws.Cells[3 + i, c].Value = lignes[i][c];
            var chemin = Path.Combine(_dossier, nom);
            ef.Save(chemin);
            return chemin;
        }

        [Fact]
        public void Inventaire_import_d_un_fichier_excel()
        {
            var chemin = FichierInventaire("inventaire.xlsx",
                new object[] { 1, "Farine T55", "Kg", 8.5, 1.3 },
                new object[] { 2, "Sucre", "Kg", 4, 2.1 });

            VueInventaire vue;
            using (var fichier = File.OpenRead(chemin))
                vue = DomaineAvecInventaire().ImporterInventaire(fichier, 7, false);

            Assert.Equal("7-1", vue.Id);
            Assert.Equal(new[] { "P1", "P2" }, vue.Lignes.Select(x => x.ProduitId));
            Assert.Equal(new[] { 8.5m, 4m }, vue.Lignes.Select(x => x.Quantite));
            // The prices read back as nullable decimals, with the same values as the doubles
            // written.
            Assert.Equal(new decimal?[] { 1.3m, 2.1m }, vue.Lignes.Select(x => x.PrixAchat));

            // A product the catalogue does not know stops the import with its line.
            var inconnu = FichierInventaire("inconnu.xlsx", new object[] { 1, "Safran", "g", 2, 9.5 });
            // Another fresh domain, so this failure does not depend on what the first import
            // changed.
            using (var fichier = File.OpenRead(inconnu))
            {
                var erreur = Assert.Throws<ErreurMetierException>(() => DomaineAvecInventaire().ImporterInventaire(fichier, 7, false));
                Assert.Contains("Produit inconnu Safran", erreur.Message);
            }
        }

        #endregion

        #region Mercuriale et statistiques

        /// <summary>
        /// A price list of one category and two products, two suppliers with brand, reference,
        /// designation and pack columns (7 per supplier).
        /// </summary>
        static VueMercuriale Mercuriale()
        {
            // Seven columns per supplier offer, as the Offre helper below builds them.
            var m = new VueMercuriale(ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB);
            m.Fournisseurs.AddRange(new[] { "MB", "LA" });
#pragma warning disable CS0618
            m.ObjetsFournisseurs.Add(new Fournisseur("Moulins Bio", "MB") { FournisseurId = 1 });
            m.ObjetsFournisseurs.Add(new Fournisseur("Laiterie Alpine", "LA") { FournisseurId = 2 });
#pragma warning restore CS0618
            // One supplier offer: id, price, a reference code made from "T", the supplier id and
            // the reference, the reference, brand, designation and pack size. Without a price,
            // every field but the id is empty and the pack size is "0".
            List<string> Offre(int f, string prix, string reference, string pcb) =>
                prix == null
                    ? new List<string> { f.ToString(), "", "", "", "", "", "0" }
                    : new List<string> { f.ToString(), prix, "T" + f + reference, reference, "Marque" + f, "Désignation " + reference, pcb };
            // Six leading fields (id, hierarchy as int, blank, unit, designation, blank), the two
            // offers of seven, then two trailing blanks: 22 fields a row.
            List<string> LigneProduit(string id, int hierarchie, string uc, string designation, List<string> o1, List<string> o2) =>
                new List<string> { id, hierarchie.ToString(), "", uc, designation, "" }.Concat(o1).Concat(o2).Concat(new[] { "", "" }).ToList();

            // A category row with no offer, shown as a heading in the export.
            m.LigneProduits.Add(LigneProduit("C1", (int)EHierarchieProduit.Categorie, "", "Féculents", Offre(1, null, "", ""), Offre(2, null, "", "")));
            m.LigneProduits.Add(LigneProduit("P1", (int)EHierarchieProduit.Produit, "Kg", "Farine T55", Offre(1, "1.25", "F55", "10"), Offre(2, "1.30", "FA", "5")));
            m.LigneProduits.Add(LigneProduit("P2", (int)EHierarchieProduit.Produit, "Kg", "Sucre", Offre(1, "2.10", "SU", "1"), Offre(2, null, "", "")));
            return m;
        }

        [Fact]
        public void Mercuriale_export_un_groupe_de_colonnes_par_fournisseur_et_analyse_des_prix()
        {
            var famille = new Famille("EPI", "Épicerie", "Sec") { FamilleId = 1 };
            var produits = new List<Produit>
            {
                new Produit(1, "Farine T55", EHierarchieProduit.Produit) { Id = "P1", UC = "Kg", TauxTVA = 5.5m },
                new Produit(1, "Sucre", EHierarchieProduit.Produit) { Id = "P2", UC = "Kg", TauxTVA = 5.5m },
            };
            var generateur = new GenerateurTrameExport(new ParametresTrameExport(false));

            // Reads the first sheet of the workbook.
            var ws = Relire(generateur.Generer(Mercuriale(), famille, produits, false)).Worksheets[0];

            Assert.Equal(new[] { "EPI", "Épicerie" }, new[] { Texte(ws, "A2"), Texte(ws, "B2") });
            Assert.Equal(new[] { "Moulins Bio", "Laiterie Alpine" }, new[] { Texte(ws, "E2"), Texte(ws, "K2") });
            // The category heading is written in upper case.
            Assert.Equal("FÉCULENTS", Texte(ws, "B4"));
            Assert.Equal(new[] { "P1", "Farine T55", "Kg" }, new[] { Texte(ws, "A5"), Texte(ws, "B5"), Texte(ws, "C5") });
            // Supplier 1's group starts in column E: brand, reference, pack size as number and
            // price as number.
            Assert.Equal(new object[] { "Marque1", "F55", 10, 1.25 }, new[] { "E5", "F5", "G5", "H5" }.Select(a => ws.Cells[a].Value));
            // The pack price 10 × 1.25 = 12.5, written as display text.
            Assert.Equal(12.5m.PrixAffiche(), Texte(ws, "I5"));
            // Supplier 2's group starts in column K, so its price falls in N.
            Assert.Equal(1.3, Nombre(ws, "N5"), 6);
            // Analysis after the two supplier groups: min, max, then one mirror column per supplier.
            Assert.Equal(new[] { "Min.", "Max." }, new[] { Texte(ws, "Q3"), Texte(ws, "R3") });
            Assert.Equal(new[] { "MB", "LA" }, new[] { Texte(ws, "V3"), Texte(ws, "W3") });
            Assert.Equal(1.25, Nombre(ws, "Q5"), 6);
            // Min and max come from the two prices of P1: 1.25 and 1.30.
            Assert.Equal(1.3, Nombre(ws, "R5"), 6);
            // A supplier without an offer leaves its group empty.
            Assert.Null(ws.Cells["N6"].Value);
            // Sugar has only supplier 1's offer, so its min is that offer's 2.1.
            Assert.Equal(2.1, Nombre(ws, "Q6"), 6);
        }

        [Fact]
        public void Statistiques_commandes_une_feuille_par_fournisseur_quantites_arrondies_au_colis()
        {
            var lignes = new List<VueLigneCommande>
            {
                Ligne(1, "P1", "Farine T55", 1, 7m, 1.25m, "Kg", pcb: 3),
                Ligne(2, "P2", "Sucre", 1, 4m, 2m, "Kg"),
                Ligne(3, "P5", "Sel", 1, 2m, 1m, "Kg", pcb: 0),
                Ligne(4, "P3", "Lait demi-écrémé", 2, 12m, 0.95m, "Litre", pcb: 6),
            };
            // This line is tagged hors marché; column A prints that type's label, "Gré à gré".
            lignes[1].TypeLigneCommande = ETypeLigneCommande.HorsMarche.GetDescription();
            var generateur = new GenerateurExportStatsCommandes(new ParametresCommuns(false, true));

            var ef = Relire(generateur.Generer(lignes, new List<string> { "Laiterie Alpine", "Moulins Bio" }));

            // Only the two supplier names passed in become sheets, in the order given.
            Assert.Equal(new[] { "Laiterie Alpine", "Moulins Bio" }, ef.Worksheets.Select(x => x.Name));
            var ws = ef.Worksheets["Moulins Bio"];
            // Sorted by designation; 7 asked with packs of 3 gives 9; a line without pack is left out.
            Assert.Equal(new[] { "Produit", "EPI", "R-P1", "Farine T55" }, new[] { "A2", "B2", "C2", "D2" }.Select(a => Texte(ws, a)));
            // 7 with packs of 3 rounds up to 3 packs, 9 units; 9 × 1.25 = 11.25 in column H.
            Assert.Equal(9.0, Nombre(ws, "E2"), 6);
            Assert.Equal(11.25, Nombre(ws, "H2"), 6);
            Assert.Equal(new[] { "Gré à gré", "Sucre" }, new[] { Texte(ws, "A3"), Texte(ws, "D3") });
            Assert.Equal("TOTAL", Texte(ws, "G4"));
            // The total row follows the lines: 11.25 + 4 × 2 = 19.25.
            Assert.Equal(19.25, Nombre(ws, "H4"), 6);
            // Supplier 2 has one line, 12 in packs of 6, which stays 12; 12 × 0.95 = 11.4 sits in
            // the total row, row 3.
            Assert.Equal(11.4, Nombre(ef.Worksheets["Laiterie Alpine"], "H3"), 6);
        }

        [Fact]
        public void Recettes_easilys_une_ligne_par_composant_sous_l_en_tete()
        {
            var recette = new Recette("Gratin", "Gratin dauphinois") { Id = 7 };
            // Two empty components are enough to get two rows under the header.
            recette.Lignes = new List<RecetteLigne> { new RecetteLigne(), new RecetteLigne() };

            var ef = Relire(new MercuDynDonnees.GenerationDocuments.Easilys.GenerateurRecetteEasilys(new ParametresCommuns(false, true)).GenererDansStream(new List<Recette> { recette }, null));

            var ws = ef.Worksheets[0];
            // The header row carries no recipe code; the code appears only on the component rows.
            var entete = new[] { Texte(ws, "J1"), Texte(ws, "K1") };
            Assert.DoesNotContain("REC_7", entete);
            // Row 2 carries the recipe name, and each component row repeats the code made from
            // "REC_" and the recipe id.
            Assert.Equal(new[] { "Gratin", "REC_7", "REC_7" }, new[] { Texte(ws, "B2"), Texte(ws, "J2"), Texte(ws, "J3") });
            Assert.Equal(100.0, Nombre(ws, "K3"), 6);
        }

        #endregion

        #region Licence

        /// <summary>
        /// Runs in a fresh application domain, where no key is set yet whatever the other tests did.
        /// </summary>
        static void ConstruireUnGenerateurSansCle()
        {
            // Building the generator is expected to fail here, since no key was set in this
            // domain.
            new GenerateurExportStatsCommandes(new ParametresCommuns(false, true));
        }

        [Fact]
        public void Licence_les_cles_du_programme_sont_refusees()
        {
            // Same setup as the test domain, so the assemblies load, but SpreadsheetInfo starts
            // with fresh static state and no key.
            var domaine = AppDomain.CreateDomain("SansCleGemBox", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs the static method inside the new domain, and the exception
                // travels back to this domain.
                var erreur = Assert.Throws<ArgumentException>(() => domaine.DoCallBack(ConstruireUnGenerateurSansCle));
                Assert.Contains("refused", erreur.Message);
            }
            finally
            {
                // Unloaded in finally, so the domain is released even when the assertion fails.
                AppDomain.Unload(domaine);
            }
        }

        #endregion
    }
}
