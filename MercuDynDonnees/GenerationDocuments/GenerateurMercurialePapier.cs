using GemBox.Spreadsheet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.GenerationDocuments
{
    /// <summary>
    /// Builds one worksheet per product family from the "MercurialePapier" template, with up to six
    /// suppliers laid out as groups of four columns (reference, pack size, price, line total)
    /// starting at column 2.
    /// </summary>
    public class GenerateurMercurialePapier : GenerateurExcel
    {
        #region Constantes
        private const int ColDesignation = 0;
        #endregion

        #region Propriétés
        private ParametresMercuPapier ParametresMercu => Parametres as ParametresMercuPapier;
        #endregion

        #region Constructeurs
        public GenerateurMercurialePapier(ParametresMercuPapier parametres) : base(parametres)
        {
        }
        #endregion

        #region Methodes publiques
        /// <summary>
        /// Returns the workbook as a stream; the output path overload below writes it to a
        /// destination instead.
        /// </summary>
        public MemoryStream Generer(IUtilisateur utilisateur, int etabId, AccesDonnees ad)
        {
            GenererExcel(etabId, utilisateur, ad);
            return Terminer(false);
        }

        public void Generer(IUtilisateur utilisateur, int etabId, string destination, AccesDonnees ad)
        {
            GenererExcel(etabId, utilisateur, ad);
            Terminer(destination);
        }
        #endregion

        #region Methodes privées
        private void GenererExcel(int etabId, IUtilisateur utilisateur, AccesDonnees ad)
        {
            OuvrirExcel("MercurialePapier");

            // First() throws on an empty family list, so at least one family is required. Sheet 0
            // takes the first family's name before it is copied, so every copy inherits the
            // template layout.
            ExcelFile.Worksheets[0].Name = ParametresMercu.Familles.First().Nom; //Renomer la feuille actuel avec le nom de la premiere famille

            for (var i = 1; i < ParametresMercu.Familles.Count; i++)  // copier la premiere feuille pour crer un onglet par famille
            {
                // Copies are taken from sheet 0 before any sheet is filled, so each new tab starts
                // from the untouched template.
                ExcelFile.Worksheets.AddCopy(ParametresMercu.Familles[i].Nom, ExcelFile.Worksheets[0]);
            }

            // Remplir les feuilles
            for (var indexFeuille = 0; indexFeuille < ParametresMercu.Familles.Count; indexFeuille++) // with for loop we remplie each worksheet with an uniq famile
            {
                var sheet = ExcelFile.Worksheets[indexFeuille];
                var fam = ParametresMercu.Familles[indexFeuille]; //inserer le nom de la famille
                Ecrire(sheet, ColDesignation, 1, fam.Nom);

                var m = ad.DomaineMercuriale.ObtenirMercurialeDate(fam, utilisateur, etabId, ParametresMercu.DateImpression.ToString("yyyyMMdd"),
                    new ParametreCreationMercuriale(ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB, TypeFournisseur.Standard));

                // With three suppliers or fewer the table is narrow enough to print at 64% scale
                // instead of the template's own scaling.
                if (m.NbFournisseurs <= 3)
                {
                    sheet.PrintOptions.AutomaticPageBreakScalingFactor = 64;
                }

                var ligne = 3;
                var col = 2;

                // Le nombre de fournisseurs dans la mercuriale est limité par l espace disponible dans le modele fourni

                int nbFournisseurs = Math.Min(6, m.NbFournisseurs);

                // Single throws if no supplier, or more than one, has the short name listed in the
                // price list, so short names must be unique in this list.
                var fournisseurs = ad.DomaineFournisseur.ObtenirFournisseurs(false, true, false, false, false);
                for (var i = 0; i < nbFournisseurs; i++) // remplissage des titre des fournisseus
                {
                    // Each supplier heading sits above the first of its four columns: 2, 6, 10 and
                    // so on.
                    Ecrire(sheet, col, 1, fournisseurs.Single(x => x.NomCourt == m.Fournisseurs[i]).RaisonSociale);
                    col += 4;
                }

                // Index de la derniere colonne du tableau
                int finColonnes = ((2 + (nbFournisseurs * 4)) - 1);

                // Supprimer les colonnes en trop s il y a moins de 6 fournisseurs
                for (var a = nbFournisseurs; a < 6; a++)
                {
                    for (var j = 0; j < 4; j++)
                    {
                        // The same index is removed four times because each removal shifts the
                        // later columns left. For example, with 2 suppliers the last column is 9,
                        // so index 10 is removed 16 times in total.
                        sheet.Columns.Remove(finColonnes + 1);
                    }
                }

                // Definir les couleurs
                SpreadsheetColor greenColor = SpreadsheetColor.FromName(ColorName.Orange);
                SpreadsheetColor gold = SpreadsheetColor.FromName(ColorName.Accent2);

                // Definir la selection de la premiere ligne
                sheet.NamedRanges.SetPrintTitles(sheet.Rows[0], 3); // Repeat the header of the document on each page


                // Ici on parcourt chaque lignes de la mercuriale
                bool precedentEtaitUnProduit = false;

                foreach (var lignes in m.LigneProduits)
                {
                    var plage = sheet.Cells.GetSubrangeAbsolute(ligne, 0, ligne, finColonnes);

                    plage.Style.Font.Name = "Calibri";
                    // Sizes here are in twentieths of a point, so 20 * 11 is 11 pt.
                    plage.Style.Font.Size = 20 * 11;

                    // Obtain Hierarchie
                    switch (lignes.ObtenirHierarchieProduit())
                    {

                        // Si catégorie..
                        case EHierarchieProduit.Categorie:
                            sheet.Cells[ligne, ColDesignation].Style.Font.Weight = ExcelFont.BoldWeight;
                            // 24 * 10 = 240 twentieths, which is 12 pt.
                            sheet.Cells[ligne, ColDesignation].Style.Font.Size = 24 * 10;

                            sheet.Cells[ligne, ColDesignation].Style.Font.UnderlineStyle = UnderlineStyle.Single;

                            sheet.Cells[ligne, ColDesignation].Style.HorizontalAlignment = HorizontalAlignmentStyle.Center;
                            // Une catégorie a son titre renseigné dans les champs nommés Catégorie
                            Ecrire(sheet, ColDesignation, ligne, lignes.ObtenirDesignation().ToUpperInvariant());
                            // si la ligne n est pas la premiere ligne on met un bordure de couleur
                            if (ligne != 3)
                                plage.Style.Borders.SetBorders(MultipleBorders.Top, greenColor, LineStyle.Thin);

                            // Setting this to true after a heading means a following heading or
                            // product row draws its own top border. The name says the opposite of
                            // what it tracks.
                            precedentEtaitUnProduit = true;
                            break;

                        // Sous catégorie
                        case EHierarchieProduit.SousCategorie:
                            Ecrire(sheet, ColDesignation, ligne, lignes.ObtenirDesignation().ToUpperInvariant());
                            sheet.Cells[ligne, ColDesignation].Style.Font.Weight = ExcelFont.BoldWeight;
                            sheet.Cells[ligne, ColDesignation].Style.Font.Italic = true;
                            sheet.Cells[ligne, ColDesignation].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
                            // The top border is drawn only when the row above did not already
                            // close with a bottom border.
                            plage.Style.Borders.SetBorders(precedentEtaitUnProduit ? MultipleBorders.Bottom : MultipleBorders.Top | MultipleBorders.Bottom,
                                greenColor, LineStyle.Thin);
                            precedentEtaitUnProduit = true;
                            break;

                        // Produit
                        case EHierarchieProduit.Produit:
                            plage.Style.Borders.SetBorders(MultipleBorders.Bottom, greenColor, LineStyle.Hair);
                            plage.Style.Borders.SetBorders(MultipleBorders.Left, greenColor, LineStyle.Hair);
                            plage.Style.Borders.SetBorders(MultipleBorders.Right, greenColor, LineStyle.Hair);

                            if (precedentEtaitUnProduit)
                                plage.Style.Borders.SetBorders(MultipleBorders.Top, greenColor, LineStyle.Thin);
                            precedentEtaitUnProduit = false;
                            Ecrire(sheet, ColDesignation, ligne, lignes.ObtenirDesignation());
                            // Column 1 holds the unit of sale, between the designation and the
                            // first supplier group.
                            Ecrire(sheet, ColDesignation + 1, ligne, lignes.ObtenirUC());

                            // Resets to the first supplier group for each product row.
                            col = 2;

                            // Colorer le prix le plus faible
                            var meilleurPrix = lignes.ObtenirMeilleurPrix(m);


                            //set a vertical line for the uc column of each product
                            // INCROYABLE LES MARGES FONT QUE CA BOUGE !! Donc deux use cases comme la premiere ligne ne porte pas de nom pour le produit
                            sheet.Cells[ligne, (ColDesignation + 1)].Style.Borders.SetBorders(MultipleBorders.Left,
                                greenColor, LineStyle.Hair); ;

                            // Ecrire les reference des fournisseurs
                            for (var f = 0; f < nbFournisseurs; f++)
                            {
                                // Il semble que le tableur ne support pas les prix à None
                                var prix = lignes.ObtenirPrixVente(f, m.NbColParFournisseur);
                                // A zero price leaves the whole supplier group empty; only its
                                // right border is drawn below.
                                if (decimal.Zero != prix)
                                {
                                    Ecrire(sheet, col, ligne, lignes.ObtenirReference(f, m.NbColParFournisseur));
                                    sheet.Cells[ligne, col].Style.Borders.SetBorders(MultipleBorders.Left,
                                        greenColor, LineStyle.Thin);
                                    Ecrire(sheet, col + 1, ligne, lignes.ObtenirPCBEnDecimal(f, m.Colonnage));
                                    var cellPrixBrut = sheet.Cells[ligne, col + 2];
                                    cellPrixBrut.Value = prix;
                                    // Exact equality: every supplier whose price matches the best
                                    // price gets highlighted, including ties.
                                    if (prix == meilleurPrix)
                                    {
                                        // Le fond doit aussi être modifié si l'on veut que ce soit pratique pour le client
                                        cellPrixBrut.Style.FillPattern.SetSolid(gold);
                                        cellPrixBrut.Style.Font.Weight = ExcelFont.BoldWeight;
                                    }

                                    // seule la derniere colonne contient un formule
                                    sheet.Cells[ligne, col + 3].Formula =
                                        $"={sheet.Cells[ligne, col + 1].Name} * {cellPrixBrut.Name}";

                                    sheet.Cells[ligne, col + 1].Style.Borders.SetBorders(MultipleBorders.Left,
                                       greenColor, LineStyle.Hair);
                                    cellPrixBrut.Style.Borders.SetBorders(MultipleBorders.Left,
                                        greenColor, LineStyle.Hair);
                                    sheet.Cells[ligne, col + 3].Style.Borders.SetBorders(MultipleBorders.Left,
                                        greenColor, LineStyle.Hair);

                                }

                                // This border is drawn even for empty groups, so the column
                                // separators stay continuous.
                                sheet.Cells[ligne, col + 3].Style.Borders.SetBorders(MultipleBorders.Right,
                                    greenColor, LineStyle.Thin);
                                col += 4;
                            }
                            // set a vertical line for the first fournisseur column
                            sheet.Cells[ligne, 2].Style.Borders.SetBorders(MultipleBorders.Left,
                                greenColor, LineStyle.Thin);
                            break;
                        default:
                            // Any hierarchy level other than category, subcategory or product
                            // stops the whole generation.
                            throw new InvalidEnumArgumentException("Hierarchie inconnue " + lignes.ObtenirHierarchieProduit().ToString());
                    }
                    // The outer frame is drawn on every row, whatever its type.
                    sheet.Cells[ligne, finColonnes].Style.Borders.SetBorders(MultipleBorders.Right, greenColor, LineStyle.Thin);
                    sheet.Cells[ligne, ColDesignation].Style.Borders.SetBorders(MultipleBorders.Left, greenColor, LineStyle.Thin);

                    ligne++;
                }

                //Set the horizontal line for the bottom of the document
                var plageVerticale = sheet.Cells.GetSubrangeAbsolute(ligne, 0, ligne, finColonnes);
                plageVerticale.Style.Borders.SetBorders(MultipleBorders.Top,
                    greenColor, LineStyle.Thin);

                for (var i = 0; i <= finColonnes; i++)
                {
                    // Widths are computed from row 2 through the last row plus 5% padding, so the
                    // template rows above do not affect the column widths.
                    sheet.Columns[i].AutoFit(1.05, sheet.Rows[2], sheet.Rows[ligne]);
                }

            }
        }
        #endregion
    }
}
