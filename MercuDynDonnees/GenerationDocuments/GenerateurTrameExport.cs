/*
 * Fills the "TramePourMercu4" Excel template with supplier price data from mercuriale views, and
 * separately completes an existing workbook with prices and totals. Generer and GenererPourGraal
 * open the template through the base class. RemplirOnglet then writes one row per mercuriale line,
 * with a six-column block per supplier. Unless analysis is disabled, it also adds Min, Max, spread
 * and average columns driven by formulas and conditional formatting, and Terminer then yields a
 * stream or a file. CompleterFichier copies an incoming workbook, reshapes each matching sheet
 * with PreparationFeuille, then writes each supplier's values into the inserted blocks and a TOTAL
 * from the best price.
 */
using GemBox.Spreadsheet;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Mercuriale;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using GemBox.Spreadsheet.ConditionalFormatting;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.GenerationDocuments
{

    public class GenerateurTrameExport : GenerateurExcel
    {
        /// <summary>
        /// Casts the base class's Parametres on every access. If the generator was built with a
        /// ParametresCommuns that is not a ParametresTrameExport, the first read throws
        /// InvalidCastException. Only IdFournisseurAffiche is read from it here.
        /// </summary>
        private ParametresTrameExport ParametresExport => (ParametresTrameExport)Parametres;

        public GenerateurTrameExport(ParametresCommuns parametres) : base(parametres)
        {
        }

        /// <summary>
        /// Génére un fichier Excel à partir d'une vue mercuriale, c'était prévu pour les exports mercuriale, l'ingrédient est optionnel, et donc son affichage dépend du paramétrage
        /// </summary>
        public MemoryStream Generer(VueMercuriale mercuriale, Famille fam, List<Produit> produits, bool avecIngredient)
        {
            GenererExcel(mercuriale, fam, produits, avecIngredient);
            return Terminer(false);
        }

        /// <summary>
        /// Génére un fichier Excel à partir d'une vue mercuriale, c'était prévu pour les exports mercuriale, l'ingrédient est optionnel, et donc son affichage dépend du paramétrage
        /// </summary>
        public void Generer(string destination, VueMercuriale mercuriale, Famille fam, List<Produit> produits, bool avecIngredient)
        {
            FichierParExtension.Clear();
            GenererExcel(mercuriale, fam, produits, avecIngredient);
            Terminer(destination);
        }

        /// <summary>
        /// Génére un fichier Excel avec un onglet par famille, à partir des mercuriales à la date donnée, sans analyse des prix
        /// </summary>
        public MemoryStream GenererPourGraal(AccesDonnees accesDonnees, DateTime date, IUtilisateur utilisateur, int etabId)
        {
            FichierParExtension.Clear();
            Dictionary<Famille, VueMercuriale> mercurialesParFamille = new Dictionary<Famille, VueMercuriale>();
            // One mercuriale per family returned by ObtenirFamilles(true, true), each fetched for
            // the given date as an eight-digit yyyyMMdd string with the AvecMarqueRefDesigEtPCB
            // column set. Dictionary.Add throws if the same family key comes twice.
            foreach (Famille f in accesDonnees.DomaineMercuriale.ObtenirFamilles(true, true).ToList())
            {
                mercurialesParFamille.Add(f, accesDonnees.DomaineMercuriale.ObtenirMercurialeDate(new FamilleOuGamme(f), utilisateur, etabId, date.ToString("yyyyMMdd"), new ParametreCreationMercuriale(ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB,TypeFournisseur.Standard)));
            }

            GenerateurTrameExport generateurtrame = new GenerateurTrameExport(new ParametresTrameExport(true) { SortieXls = true});
            // The full product list is loaded once and shared by every sheet; RemplirOnglet
            // resolves each product line in it with Single.
            var produits = (accesDonnees.DomaineMercuriale.ObtenirListeProduitGlobalParDapper()).ToList();
            OuvrirExcel("TramePourMercu4");
            // All sheet copies are taken from the first sheet before any filling, so every family
            // starts from the same unfilled template. The first sheet takes the first family's
            // code, and copy i is inserted at position i with family i's code. With no families,
            // ElementAt(0) throws ArgumentOutOfRangeException.
            PremiereFeuille.Name = mercurialesParFamille.Keys.ElementAt(0).Code;
            for (int i = 1; i < mercurialesParFamille.Count; i++)
            {
                ExcelFile.Worksheets.InsertCopy(i, mercurialesParFamille.Keys.ElementAt(i).Code, PremiereFeuille);
            }
            foreach (KeyValuePair<Famille, VueMercuriale> mercu in mercurialesParFamille)
            {
                // Each sheet is found again by family code and filled without ingredients and with
                // sansAnalyse true, so no Min/Max columns, formulas or conditional formats are
                // written.
                RemplirOnglet(mercu.Value, mercu.Key, produits, false, ExcelFile.Worksheets[mercu.Key.Code],true);
            }
            return Terminer(false);
        }

        private void GenererExcel(VueMercuriale mercuriale, Famille fam, List<Produit> produits, bool avecIngredient)
        {
            OuvrirExcel("TramePourMercu4");

            // produits is required because RemplirOnglet looks up every product line in it to
            // write its ingredient id or VAT rate.
            if (produits == null)
            {
                throw new ArgumentNullException(nameof(produits), "Pour les ingrédients et la TVA, les produits doivent être fournis");
            }
            RemplirOnglet(mercuriale, fam, produits, avecIngredient, PremiereFeuille, false);
        }

        /// <summary>
        /// Writes one family into feuilleEnCours. Throughout, ligne counts columns and col counts
        /// rows. Supplier headers start at column 4, each supplier taking six columns, and
        /// mercuriale lines go one per row from row 3. When sansAnalyse is false, the first column
        /// after the supplier blocks holds Min, followed by Max, Ecart, Moy. and Méd., and then one
        /// mirror column per supplier.
        /// </summary>
        private void RemplirOnglet(VueMercuriale mercuriale, Famille fam, List<Produit> produits, bool avecIngredient, ExcelWorksheet feuilleEnCours, bool sansAnalyse = false)
        {
            //Entête
            int ligne = 4, col = 1;
            Ecrire(feuilleEnCours, 0, col, fam.Code);
            Ecrire(feuilleEnCours, 1, col, fam.Nom);

            Dictionary<string, string> dimensions = new Dictionary<string, string>();
            // Each supplier gets a six-column block. With two suppliers the first spans columns
            // 4–9, the second 10–15, and ligne ends at 16. The short name maps in dimensions to
            // the name of the block's fourth column (index 7, "H", then 13, "N"), where the unit
            // price is written later. A repeated NomCourt makes Add throw, and a supplier that is
            // not a Fournisseur fails the cast.
            foreach (FournisseurAbstrait fournisseur in mercuriale.ObjetsFournisseurs)
            {
                string nomFournisseur = ((Fournisseur)fournisseur).RaisonSociale;
                if (ParametresExport.IdFournisseurAffiche)
                {
                    nomFournisseur = fournisseur.FournisseurId + "-" + nomFournisseur;
                }
                Ecrire(feuilleEnCours, ligne, col, nomFournisseur);
                dimensions.Add(fournisseur.NomCourt, feuilleEnCours.Columns[(ligne) + 3].Name);
                ligne += 5;
                ligne += 1;
            }

            int colonneAaffecterForm = -1;
            // Removes the column at index ligne Count − ligne times, deleting every template
            // column from ligne onward so the analysis columns start right after the last supplier
            // block.
            for (int i = feuilleEnCours.Columns.Count; i > ligne; i--)
            {
                feuilleEnCours.Columns.Remove(ligne);
            }
            if (!sansAnalyse)
            {
                // Analysis columns start at ligne. With two suppliers Min is column 16 ("Q") and
                // Max 17 ("R"), with their headings in row 2.
                colonneAaffecterForm = ligne;
                #region Analyse Prix
                //Entêtes des résultats
                feuilleEnCours.Cells[2, colonneAaffecterForm].Value = "Min.";
                feuilleEnCours.Cells[2, colonneAaffecterForm + 1].Value = "Max.";
                feuilleEnCours.Cells[2, colonneAaffecterForm + 2].Value = "Ecart";
                feuilleEnCours.Cells[2, colonneAaffecterForm + 3].Value = "Moy.";
                feuilleEnCours.Cells[2, colonneAaffecterForm + 4].Value = "Méd.";
                //Formatage des résultats
                feuilleEnCours.Columns[colonneAaffecterForm + 2].Style.NumberFormat = "0.00%";
                feuilleEnCours.Columns[colonneAaffecterForm + 3].Style.NumberFormat = "0.000";
                feuilleEnCours.Columns[colonneAaffecterForm + 4].Style.NumberFormat = "0.000";

                #endregion Analyse Prix
            }
            //Commencer à écrire les colonnes
            col = 3;
            if (avecIngredient)
            {
                Ecrire(feuilleEnCours, 3, 2, "ING");
            }
            // Builds comma-separated cell lists with a row placeholder. With prices in H and N,
            // formuleMesure is "H{0},N{0}" and becomes "H4,N4" for row index 3 (Excel rows are
            // one-based, hence col + 1 later). formuleTailleItems does the same for the Min and
            // Max cells, e.g. "Q{0},R{0}".
            string formuleMesure = String.Join(",", dimensions.Values.Select(x => x + "{0}"));
            string strPosRef = colonneAaffecterForm >= 0 ? feuilleEnCours.Columns[colonneAaffecterForm].Name : null;
            string strPosBorne = colonneAaffecterForm >= 0 ? feuilleEnCours.Columns[colonneAaffecterForm + 1].Name : null;
            string formuleTailleItems = strPosRef + "{0}," + strPosBorne + "{0}";
            foreach (List<string> ligneProduit in mercuriale.LigneProduits)
            {
                // From here col is the row index: every mercuriale line, whatever its level, takes
                // the next row starting at row 3.
                switch (MercurialeHelper.ObtenirHierarchieProduit(ligneProduit))
                {
                    case EHierarchieProduit.Categorie:
                        feuilleEnCours.Cells[col, 1].Style.Font.Weight = ExcelFont.BoldWeight;
                        feuilleEnCours.Cells[col, 1].Style.HorizontalAlignment = HorizontalAlignmentStyle.Center;
                        Ecrire(feuilleEnCours, 1, col, MercurialeHelper.ObtenirDesignation(ligneProduit).ToUpperInvariant());
                        break;
                    case EHierarchieProduit.SousCategorie:
                        Ecrire(feuilleEnCours, 1, col, "** "+ MercurialeHelper.ObtenirDesignation(ligneProduit).ToUpperInvariant());
                        feuilleEnCours.Cells[col, 1].Style.Font.Weight = ExcelFont.BoldWeight;
                        feuilleEnCours.Cells[col, 1].Style.Font.Italic = true;
                        feuilleEnCours.Cells[col, 1].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
                        break;
                    case EHierarchieProduit.Produit:
                        string produitId = MercurialeHelper.ObtenirProduitId(ligneProduit);
                        Produit produitEnCours = null;
                        Ecrire(feuilleEnCours, 1, col, MercurialeHelper.ObtenirDesignation(ligneProduit));
                        Ecrire(feuilleEnCours, 2, col, MercurialeHelper.ObtenirUC(ligneProduit));
                        // Single throws InvalidOperationException when the product id matches no
                        // product, or more than one, in produits.
                        produitEnCours = produits.Single(x => x.Id == produitId);
                        // Column 3 carries either "ING-" plus the ingredient id or the VAT rate.
                        // Mandatory products (EstObligatoireClicMarche) get a light cyan
                        // designation cell only without ingredients and with analysis on.
                        if (avecIngredient)
                        {
                            Ecrire(feuilleEnCours, 3, col, String.Format("ING-{0}", produitEnCours.IngredientId));
                            produitId = produitEnCours.Id;
                        }
                        else
                        {
                            Ecrire(feuilleEnCours, 3, col, String.Format("{0}", produitEnCours.TauxTVA));
                            if (!sansAnalyse&&produitEnCours.EstObligatoireClicMarche)
                            {
                                feuilleEnCours.Cells[col, 1].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightCyan));
                            }
                        }
                        //Identifiant du produit pour le retour en base
                        Ecrire(feuilleEnCours, 0, col, produitId);

                        //Jouer les calculs de min et de max pour la colonne en autoformatage
                        ligne = 4;
                        // ligne was reset to 4, so supplier n's block is columns 4 + 6n to 9 + 6n,
                        // matching the headers. These two names point at this row's Min and Max
                        // cells, e.g. "Q4" and "R4" for row index 3, or null without analysis.
                        string positionReferenceForm = colonneAaffecterForm != -1 ? feuilleEnCours.Cells[col, colonneAaffecterForm].Name : null;
                        string positionBorneForm = colonneAaffecterForm != -1 ? feuilleEnCours.Cells[col, colonneAaffecterForm + 1].Name : null;
                        var positionRelativeEnCols = 0; //On peut insérer plusieurs colonnes 
                        for (int nFournisseur = 0; nFournisseur < mercuriale.NbFournisseurs; nFournisseur++)
                        {
                            // NbColParFournisseur is the stride of each supplier's slice of the
                            // line. A zero price leaves the whole block unwritten.
                            decimal pVente = MercurialeHelper.ObtenirPrixVente(ligneProduit, nFournisseur, mercuriale.NbColParFournisseur);
                            if (decimal.Zero != pVente) //Si pVente nul, les autres champs le sont aussi, sinon, on considère que c'est inactif
                            {
                                var tarifId = MercurialeHelper.ObtenirTarifId(ligneProduit, nFournisseur, mercuriale.NbColParFournisseur); //non utilisé pour l'instant
                                // Block layout by offset: brand, reference, PCB, unit price, PCB ×
                                // unit price formatted by PrixAffiche, and tariff designation. For
                                // example, PCB 2.5 and unit price 4 put 10 at offset 4.
                                Ecrire(feuilleEnCours, ligne, col, MercurialeHelper.ObtenirMarque(ligneProduit, nFournisseur, mercuriale.NbColParFournisseur));
                                Ecrire(feuilleEnCours, ligne + 1, col, MercurialeHelper.ObtenirReference(ligneProduit, nFournisseur, mercuriale.NbColParFournisseur));
                                var pcb = MercurialeHelper.ObtenirPCBEnDecimal(ligneProduit, nFournisseur, mercuriale.Colonnage);
                                Ecrire(feuilleEnCours, ligne + 2, col, pcb);
                                pVente = MercurialeHelper.ObtenirPrixVente(ligneProduit, nFournisseur, mercuriale.NbColParFournisseur);
                                Ecrire(feuilleEnCours, ligne + 3, col, pVente);
                                Ecrire(feuilleEnCours, ligne + 4, col, TarifHelper.PrixAffiche(pcb * pVente));
                                Ecrire(feuilleEnCours, ligne + 5, col, MercurialeHelper.ObtenirDesignationTarif(ligneProduit, nFournisseur, mercuriale.Colonnage));
                            }
                            else if (!sansAnalyse && !avecIngredient && produitEnCours.EstObligatoireClicMarche)
                            {
                                // A mandatory product with no price from this supplier has all six
                                // cells of the block shaded light cyan when analysis is on and
                                // ingredients are off.
                                for (int j=0; j < 6; j++)
                                {
                                    feuilleEnCours.Cells[col, ligne + j].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightCyan));
                                }
                            }
                            // After += 5, ligne − 2 is this block's unit-price column (offset 3);
                            // the += 1 further down completes the six-column step.
                            ligne += 5;
                            if (!avecIngredient && !sansAnalyse)
                            {
                                ExcelCell cell = feuilleEnCours.Cells[col, ligne - 2];
                                // Supplier n's mirror cell sits at Min + 5 + n, just after Méd.,
                                // and holds a formula referencing its price cell, e.g. "=H4". Both
                                // cells turn gold when equal to the row's Min and light salmon
                                // when equal to its Max. If the price cell is empty and the
                                // product is mandatory, the mirror is shaded light cyan.
                                ExcelCell cellform = feuilleEnCours.Cells[col, colonneAaffecterForm + 5 + positionRelativeEnCols];
                                cellform.Formula = $"={cell.Name}";
                                feuilleEnCours.ConditionalFormatting.AddContainValue(cellform.Name, ContainValueOperator.Equal, $"={positionReferenceForm}").Style.FillPattern.PatternBackgroundColor=SpreadsheetColor.FromName(ColorName.Gold);
                                feuilleEnCours.ConditionalFormatting.AddContainValue(cellform.Name, ContainValueOperator.Equal, $"={positionBorneForm}").Style.FillPattern.PatternBackgroundColor=SpreadsheetColor.FromName(ColorName.LightSalmon);
                                feuilleEnCours.ConditionalFormatting.AddContainValue(cell.Name, ContainValueOperator.Equal, $"={positionReferenceForm}").Style.FillPattern.PatternBackgroundColor=SpreadsheetColor.FromName(ColorName.Gold);
                                feuilleEnCours.ConditionalFormatting.AddContainValue(cell.Name, ContainValueOperator.Equal, $"={positionBorneForm}").Style.FillPattern.PatternBackgroundColor=SpreadsheetColor.FromName(ColorName.LightSalmon);
                                if (null == cell.Value && produitEnCours.EstObligatoireClicMarche)
                                {
                                    cellform.Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightCyan));
                                }
                            }
                            ligne += 1;
                            positionRelativeEnCols += 1;
                        }
                        // Ecart is (Max − Min) / Min, and Méd. is the average of the Min and Max
                        // cells. For example, prices 1, 2 and 6 give Min 1, Max 6, Ecart 500.00%,
                        // Moy. 3.000 and Méd. 3.500. MIN, MAX and AVERAGE skip empty cells, so a
                        // row with no price at all gets Min 0 and a division-by-zero result in
                        // Ecart.
                        if (!avecIngredient && !sansAnalyse)
                        {
                            //Min
                            feuilleEnCours.Cells[col, colonneAaffecterForm].Formula = "=MIN(" + String.Format(formuleMesure, col + 1) + ")";
                            //Max
                            feuilleEnCours.Cells[col, colonneAaffecterForm + 1].Formula = "=MAX(" + String.Format(formuleMesure, col + 1) + ")";
                            //Ecart
                            feuilleEnCours.Cells[col, colonneAaffecterForm + 2].Formula = "=(" + positionBorneForm + "-" + positionReferenceForm + ")/" + positionReferenceForm;
                            //Moyenne
                            feuilleEnCours.Cells[col, colonneAaffecterForm + 3].Formula = "=AVERAGE(" + String.Format(formuleMesure, col + 1) + ")";
                            //Médiane
                            feuilleEnCours.Cells[col, colonneAaffecterForm + 4].Formula = "=AVERAGE(" + String.Format(formuleTailleItems, col + 1) + ")";
                        }
                        break;
                    default:
                        // Any level other than category, subcategory or product stops the whole
                        // sheet with InvalidEnumArgumentException.
                        throw new InvalidEnumArgumentException("Hierarchie inconnue " + MercurialeHelper.ObtenirHierarchieProduit(ligneProduit).ToString());
                }
                col += 1;
            }
            if (!avecIngredient && !sansAnalyse)
            {
                // Row 2 above mirror column i gets the i-th key of dimensions, pairing supplier i
                // with the i-th short name; an autofilter is then applied on row 2.
                for (int i = 0; i < mercuriale.NbFournisseurs; i++)
                {
                    feuilleEnCours.Cells[2,colonneAaffecterForm+5+i].Value = dimensions.Keys.ElementAt(i);
                }
                feuilleEnCours.Rows[2].Cells.Filter().Apply();
            }
            // ligne is 4 + 6 × the supplier count here, from the header loop or the last product's
            // per-supplier steps. AutoFit therefore covers column 0 through the first analysis
            // column, e.g. 0 to 16 with two suppliers.
            for (int i = 0; i <= ligne; i++)
            {
                feuilleEnCours.Columns[i].AutoFit();
            }
        }

        /// <summary>
        /// Copies fichierIn and cuts every sheet down to its first 20 columns. For each family
        /// whose sheet name equals its Nom or Code, it prepares the supplier blocks and fills each
        /// product row found by the id in column 0; families without a matching sheet are skipped.
        /// Terminer(destination) writes the result.
        /// </summary>
        public void CompleterFichier(ExcelFile fichierIn, Dictionary<Famille, VueMercuriale> mercuriales, string destination)
        {
            OuvrirCopieExcel(fichierIn);

            foreach (ExcelWorksheet ws in ExcelFile.Worksheets)
            {
                // Remove(20, n) drops columns from index 20 onward, using the sheet's column count
                // as the number to remove.
                ws.Columns.Remove(20, ws.Columns.Count());
            }

            foreach (KeyValuePair<Famille, VueMercuriale> mercuriale in mercuriales)
            {
                ExcelWorksheet ws = ExcelFile.Worksheets.FirstOrDefault(x => x.Name == mercuriale.Key.Nom || x.Name == mercuriale.Key.Code);
                if (ws != null)
                {
                    int colonneOri=PreparationFeuille(ws, mercuriale);

                    foreach (ExcelRow row in ws.Rows)
                    {
                        // Rows 0 and 1 are the label and heading rows after PreparationFeuille.
                        // Only later rows whose column 0 holds a string are read as product ids,
                        // and only mercuriale lines at the Produit level are filled.
                        if (row.Index >= 2 && null != row.Cells[0].Value && row.Cells[0].ValueType == CellValueType.String)
                        {
                            string idProduit = row.Cells[0].StringValue.Trim();
                            List<string> ligne = mercuriale.Value.LigneProduits.FirstOrDefault(x => MercurialeHelper.ObtenirProduitId(x) == idProduit);
                            if (null != ligne && MercurialeHelper.ObtenirHierarchieProduit(ligne) == EHierarchieProduit.Produit)
                            {
                                decimal meilleurPrix = MercurialeHelper.ObtenirMeilleurPrix(ligne);
                                for (int i = 0; i < mercuriale.Value.NbFournisseurs; i++)
                                {
                                    var pcb= MercurialeHelper.ObtenirPCBEnDecimal(ligne, i, ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB);
                                    var prixVente = MercurialeHelper.ObtenirPrixVente(ligne, i, mercuriale.Value.NbColParFournisseur);
                                    var prixKilo= pcb * prixVente;
                                    // Supplier i fills columns 3 + 6i to 8 + 6i with raw entries
                                    // 10 and 9 of its slice, PCB, unit price, PCB × price and
                                    // tariff designation. Zero PCB or prices are written as empty
                                    // strings, and PCB uses invariant culture, e.g. 2.5 rather
                                    // than 2,5.
                                    row.Cells[3 + i * 6].Value = ligne[10 + i * mercuriale.Value.NbColParFournisseur];
                                    row.Cells[4 + i * 6].Value = ligne[9 + i * mercuriale.Value.NbColParFournisseur];
                                    row.Cells[5 + i * 6].Value = pcb == decimal.Zero ? "" : pcb.ToString(CultureInfo.InvariantCulture);
                                    row.Cells[6 + i * 6].Value =  prixVente == decimal.Zero? "" : TarifHelper.PrixAffiche(prixVente);
                                    row.Cells[7 + i * 6].Value = prixKilo == decimal.Zero? "" : TarifHelper.PrixAffiche(prixKilo);
                                    row.Cells[8 + i * 6].Value = MercurialeHelper.ObtenirDesignationTarif(ligne, i, ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB);
                                    // The block turns light green when this supplier's price
                                    // equals the best price and the cell at column 3 + 6 ×
                                    // supplier count is not empty. That cell is the first one
                                    // after the blocks, e.g. column 15 with two suppliers.
                                    if (prixVente == meilleurPrix && null != row.Cells[3 + mercuriale.Value.NbFournisseurs * 6].Value)
                                    {
                                        row.Cells[3 + i * 6].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightGreen));
                                        row.Cells[4 + i * 6].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightGreen));
                                        row.Cells[5 + i * 6].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightGreen));
                                        row.Cells[6 + i * 6].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightGreen));
                                        row.Cells[7 + i * 6].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightGreen));
                                        row.Cells[8 + i * 6].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightGreen));
                                    }
                                }
                                // The column left of TOTAL is read as a quantity only when the
                                // cell is Int-typed. TOTAL is then best price × quantity, e.g.
                                // 2.40 × 5 = 12.00; any other value type leaves TOTAL empty.
                                if (null != row.Cells[colonneOri - 1].Value && row.Cells[colonneOri - 1].ValueType == CellValueType.Int)
                                {
                                    int quantite = row.Cells[colonneOri - 1].IntValue;
                                    row.Cells[colonneOri].Value = meilleurPrix * quantite;
                                }
                            }
                        }
                    }
                }
            }
            Terminer(destination);
        }

        /// <summary>
        /// Inserts supplier blocks and a TOTAL column into an existing sheet and returns TOTAL's
        /// index. With two suppliers, the blocks occupy columns 3–8 and 9–14, the quantity column
        /// is 16 and TOTAL is 17 (3 + 2 × 6 + 2).
        /// </summary>
        private int PreparationFeuille(ExcelWorksheet ws, KeyValuePair<Famille, VueMercuriale> mercuriale)
        {
            // A value in A1 means row 0 is in use. An empty row is then inserted on top for
            // supplier labels, and the first block's label cells (columns 3–8) are merged and
            // centred.
            if (null!=ws.Cells[0,0].Value)
            {
                ws.Rows.InsertEmpty(0);
                //Ajout des libellés fournisseurs
                ws.Cells.GetSubrangeAbsolute(0, 3, 0, 8).Merged = true;
                ws.Cells.GetSubrangeAbsolute(0, 3, 0, 8).Style.HorizontalAlignment = HorizontalAlignmentStyle.Center;
            }

            for (int i = 0; i < mercuriale.Value.NbFournisseurs; i++)
            {
                // For each further supplier, the previous block's six columns are copied one by
                // one just after it. Each insertion shifts later columns right, so the sheet's
                // remaining columns move six places per added supplier. The new block's label
                // cells in row 0 are then bordered and merged.
                if (i > 0)
                {
                    ws.Columns.InsertCopy(3 + i * 6, ws.Columns.FirstOrDefault(x => x.Index == 3 + (i - 1) * 6));
                    ws.Columns.InsertCopy(4 + i * 6, ws.Columns.FirstOrDefault(x => x.Index == 4 + (i - 1) * 6));
                    ws.Columns.InsertCopy(5 + i * 6, ws.Columns.FirstOrDefault(x => x.Index == 5 + (i - 1) * 6));
                    ws.Columns.InsertCopy(6 + i * 6, ws.Columns.FirstOrDefault(x => x.Index == 6 + (i - 1) * 6));
                    ws.Columns.InsertCopy(7 + i * 6, ws.Columns.FirstOrDefault(x => x.Index == 7 + (i - 1) * 6));
                    ws.Columns.InsertCopy(8 + i * 6, ws.Columns.FirstOrDefault(x => x.Index == 8 + (i - 1) * 6));
                    CellRange cell = ws.Cells.GetSubrangeAbsolute(0, 3 + i * 6, 0, 8 + i * 6);
                    cell.Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
                    cell.Merged = true;
                }
                // The label is the company name, or "id-name" such as "12-Alpha" when
                // IdFournisseurAffiche is set, matching the headers written by RemplirOnglet.
                var fourName = mercuriale.Value.ObjetsFournisseurs[i].RaisonSociale;
                if (ParametresExport.IdFournisseurAffiche)
                {
                    var fournisseurId = mercuriale.Value.ObjetsFournisseurs[i].FournisseurId;
                    fourName = fournisseurId + "-" + fourName;
                }
                ws.Cells[0, 3 + i * 6].Value= fourName;
            }
            int colonneOri = 3 + mercuriale.Value.NbFournisseurs * 6 + 2;
            // An empty column is inserted for TOTAL. Its heading in row 1 and the heading to its
            // left are bolded, centred and bordered.
            ws.Columns.InsertEmpty(colonneOri);
            ws.Cells[1, colonneOri].Value = "TOTAL";
            ws.Cells[1, colonneOri - 1].Style.HorizontalAlignment = HorizontalAlignmentStyle.Center;
            ws.Cells[1, colonneOri].Style.HorizontalAlignment = HorizontalAlignmentStyle.Center;
            ws.Cells[1, colonneOri - 1].Style.Font.Weight = ExcelFont.BoldWeight;
            ws.Cells[1, colonneOri].Style.Font.Weight = ExcelFont.BoldWeight;

            ws.Cells[1, colonneOri - 1].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
            ws.Cells[1, colonneOri].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);

            // The autofilter spans row 1 from column 0 through the TOTAL column.
            ws.Cells.GetSubrangeAbsolute(1, 0, 1, colonneOri).Filter().Apply();

            return colonneOri;
        }
    }
}
