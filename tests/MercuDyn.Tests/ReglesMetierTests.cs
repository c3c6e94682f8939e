/*
 * Tests the business rules of the order and price-list code on objects held in memory: price and
 * VAT helpers, conversion of a price-list view into a DataTable, marking of the cheapest offers,
 * per-line optimisation of an order, and basket totals and validity. The static builders at the
 * top give suppliers, tariffs, order lines, offers and price-list rows fixed defaults, and each
 * test combines them. The database tests pair a ContexteSansServeur with a BaseSansServeur. Its
 * Repondre delegate picks scripted rows from a command's text or parameters, and the test then
 * inspects the recorded Commandes. Each test builds its own objects and none depends on another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using IxneRo.Identite;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.IntegrationTiers;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Mercuriale;
using Xunit;
using Colonnes = MercuDynDonnees.Helpers.ParametreCreationMercuriale.EnumColonnes;

namespace MercuDyn.Tests
{
    /// <summary>
    /// Rules that run on objects in memory: prices (TarifHelper), the price list table
    /// (MercurialeHelper), the best-bidder choice of offers and the order rules (DomaineCommande,
    /// VueCommandeDetaillee).
    /// </summary>
    public class ReglesMetierTests
    {
        /// <summary>
        /// Builds a supplier whose rate list holds one entry, tauxId at the value taux. The name
        /// and code come from the id, so id 1 gives "Fournisseur 1" and "F1".
        /// </summary>
        static Fournisseur FournisseurAuTaux(int id, string tauxId, decimal taux)
        {
            return new Fournisseur("Fournisseur " + id, "F" + id)
            {
                FournisseurId = id,
                Taux = new List<FournisseurTauxValeur> { new FournisseurTauxValeur(id, tauxId, taux) }
            };
        }

        /// <summary>
        /// Gives a Fournisseur-type tariff "T1" for product P1 whose supplier has rate "B" at 0.8.
        /// The tests below expect 10 to become 12.5 under that rate, that is 10 / 0.8.
        /// </summary>
        static Tarif TarifFournisseur(decimal prix, decimal pcb = 1m) =>
            new Tarif(1, "P1", prix, pcb, ETypeTarif.Fournisseur) { Id = "T1", Fournisseur = FournisseurAuTaux(1, "B", 0.8m) };

        /// <summary>
        /// Builds an order line. A null fournisseurId is allowed, and the basket test uses it for a
        /// line that counts in the totals but cannot be ordered.
        /// </summary>
        static VueLigneCommande Ligne(string id, int indice, string produitId, int? fournisseurId, decimal pu, decimal qte, string tarifId = null) =>
            new VueLigneCommande { Id = id, Indice = indice, ProduitId = produitId, FournisseurId = fournisseurId, PrixUnitaire = pu, QuantiteDemandee = qte, TarifId = tarifId };

        /// <summary>
        /// Builds an offer. A null tarifId attaches no Tarif. Otherwise the Cient tariff carries
        /// the designation "Désignation F" plus the id, which later lands in
        /// DesignationFournisseur.
        /// </summary>
        static DetailOffreFournisseurParProduit Offre(string produitId, int fournisseurId, string tarifId, decimal prix, decimal pcb = 1m) =>
            new DetailOffreFournisseurParProduit(produitId)
            {
                FournisseurId = fournisseurId, NomFournisseur = "F" + fournisseurId, TarifId = tarifId, PrixUnitaire = prix,
                Tarif = tarifId == null ? null : new Tarif(fournisseurId, produitId, prix, pcb, ETypeTarif.Cient) { Id = tarifId, Designation = "Désignation F" + fournisseurId }
            };

        /// <summary>
        /// Builds minimal suppliers whose franco is 100 times the id, so supplier 2 has 200 as
        /// asserted in the optimisation test.
        /// </summary>
        static List<FournisseurMinimum> Fournisseurs(params int[] ids) =>
            ids.Select(i => new FournisseurMinimum { FournisseurId = i, RaisonSociale = "F" + i, FrancoPort = 100m * i }).ToList();

        /// <summary>One line of a price list: id, hierarchy, "New", UC, designation, code, one
        /// block per supplier, type and best price.</summary>
        static List<string> LigneMercuriale(string id, EHierarchieProduit h, string designation, string meilleurPrix, params string[] blocs)
        {
            // The first six cells are the id, the hierarchy as an integer, an empty "New" cell,
            // the unit "kg", the designation and an empty code. The supplier blocks follow, and
            // the type and best price close the row.
            var ligne = new List<string> { id, ((int)h).ToString(), "", "kg", designation, "" };
            ligne.AddRange(blocs);
            ligne.Add("Produit");
            ligne.Add(meilleurPrix);
            return ligne;
        }

        [Fact]
        public void TarifHelper_tva_prix_par_quantite_et_colis()
        {
            // ApplicationTva adds the percentage: 100 at 20 gives 120 and 10 at 5.5 gives 10.55.
            Assert.Equal(120m, 100m.ApplicationTva(20m));
            Assert.Equal(10.55m, 10m.ApplicationTva(5.5m));
            // MultiplicationPrix rounds to three decimals: 1.2345678 × 3 = 3.7037034 becomes
            // 3.704. The three-argument form multiplies both factors, 1.5 × 3 × 2 = 9.
            Assert.Equal(3.704m, 1.2345678m.MultiplicationPrix(3m));
            Assert.Equal(9m, 1.5m.MultiplicationPrix(3m, 2m));
            // QuantiteSelonPCB rounds up to whole packs: 7 with packs of 3 needs 3 packs, so 9. An
            // exact multiple like 6 stays 6.
            Assert.Equal(9m, 7m.QuantiteSelonPCB(3m));
            Assert.Equal(6m, 6m.QuantiteSelonPCB(3m));
            // The tariff overload uses the tariff's own PCB of 4: 7 rounds up to 2 packs, so 8.
            Assert.Equal(8m, TarifHelper.QuantiteSelonPCB(7m, TarifFournisseur(1m, 4m)));
        }

        [Fact]
        public void TarifHelper_colis_nul_ou_tarif_absent_leve()
        {
            // A zero pack size throws instead of returning the quantity, and a null tariff throws
            // NullReferenceException, so callers must supply both.
            Assert.Throws<DivideByZeroException>(() => 7m.QuantiteSelonPCB(0m));
            Assert.Throws<NullReferenceException>(() => TarifHelper.QuantiteSelonPCB(7m, (Tarif)null));
        }

        [Fact]
        public void TarifHelper_prix_au_taux_de_l_utilisateur()
        {
            var tarif = TarifFournisseur(10m);
            // Rate B is 0.8, so 10 / 0.8 = 12.5.
            Assert.Equal(12.5m, tarif.ObtenirPrix("B"));
            // Sans taux : le taux neutre "1"
            Assert.Equal(10m, tarif.ObtenirPrix((string)null));
            // Un prix client est final, rendu tel quel sans arrondi
            Assert.Equal(10.1234567m, new Tarif(1, "P1", 10.1234567m, 1m, ETypeTarif.Cient).ObtenirPrix("B"));
            // Even with no rate, ApplicationTaux rounds to six decimals: 10.1234567 becomes
            // 10.123457. The Cient tariff above keeps all seven.
            Assert.Equal(10.123457m, TarifHelper.ApplicationTaux(10.1234567m, null));

            // The supplier only knows rate "B", so asking for "C" throws. A rate whose value is
            // zero throws DivideByZeroException.
            Assert.Throws<InvalidOperationException>(() => tarif.ObtenirPrix("C"));
            Assert.Throws<DivideByZeroException>(() => TarifHelper.ApplicationTaux(10m, new FournisseurTauxValeur(1, "Z", 0m)));
        }

        [Fact]
        public void TarifHelper_CalculerPrixPour_applique_le_taux_une_seule_fois()
        {
            var tarif = TarifFournisseur(10m);
            // A null rate leaves the purchase price unchanged at 10.
            tarif.CalculerPrixPour(null);
            Assert.Equal(10m, tarif.PrixAchat);

            // Rate B stores 12.5 and switches the type to FournisseurCalcule, and that type is
            // what stops the rate from being applied again below.
            tarif.CalculerPrixPour("B");
            Assert.Equal(12.5m, tarif.PrixAchat);
            Assert.Equal(ETypeTarif.FournisseurCalcule, tarif.TypeTarif);
            // Le prix calculé est final : ni un second calcul ni ObtenirPrix n'appliquent le taux de nouveau
            tarif.CalculerPrixPour("B");
            Assert.Equal(12.5m, tarif.PrixAchat);
            Assert.Equal(12.5m, tarif.ObtenirPrix("B"));
        }

        [Fact]
        public void Mercuriale_table_arborescente_et_meilleur_prix()
        {
            // In the Base layout each supplier block has three cells: the supplier position, the
            // price and the tariff id.
            var vm = new VueMercuriale(Colonnes.Base) { Fournisseurs = { "F1", "F2" } };
            // These blocks carry no price for either supplier: an empty price and "-1" as the
            // tariff id. They are used for the category rows.
            string[] sansPrix = { "1", "", "-1", "2", "", "-1" };
            // Row order builds the tree. A sub-category hangs under the last category, and a
            // product hangs under the last sub-category or, failing one, the last category.
            vm.LigneProduits.Add(LigneMercuriale("C", EHierarchieProduit.Categorie, "EPICERIE", "0.000", sansPrix));
            vm.LigneProduits.Add(LigneMercuriale("S", EHierarchieProduit.SousCategorie, "Féculents", "0.000", sansPrix));
            vm.LigneProduits.Add(LigneMercuriale("P1", EHierarchieProduit.Produit, "Pâtes", "2.500", "1", "2.500", "T1", "2", "3.100", "T2"));
            vm.LigneProduits.Add(LigneMercuriale("P2", EHierarchieProduit.Produit, "Riz", "4.000", "1", "", "-1", "2", "4.000", "T3"));
            vm.LigneProduits.Add(LigneMercuriale("C2", EHierarchieProduit.Categorie, "BOISSONS", "0.000", sansPrix));
            vm.LigneProduits.Add(LigneMercuriale("P3", EHierarchieProduit.Produit, "Eau", "0.300", "1", "0.300", "T4", "2", "", "-1"));

            // False keeps the per-supplier columns.
            var dt = new DonneesMercuriale(vm, false).DataMercuriale;
            // There are fourteen columns: a blank first one, the designation, the hierarchy and
            // the unit, then a price column and a "Tarif" column per supplier, then the id,
            // parent, best price, unaccented designation, type and reference text.
            Assert.Equal(new[] { " ", "Désignation", "HierarchieProduit", "UC", "F1", "TarifF1", "F2", "TarifF2", "Id", "ParentId", "MeilleurPrix", "DesignationSansAccents", "Type", "Refs" },
                dt.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            // The categories have no parent, and S hangs under C. P1 and P2 hang under S, while P3
            // hangs straight under C2 because no sub-category comes between them.
            Assert.Equal(new object[] { DBNull.Value, "C", "S", "S", DBNull.Value, "C2" }, dt.Rows.Cast<System.Data.DataRow>().Select(r => r["ParentId"]));
            var riz = dt.Rows[3];
            // A product's designation is indented by four spaces, which the unaccented column
            // leaves out. F1's empty price and tariff stay empty strings, not DBNull.
            Assert.Equal(new object[] { "    Riz", "", "", "4.000", "T3", "4.000", "Riz" },
                new[] { "Désignation", "F1", "TarifF1", "F2", "TarifF2", "MeilleurPrix", "DesignationSansAccents" }.Select(c => riz[c]));

            // Le meilleur prix de la ligne est le plus bas prix fourni, une case vide ne compte pas
            var ligneRiz = vm.ObtenirLigneProduit("P2");
            // Only F2's 4.000 is a price. F1's empty cell is skipped, so the best price is 4
            // rather than 0.
            Assert.Equal(4m, ligneRiz.ObtenirMeilleurPrix(vm.NbFournisseurs, vm.NbColParFournisseur));
            Assert.Equal(ligneRiz.ObtenirMeilleurPrix(), ligneRiz.ObtenirPrixVente(1, vm.NbColParFournisseur));
            // Only product-level ids come back, in row order. Categories and sub-categories are
            // left out.
            Assert.Equal(new[] { "P1", "P2", "P3" }, vm.ObtenirIdProduits());

            // True drops the four supplier columns and MeilleurPrix: 14 − 4 − 1 = 9.
            var sansFournisseur = new DonneesMercuriale(vm, true).DataMercuriale;
            Assert.Equal(9, sansFournisseur.Columns.Count);
            Assert.False(sansFournisseur.Columns.Contains("MeilleurPrix"));
            // A null view gives a null table rather than an exception.
            Assert.Null(new DonneesMercuriale(null, false).DataMercuriale);
        }

        [Fact]
        public void Mercuriale_reference_et_PCB_par_fournisseur()
        {
            // This layout adds a reference and a PCB, so each block has five cells: position,
            // price, tariff id, reference and PCB.
            var vm = new VueMercuriale(Colonnes.AvecRefEtPCB) { Fournisseurs = { "F1", "F2" } };
            vm.LigneProduits.Add(LigneMercuriale("C", EHierarchieProduit.Categorie, "EPICERIE", "0.000", "1", "", "-1", "", "0", "2", "", "-1", "", "0"));
            vm.LigneProduits.Add(LigneMercuriale("P1", EHierarchieProduit.Produit, "Pâtes", "2.500", "1", "2.500", "T1", "R1", "6", "2", "", "-1", "", "0"));

            var produit = new DonneesMercuriale(vm, false).DataMercuriale.Rows[1];
            // F2 has no price, so its reference, PCB and price cells stay empty. F1's PCB stays
            // the text "6".
            Assert.Equal(new object[] { "R1", "6", "2.500", "", "", "" },
                new[] { "RéférenceF1", "PCBF1", "F1", "RéférenceF2", "PCBF2", "F2" }.Select(c => produit[c]));
            // Les références servent à la recherche : le PCB n'est pas une marque
            Assert.Equal("R1 ", produit["Refs"]);
            // The supplier index is zero-based, and the layout is needed to find the PCB cell.
            // Supplier 0 gives 6.
            Assert.Equal(6m, vm.LigneProduits[1].ObtenirPCBEnDecimal(0, vm.Colonnage));
        }

        [Fact]
        public void Mercuriale_colonnage_non_gere_leve()
        {
            // This layout's blocks have seven cells: position, price, tariff, reference, brand,
            // designation and PCB.
            var vm = new VueMercuriale(Colonnes.AvecMarqueRefDesigEtPCB) { Fournisseurs = { "F1" } };
            vm.LigneProduits.Add(LigneMercuriale("P1", EHierarchieProduit.Produit, "Pâtes", "2.500", "1", "2.500", "T1", "R1", "M1", "Pâtes", "6"));
            // Converting a priced row in this layout throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => MercurialeHelper.ConvertirVueVersDataTable(vm));
            // The Base layout has no PCB cell, so asking for one under it throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => vm.LigneProduits[0].ObtenirPCB(0, Colonnes.Base));
            // Sans prix, les cinq colonnes du fournisseur restent vides et l'Id garde la sienne
            vm.LigneProduits[0] = LigneMercuriale("P1", EHierarchieProduit.Produit, "Pâtes", "0.000", "1", "", "-1", "", "", "", "0");
            Assert.Equal("P1", MercurialeHelper.ConvertirVueVersDataTable(vm).Rows[0]["Id"]);
        }

        [Fact]
        public void Proposition_sans_designation_ni_marque_devient_un_tarif()
        {
            // The reference is trimmed from " R1 " to "R1", and the missing designation and brand
            // stay null rather than becoming empty strings.
            var tarif = new PropositionTarif(7, "P1", " R1 ", null, 6m, EStatutPropositionTarif.EnCreation).VersTarif();
            Assert.Equal(("R1", null, null), (tarif.Reference, tarif.Marque, tarif.Designation));
        }

        [Fact]
        public void Offres_marquent_le_moins_cher_au_colis_et_a_l_unite()
        {
            // There are two offers for P1: supplier 1 at 1.00 a unit in packs of 10, and supplier
            // 2 at 1.10 with a pack of 1. Both use rate "B", 5.5% VAT and a starting quantity of
            // 0.
            var offres = new OffresProduit { ProduitId = "P1" };
            foreach (var (fournisseur, prix, pcb) in new[] { (1, 1.00m, 10m), (2, 1.10m, 1m) })
            {
                var detail = new DetailOffreFournisseur();
                detail.RemplirDetail(0m, "B", new Tarif(fournisseur, "P1", prix, pcb, ETypeTarif.Cient) { Id = "T" + fournisseur }, 5.5m);
                offres.DetailFournisseurs.Add(detail);
            }
            var (parColis, alUnite) = (offres.DetailFournisseurs[0], offres.DetailFournisseurs[1]);

            // 3 demandés : un colis de 10 à 1,00 coûte plus que 3 unités à 1,10
            offres.ChangerQuantite(3m);
            Assert.Equal(new[] { 10m, 3m }, offres.DetailFournisseurs.Select(d => d.QuantitePCB));
            Assert.Equal(new[] { false, true }, offres.DetailFournisseurs.Select(d => d.EstPrixPCBMinimum));
            Assert.Equal(new[] { true, false }, offres.DetailFournisseurs.Select(d => d.EstPrixUnitaireMinimum));
            Assert.Equal(3.3m, alUnite.TotalHDT);

            // At 10 units both sell 10, at 10.00 against 11.00, so supplier 1 takes both flags and
            // supplier 2 loses both.
            offres.ChangerQuantite(10m);
            Assert.True(parColis.EstPrixPCBMinimum && parColis.EstPrixUnitaireMinimum);
            Assert.False(alUnite.EstPrixPCBMinimum || alUnite.EstPrixUnitaireMinimum);
        }

        [Fact]
        public void OffreFournisseursPour_refuse_une_ligne_commentaire()
        {
            // A null context and identity are enough because the comment-line check fails before
            // any query is needed.
            var domaine = new DomaineMercuriale(null, null);
            // This constructor builds a comment line, and the test expects a
            // NullReferenceException whose message names the comment.
            var ex = Assert.Throws<NullReferenceException>(() => domaine.OffreFournisseursPour(new VueLigneCommande("Livrer avant 8h", 1, 1), null, null));
            Assert.Contains("commentaire", ex.Message);
        }

        [Fact]
        public void Optimisation_par_ligne_applique_les_offres_et_refait_les_details()
        {
            // All four lines start with index 0. L1 is on P1, L2 on P2 is already on T2a, the
            // third is a comment, and L4 repeats L1.
            var commande = new VueCommandeDetaillee
            {
                LignesCommande = { Ligne("L1", 0, "P1", 1, 2m, 5m, "T1a"), Ligne("L2", 0, "P2", 1, 3m, 1m, "T2a"), new VueLigneCommande("Livrer avant 8h", 1, 0), Ligne("L4", 0, "P1", 1, 2m, 5m, "T1a") },
                DetailFournisseurs = { new VueCommandeFournisseur { FournisseurId = 1, NomFournisseur = "F1" } }
            };
            // L4 is marked for deletion, so optimisation leaves it on supplier 1 and it does not
            // count in the details.
            commande.LignesCommande[3].MarquerASupprimer();
            commande.LignesCommande[2].NettoyerSynchro();

            // The offers are P1 from supplier 2 at 1.5 in packs of 4, P2 from supplier 1 on the
            // tariff it already uses, and P2 from supplier 5 with no tariff. Supplier 5 is absent
            // from the list, yet no exception follows.
            var offres = new List<DetailOffreFournisseurParProduit> { Offre("P1", 2, "T1b", 1.5m, 4m), Offre("P2", 1, "T2a", 3m), Offre("P2", 5, null, 0m) };
            // The arguments are 0, suppliers 1 and 2, and false, so details left empty are not
            // kept.
            commande.AppliquerOffresParLigne(offres, 0, Fournisseurs(1, 2), false);

            var (l1, l2) = (commande.LignesCommande[0], commande.LignesCommande[1]);
            // L1 takes supplier 2's tariff. Its quantity of 5 rounds up to two packs of 4, giving
            // 8, and it is flagged "M".
            Assert.Equal((2, "T1b", 1.5m, 4m, 8m, "Désignation F2", "M"), (l1.FournisseurId.Value, l1.TarifId, l1.PrixUnitaire, l1.PCB, l1.QuantitePCB, l1.DesignationFournisseur, l1.FlagSynchro));
            // Déjà sur ce tarif : la ligne n'est pas marquée ; une offre sans tarif ne la change pas
            Assert.Equal(1, l2.FournisseurId);
            Assert.False(l2.EstLigneChangee);
            Assert.Equal(1, commande.LignesCommande[3].FournisseurId);
            // Les indices nuls sont renumérotés
            Assert.Equal(new[] { 1, 2, 3, 4 }, commande.LignesCommande.Select(l => l.Indice));

            // Supplier 1 keeps only L2 at 1 × 3 = 3 and is flagged "M". Supplier 2's new detail
            // holds L1 at its requested 5 × 1.5 = 7.5, not its 8 packed units, and is flagged "A".
            var details = commande.DetailFournisseurs.OrderBy(d => d.FournisseurId).ToList();
            Assert.Equal(new[] { (1, 2, 3m, "M"), (2, 1, 7.5m, "A") }, details.Select(d => (d.FournisseurId, d.NbLignes, d.TotalHDT, d.FlagSynchro)));
            // The name and franco come from the supplier list passed in: "F2" and 2 × 100.
            Assert.Equal(("F2", 200m), (details[1].NomFournisseur, details[1].FrancoHT));
            // The order total is the sum of the details: 3 + 7.5.
            Assert.Equal(10.5m, commande.Total);
        }

        [Fact]
        public void Optimisation_fournisseur_impose_ou_a_quitter()
        {
            // Both lines start on supplier 1.
            var commande = new VueCommandeDetaillee { LignesCommande = { Ligne("L1", 1, "P1", 1, 2m, 5m, "T1a"), Ligne("L2", 2, "P2", 1, 3m, 1m, "T2a") } };
            var fournisseurs = Fournisseurs(1, 2, 3);

            // Fournisseur imposé : seules ses offres sont prises
            commande.AppliquerOffresParLigne(new List<DetailOffreFournisseurParProduit> { Offre("P1", 2, "T1b", 1.5m), Offre("P2", 3, "T2c", 2m) }, 2, fournisseurs, true);
            Assert.Equal(new int?[] { 2, 1 }, commande.LignesCommande.Select(l => l.FournisseurId));

            // Fournisseur à quitter : seules ses lignes changent ; son détail, vide, est gardé
            commande.AppliquerOffresParLigne(new List<DetailOffreFournisseurParProduit> { Offre("P1", 3, "T1c", 1m), Offre("P2", 2, "T2b", 2.5m) }, -1, fournisseurs, true);
            Assert.Equal(new int?[] { 2, 2 }, commande.LignesCommande.Select(l => l.FournisseurId));
            var detail1 = commande.DetailFournisseurs.Single(d => d.FournisseurId == 1);
            // Supplier 1's detail stays with no lines and a zero total, and it is not marked as
            // deleted.
            Assert.Equal((0, 0m, false), (detail1.NbLignes, detail1.TotalHDT, detail1.EstSupprime));

            // Sans garder les détails, celui du fournisseur sans ligne disparaît
            commande.MiseAJour(fournisseurs);
            Assert.Equal(new[] { 2 }, commande.DetailFournisseurs.Select(d => d.FournisseurId));
            Assert.Equal(10m, commande.DetailFournisseurs[0].TotalHDT);
        }

        [Fact]
        public void Optimisation_fournisseur_inconnu_leve()
        {
            var commande = new VueCommandeDetaillee { LignesCommande = { Ligne("L1", 1, "P1", 1, 2m, 5m, "T1a") } };
            // Supplier 9 is not in the supplier list, so applying its offer throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() =>
                commande.AppliquerOffresParLigne(new List<DetailOffreFournisseurParProduit> { Offre("P1", 9, "T9", 1m) }, 0, Fournisseurs(1), false));
        }

        [Fact]
        public void ChangeFournisseur_reprend_quantite_prix_et_colis()
        {
            // The line is to be added, asks for 2 units at 20% VAT, and has two different
            // designations.
            var ligne = new VueLigneCommande { ProduitId = "P1", DesignationVELTAVIK = "Pâtes", DesignationFournisseur = "Pâtes F9", QuantiteDemandee = 2m, TauxTVA = 20m };
            ligne.MarquerAAjouter();
            var offre = new DetailOffreFournisseur();
            // The offer is filled with a quantity of 7, rate B, a tariff priced 10 in packs of 3,
            // and 20% VAT.
            offre.RemplirDetail(7m, "B", TarifFournisseur(10m, 3m), 20m);

            ligne.ChangeFournisseur(offre);
            // The line takes supplier 1, tariff T1 and the price 10 / 0.8 = 12.5. The offer's
            // quantity of 7 rounds up to three packs of 3, giving 9. The supplier designation
            // becomes the line's own "Pâtes", since this tariff has no designation.
            Assert.Equal((1, "T1", 12.5m, 7m, 9m, "Pâtes"), (ligne.FournisseurId.Value, ligne.TarifId, ligne.PrixUnitaire, ligne.QuantiteDemandee, ligne.QuantitePCB, ligne.DesignationFournisseur));
            // The totals use the requested quantity: 7 × 12.5 = 87.5 before tax, and 20% VAT on
            // top gives 105.
            Assert.Equal((87.5m, 105m), (ligne.TotalHDT, ligne.TotalTTC));
            // Une ligne à ajouter le reste
            Assert.Equal("A", ligne.FlagSynchro);
        }

        [Fact]
        public void Panier_totaux_validite_et_commentaires()
        {
            // The id "PANIERPANIER" makes this a basket. L2 has no supplier and L3 is about to be
            // marked for deletion.
            var panier = new VueCommandeDetaillee { CommandeId = "PANIERPANIER", LignesCommande = { Ligne("L1", 1, "P1", 1, 2m, 5m), Ligne("L2", 2, "P2", null, 3m, 1m), Ligne("L3", 3, "P3", 1, 1m, 4m) } };
            panier.LignesCommande[0].TauxTVA = 20m;
            panier.LignesCommande[2].MarquerASupprimer();
            Assert.True(panier.EstPanier);
            Assert.False(new VueCommandeDetaillee { CommandeId = "1234-5" }.EstPanier);

            // Les lignes supprimées ne comptent pas ; une ligne sans fournisseur compte au total mais n'est pas commandable
            Assert.Equal((13m, 15m, 1, "1 / 2"), (panier.Total, panier.TotalTTC, panier.NbLignes, panier.TexteNbLignes));
            Assert.False(panier.EstValide);
            panier.LignesCommande[1].FournisseurId = 1;
            Assert.True(panier.EstValide);
            panier.LignesCommande[0].ProduitDereference = true;
            // A dereferenced product makes the basket invalid again even though every line now has
            // a supplier.
            Assert.False(panier.EstValide);

            panier.AjouterCommentaire("Livrer avant 8h", "REF", 3m, "colis", 2m, 20m, 7m, new Fournisseur("Fournisseur 1", "F1") { FournisseurId = 1 });
            var commentaire = panier.LignesCommande.Last();
            // The comment is appended with index 4 after the three existing lines, flagged "A",
            // and copies the supplier's name. It raises the line count from 2 to 3.
            Assert.Equal((true, 4, 9m, "A", "Fournisseur 1"), (commentaire.EstUnCommentaire, commentaire.Indice, commentaire.QuantitePCB, commentaire.FlagSynchro, commentaire.NomFournisseur));
            Assert.Equal(3, panier.NbLignes);

            // Vider empties the list entirely, including the line marked for deletion.
            panier.Vider();
            Assert.Empty(panier.LignesCommande);
        }

        [Fact]
        public void Commande_relit_le_code_Hodis_enregistre_sans_fournisseur()
        {
            // The user has the HODIS option switched on, which is what makes the extra processing
            // look up the code.
            var utilisateur = new Utilisateur
            { Options = new List<OptionMercudyn> { new OptionMercudyn { Id = "HODIS", Actif = true } } };
            // The line is on supplier 7, while the stored code has no supplier.
            var ligne = Ligne("L1", 1, "P1", 7, 2m, 1m);
            using (var contexte = ContexteSansServeur.Creer())
            using (var baseSql = new BaseSansServeur(contexte))
            {
                // La base ne tient que le code que le client enregistre, sans fournisseur : elle le
                // rend à la requête dont le paramètre du fournisseur est nul.
                baseSql.Repondre = commande => commande.Parameters.Cast<DbParameter>().Any(x => x.Value == DBNull.Value)
                    ? BaseSansServeur.Lignes(commande, new TiersProduit(1, "HODIS", "P1", "H-042", null) { Id = 1 })
                    : BaseSansServeur.Lignes(commande);
                // The private TraitementSupplementaire is reached through reflection with the line
                // list and the user. The code it finds lands in ChampSupplementaire1.
                typeof(DomaineCommande).GetMethod("TraitementSupplementaire", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(new DomaineCommande(contexte, new MockServiceIdentite(1)), new object[] { new List<IVueLigneCommande> { ligne }, utilisateur });
            }
            Assert.Equal("H-042", ligne.ChampSupplementaire1);
        }

        [Fact]
        public void Speciaux_de_l_utilisateur_filtres_a_son_taux()
        {
            var identite = new MockServiceIdentite(1);
            // The current user becomes 4, and the scripted Utilisateurs query gives that user rate
            // "B".
            identite.ChangerUserId(4);
            using (var contexte = ContexteSansServeur.Creer())
            using (var baseSql = new BaseSansServeur(contexte))
            {
                baseSql.Repondre = commande => commande.CommandText.Contains("[Utilisateurs]")
                    ? BaseSansServeur.Lignes(commande, new Utilisateur(4) { TauxId = "B" })
                    : BaseSansServeur.Lignes(commande);

                // No specials are scripted, so the list is empty. The last query still carried "B"
                // as a parameter, which shows the specials are filtered by the user's rate.
                Assert.Empty(new DomaineSpeciaux(contexte, identite).ObtenirListeSpeciauxPourUtilisateurCourant(false, false));
                Assert.Contains(baseSql.Commandes.Last().Parameters.Cast<DbParameter>(), x => "B".Equals(x.Value));
            }
        }

        [Fact]
        public void Tarifs_et_propositions_hors_lecture_seule_restent_suivis()
        {
            using (var contexte = ContexteSansServeur.Creer())
            using (var baseSql = new BaseSansServeur(contexte))
            {
                // Each query gets rows picked by the table its text names. Any other query gets a
                // P1 product in gamme 2.
                baseSql.Repondre = commande => commande.CommandText.Contains("[PropositionTarifs]")
                    ? BaseSansServeur.Lignes(commande, new PropositionTarif(1, "P1", EStatutPropositionTarif.EnCreation) { Id = 5 })
                    : commande.CommandText.Contains("[Tarifs]")
                        ? BaseSansServeur.Lignes(commande, new Tarif(1, "P1", 2m, 1m, ETypeTarif.Fournisseur) { Id = "T1" })
                        : BaseSansServeur.Lignes(commande, new ProduitGamme("P1", 2));
                var domaine = new DomaineFournisseur(contexte, new MockServiceIdentite(3), new FournisseurRepository(contexte, null));

                // Sans lecture seule, ce qui est rendu est suivi et sera sauvé ; en lecture seule, non
                var tarif = Assert.Single(domaine.ObtenirTarifsCourantPour(1, null, null, false));
                Assert.Equal(EntityState.Unchanged, contexte.Entry(tarif).State);
                Assert.Equal(EntityState.Unchanged, contexte.Entry(Assert.Single(domaine.ObtenirTarifsCourantsPourGamme(1, 2, false))).State);
                var proposition = Assert.Single(domaine.ObtenirPropositionsActiveLe(1, DateTime.Today, EStatutPropositionTarif.EnCreation, false));
                Assert.Equal(EntityState.Unchanged, contexte.Entry(proposition).State);
                // The same query with read-only set returns a proposition that the context does
                // not track.
                var enLecture = Assert.Single(domaine.ObtenirPropositionsActiveLe(1, DateTime.Today, EStatutPropositionTarif.EnCreation, true));
                Assert.Equal(EntityState.Detached, contexte.Entry(enLecture).State);
            }
        }

        [Fact]
        public void Fournisseurs_d_une_gamme_cherches_dans_ses_seuls_produits()
        {
            using (var contexte = ContexteSansServeur.Creer())
            using (var baseSql = new BaseSansServeur(contexte))
            {
                // Only the Gammes query returns a row, gamme 2, so no supplier is found.
                baseSql.Repondre = commande => commande.CommandText.Contains("FROM [dbo].[Gammes]")
                    ? BaseSansServeur.Lignes(commande, new Gamme("G2", "Gamme bio", 1) { Id = 2 })
                    : BaseSansServeur.Lignes(commande);

                Assert.Equal(0, new DomaineMercuriale(contexte, new MockServiceIdentite(1)).ObtenirNombreFournisseurPourGamme(2));
                // Exactly one query reads ProduitGammes, and it is passed gamme 2, so the supplier
                // search is limited to that gamme's products.
                var produitsDeLaGamme = baseSql.Commandes.Single(x => x.CommandText.Contains("[ProduitGammes]"));
                Assert.Contains(produitsDeLaGamme.Parameters.Cast<DbParameter>(), x => 2.Equals(x.Value));
            }
        }

        [Fact]
        public void Etat_d_une_commande_validee_puis_passee_a_un_autre_etat()
        {
            using (var contexte = ContexteSansServeur.Creer())
            using (var baseSql = new BaseSansServeur(contexte))
            {
                // La validation close et l'état ouvert qui la suit, dans l'ordre que la requête demande
                baseSql.Repondre = commande => BaseSansServeur.Lignes(commande,
                    new EtatParCommande(ConstantesEtatsCommandes.EnAttenteValidationGestion, "C1") { Id = 1, TermineLe = DateTimeOffset.Now.AddDays(-1) },
                    new EtatParCommande(ConstantesEtatsCommandes.PourHodis, "C1") { Id = 2 });

                // Both rows belong to C1, and the closed validation state is returned, not the
                // open PourHodis state that follows it.
                var etat = new DomaineCommande(contexte, new MockServiceIdentite(1)).ObtenirEtatEnCours("C1");
                Assert.Equal(ConstantesEtatsCommandes.EnAttenteValidationGestion, etat.EtatCommandeId);
                // The returned state carries its end date, so a state already closed can still be
                // the one returned.
                Assert.True(etat.TermineLe.HasValue);
            }
        }
    }
}
