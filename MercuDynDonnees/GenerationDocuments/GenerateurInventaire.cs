/*
 * Builds an inventory export from a workbook template: either an xlsx with one tab per family or
 * storage zone plus a summary sheet, or one paginated sheet meant for PDF output. Both public
 * Generer overloads choose the path from the shared parameters and pass the workbook to the base
 * class's Terminer only when the result is Ok. The xlsx path clones the template sheet for each
 * group, fills its rows in designation order and then adds that group's total formula to the
 * summary sheet, so tabs and summary rows are built in the same order. The PDF path uses
 * fixed-size pages and copies the header block onto each added page.
 */
using MercuDynDonnees.Domaines;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Vues;
using MercuDynDonnees.GenerationDocuments.Parametres;
using GemBox.Spreadsheet;
using System.Globalization;
using MercuDynDonnees.Modeles.Familles;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Inventaire;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurInventaire : GenerateurExcel
    {
        /// <summary>
        /// On the PDF sheet each page spans rows 0 to _derniereLignePage (33 rows), so page k
        /// starts at row 33*(k-1). Product rows 4 to 31 give 28 rows on the first page.
        /// </summary>
        private const int _nbLignesPremierePage = 28;
        private const int _nbLignesApresPremierePage = 31;
        private const int _derniereLignePage = 32;
        private const int _derniereColonnePage = 6;
        private const int _derniereLigneEnTete = 2;

        public GenerateurInventaire(ParametresCommuns parametres) : base(parametres)
        {

        }

        /// <summary>
        /// Returns null when the chosen export reports errors. Xlsx output is tried before PDF when
        /// both flags are set.
        /// </summary>
        public MemoryStream Generer(DomaineUtilisateur domU, VueInventaire vi)
        {
            MemoryStream memoryStream = null;
            ResultatExportation resultat = new ResultatExportation();


            if (this.Parametres.SortieXlsx)
            {
                resultat = GenererExcel(domU, vi);

            }
            else if (this.Parametres.SortieEnPDF)
            {
                resultat = GenererPDF(domU, vi);
            }

            if (resultat.EstOk) { memoryStream = Terminer(this.Parametres.SortieEnPDF); }
            return memoryStream;
        }

        public ResultatExportation Generer(DomaineUtilisateur domU, VueInventaire vi, string destination)
        {
            ResultatExportation resultat = new ResultatExportation();

            if (this.Parametres.SortieXlsx)
            {
                resultat = GenererExcel(domU,vi);

            }
            else if (this.Parametres.SortieEnPDF)
            {
                resultat = GenererPDF(domU, vi);
            }

            if (resultat.EstOk) { Terminer(destination); }
            return resultat;
        }

        private ResultatExportation GenererExcel(DomaineUtilisateur domU, VueInventaire vi)
        {
            ResultatExportation resultat = new ResultatExportation();

            OuvrirExcel("Inventaire");

            IList<Famille> resultatRequete = domU.ObtenirFamillesPourVueInventaire(vi);

            if (resultatRequete==null || resultatRequete.Count==0)
            {
                resultat.Erreurs.Add("Export abandonné : aucune famille trouvée dans l'inventaire !");
            }
            else
            {
                // Groups are the distinct storage zones when sorting by zone, otherwise the family
                // names, in alphabetical order in both cases. Each group gives one tab and one
                // summary row.
                foreach (string f in vi.TrierParZoneStockage? resultatRequete.OrderBy(x=>x.ZoneStockage).Select(x => x.ZoneStockage).Distinct(): resultatRequete.OrderBy(x=>x.Nom).Select(x => x.Nom))
                {
                    GenererOnglet(domU, vi, f);
                }

                // The template sheet is removed only after every copy has been made.
                // SingleOrDefault yields null when the sheet is absent, so the template must
                // contain it.
                ExcelFile.Worksheets.Remove(ExcelFile.Worksheets.SingleOrDefault(w => w.Name.Equals("MATRICE EXPORT ARTICLES")).Index);
            }

            return resultat;
        }

        private void GenererOnglet(DomaineUtilisateur domU, VueInventaire vi, string famille)
        {
            IList<InventaireLigne> resultatRequete = domU.ObtenirLignesInventaireParFamille(vi, famille);
            int noLigne = 3;

            // Sheet names cannot contain '/', so it is replaced by a space. GenererSynthese
            // applies the same replacement in its cross-sheet formula.
            string nomOnglet = famille.Replace('/', ' ');


            ExcelWorksheet ws = ExcelFile.Worksheets.SingleOrDefault(w => w.Name == nomOnglet);

            if (ws == null)
            {
                ws =ExcelFile.Worksheets.AddCopy(nomOnglet, ExcelFile.Worksheets.SingleOrDefault(w => w.Name.Equals("MATRICE EXPORT ARTICLES")));
            }

            GenererEnteteOnglet(ws, vi.TrierParZoneStockage, famille);

            foreach (var row in resultatRequete.OrderBy(x=>x.Produit.Designation))
            {
              
             
                GenererLigneExcel(ws, row, noLigne++);
               
            }

            // noLigne is now just past the data; for example, three rows fill indices 3 to 5, so 6
            // is passed.
            GenererSynthese(famille, noLigne, vi.RaisonSocialeEtab);

        }
       
        private void GenererEnteteOnglet(ExcelWorksheet ws, bool triParZone, string famille)
        {
            string typeFamille = triParZone ? "zone" : "famille";
            // Cell A1 holds a format string: {0} gets today's date in French short form, {1} gets
            // "zone" or "famille", and {2} gets the group name.
            ws.Cells[0, 0].Value = string.Format(ws.Cells[0, 0].Value.ToString(), DateTime.Today.ToString("d", CultureInfo.CreateSpecificCulture("fr-FR")), typeFamille, famille);
        }

        private void GenererLigneExcel(ExcelWorksheet ws, InventaireLigne ligne, int noLigne)
        {
            // Row index 3 already has the template formatting. Each later row is inserted as a
            // copy of the row above it, which pushes the rows below down by one.
            if (noLigne != 3) 
            { 
                ws.Rows.InsertCopy(noLigne, ws.Rows.ElementAt(noLigne - 1));
            }

            ws.Cells[noLigne, 0].Value = ligne.Indice;
            ws.Cells[noLigne, 1].Value = ligne.Produit.Designation;
            ws.Cells[noLigne, 2].Value = ligne.Produit.UC;
            ws.Cells[noLigne, 3].Value = ligne.Quantite;
            ws.Cells[noLigne, 4].Value = ligne.PrixAchat;
        }

        private void GenererSynthese(string famille, int noLigneTotal, string rsEtablissement)
        {
            ExcelWorksheet ws = ExcelFile.Worksheets.SingleOrDefault(w => w.Name == "Synthèse");
            // The summary row index follows the sheet count. When the count is 3 (the first tab
            // added to a two-sheet workbook), the date and site header is filled and row 3 is
            // used. Each later tab raises the count and inserts a copy of the previous row.
            int noLigne = ExcelFile.Worksheets.Count;

            if(noLigne == 3)
            {
                ws.Cells[0, 1].Value = DateTime.Today;
                ws.Cells[1, 0].Value = "Site : " + rsEtablissement;
            }
            else
            {
                ws.Rows.InsertCopy(noLigne, ws.Rows.ElementAt(noLigne - 1));
            }

            ws.Cells[noLigne, 0].Value = famille;
            // Points at column F of the row just past the tab's data; for example, noLigneTotal 6
            // gives F7, which is row index 6.
            ws.Cells[noLigne, 1].Formula = string.Format("='{0}'!F{1}", famille.Replace('/', ' '), noLigneTotal + 1);

            // The grand total sits on the next row and is rewritten on every call; for example,
            // noLigne 4 gives ROUND(SUM(B4:B5),3).
            ws.Cells[noLigne + 1, 1].Formula = string.Format("=ROUND(SUM(B4:B{0}),3)", noLigne + 1);

           }

        private ResultatExportation GenererPDF(DomaineUtilisateur domU, VueInventaire vi)
        {
            ResultatExportation resultat = new ResultatExportation();

            OuvrirExcel("InventairePDF");

            var resultatRequete = domU.ObtenirLignesInventaire(vi);

            if (resultatRequete == null || resultatRequete.Count == 0)
            {
                resultat.Erreurs.Add("Export abandonné : aucune ligne trouvée dans l'inventaire !");
                return resultat;
            }

            // The title uses the first row's establishment, and the empty check above guarantees
            // that row exists.
            resultatRequete = resultatRequete.OrderBy(x => x.Indice).ToList();

            var ws = this.PremiereFeuille;

            ws.Columns[1].Style.ShrinkToFit = true;
            ws.Columns[2].Style.ShrinkToFit = true;

            //Page de titre
            ExcelCell cell = ws.Cells[0, 0];
            cell.Value += DateTimeOffset.Now.LocalDateTime.ToShortDateString();

            cell = ws.Cells[1, 0];
            cell.Value += resultatRequete.First().Inventaire.Etablissement.RaisonSociale;

            cell = ws.Cells[0, 6];
            cell.Value += PreparerMontant(resultatRequete.Sum(x => x.PrixAchat * x.Quantite), true);

            ws.Cells[1, 6].Value = (resultatRequete.Count > 1 ? (resultatRequete.Count.ToString() + " lignes") : (resultatRequete.Count.ToString() + " ligne"));


            //Première page
            var nbPages = 1;

            if (resultatRequete.Count > _nbLignesPremierePage)
            {
                // Computes 1 + ceil((Count - 28) / 31). With 60 rows, i takes the values 0 and 31
                // and stops at 62, which gives 3 pages.
                for (int i = 0; i < resultatRequete.Count - _nbLignesPremierePage; i = i + _nbLignesApresPremierePage)
                {
                    nbPages++;
                }

                CreerPagesPDF(nbPages, _derniereLignePage + 1, ws);
            }

            int noLigne = 4;

            foreach (var row in resultatRequete)
            {

                // GenererLignePDF can move noLigne before writing, and the loop continues from the
                // new position.
                GenererLignePDF(ws, row, ref noLigne);

                noLigne++;
            }

            //Ajout des bordures en fin de page :
            var nbLignesDerniereFeuille =resultatRequete.Count -( _nbLignesPremierePage + (_nbLignesApresPremierePage * (nbPages - 2)));

            if (nbLignesDerniereFeuille > 0 && nbLignesDerniereFeuille < _nbLignesApresPremierePage)
            {
                // On a partly filled last page, borders are cleared from the next free row to 33 *
                // nbPages. A thin gray top border then closes the table.
                for (int i = noLigne; i < (_derniereLignePage + 1) * nbPages; i++)
                {
                    for (int j = 0; j <= _derniereColonnePage; j++)
                    {
                        ws.Cells[i, j].Style.Borders.SetBorders(MultipleBorders.Left | MultipleBorders.Right | MultipleBorders.Bottom | MultipleBorders.Top, SpreadsheetColor.FromName(ColorName.Black), LineStyle.None);
                    }
                }

                ws.Cells.GetSubrangeAbsolute(noLigne, 0, noLigne, 6).Style.Borders.SetBorders(MultipleBorders.Top, SpreadsheetColor.FromName(ColorName.Gray), LineStyle.Thin);
            }

            return resultat;
        }

        private void GenererLignePDF(ExcelWorksheet ws, InventaireLigne ligne, ref int noLigne)
        {
            // Below row 32, ecart is -1 and no shift happens. From 32 to 63, ecart is 32, so row
            // 32 moves to 34. From 64 to 95, ecart is 65, so row 65 moves to 67.
            int ecart = _derniereLignePage * (noLigne / _derniereLignePage) + (noLigne / _derniereLignePage - 1);

            if (noLigne % ecart == 0 && ecart>0)
            {
                noLigne += 2;
            }
            // The Id is written only when the runtime type is exactly Produit.
            if (ligne.Produit.GetType()==typeof(Modeles.Produit.Produit))
            {
                ws.Cells[noLigne, 0].Value = ((Modeles.Produit.Produit)ligne.Produit).Id;
            }

            ws.Cells[noLigne, 1].Value = ligne.Produit.Designation;
            ws.Cells[noLigne, 2].Value = ligne.Produit.Famille.Nom;
            // An "s" is added from quantity 2 upward, except when the unit is "Kg".
            ws.Cells[noLigne, 3].Value = ligne.Quantite < 2 || ligne.Produit.UC == "Kg" ? ligne.Quantite + " " + ligne.Produit.UC : ligne.Quantite + " " + ligne.Produit.UC + "s";
            ws.Cells[noLigne, 5].Value = PreparerMontant(ligne.PrixAchat, true);
            ws.Cells[noLigne, 6].Value = PreparerMontant(ligne.Quantite * ligne.PrixAchat, true);
        }

        private void CreerPagesPDF(int nbPages, int y, ExcelWorksheet ws)
        {
            // Both ranges are read from page 1 before any copy, and each is pasted with its
            // top-left corner at row y, the second over the first.
            var copierEnteteDocument = ws.Cells.GetSubrangeAbsolute(0, 0, _derniereLignePage, 6);
            var copierEnteteLignesProduit = ws.Cells.GetSubrangeAbsolute(3, 0, _nbLignesApresPremierePage, 6);

            for (int i = 2; i <= nbPages; i++)
            {
                copierEnteteDocument.CopyTo(ws, y, 0);
                copierEnteteLignesProduit.CopyTo(ws, y, 0);
                ws.HorizontalPageBreaks.Add(y);
                ws.Cells.GetSubrangeAbsolute(y, 6, y, 6).Style.Borders.SetBorders(MultipleBorders.Top, SpreadsheetColor.FromName(ColorName.Gray), LineStyle.Thin);

                //Ajout bordure bas de page dernière page

                if (nbPages == i)
                {
                    // The last row of page i is 33*i - 1, for example 65 for page 2; the page
                    // number "i/n" goes in column G there.
                    ws.Cells.GetSubrangeAbsolute(_derniereLignePage * i + i - 1, 0, _derniereLignePage * i + i - 1, 6).Style.Borders.SetBorders(MultipleBorders.Bottom, SpreadsheetColor.FromName(ColorName.Black), LineStyle.None);
                }

                y = y + _derniereLignePage + 1;
                ws.Cells[_derniereLignePage * i + i - 1, 6].Value = i.ToString() + "/" + nbPages.ToString();
            }

            // Page 1's number goes on row 32 once the total is known.
            ws.Cells[_derniereLignePage, 6].Value = "1/" + nbPages.ToString();
        }
    }
}
