/*
 * Base class for the Excel exporters: a subclass first calls OuvrirExcel, which loads a template
 * embedded in the assembly or starts a blank workbook, then fills cells through the Ecrire,
 * EcrireCell and EcrireRange helpers, and finally calls one Terminer overload. That overload
 * either saves to disk in the formats chosen by Parametres, recording each path in
 * FichierParExtension, or writes a single format into a stream. The ExcelFile field is the state
 * all of these share, so OuvrirExcel or OuvrirCopieExcel must run before any writing or saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GemBox.Spreadsheet;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurExcel
    {
        public readonly ParametresCommuns Parametres;

        /// <summary>
        /// Filled only by Terminer(string), keyed "xlsx", "xls" or "pdf"; the Destination
        /// properties throw KeyNotFoundException for a format that was not saved.
        /// </summary>
        public Dictionary<string, string> FichierParExtension { get; set; } = new Dictionary<string, string>();

        protected ExcelFile ExcelFile;

        public string DestinationExcel
        {
            get { return FichierParExtension["xlsx"]; }
        }

        public string DestinationPDF
        {
            get { return FichierParExtension["pdf"]; }
        }

        /// <summary>
        /// Priority is xlsx, then pdf, then xls; with no output flag set the result is an empty
        /// string.
        /// </summary>
        public string FichierResultat
        {
            get
            {
                if (Parametres.SortieXlsx)
                    return DestinationExcel;

                if (Parametres.SortieEnPDF)
                    return DestinationPDF;

                if (Parametres.SortieXls)
                    return FichierParExtension["xls"];

                return "";
            }
        }

        public GenerateurExcel(ParametresCommuns parametres)
        {
            // GemBox needs a license before any workbook is created or loaded, so each instance
            // sets it before subclasses call OuvrirExcel.
            ReglerLicenseGemBox();
            Parametres = parametres;
        }

        public static void ReglerLicenseGemBox()
        {
            try
            {
                SpreadsheetInfo.SetLicense("VOTRE-CLE-LICENCE-GEMBOX");
            }
            catch
            {
                // Runs only when the first SetLicense call throws, retrying with a second key.
                SpreadsheetInfo.SetLicense("VOTRE-CLE-LICENCE-GEMBOX-SECOURS");
            }
        }

        /// <summary>
        /// Valid only after OuvrirExcel or OuvrirCopieExcel has assigned ExcelFile.
        /// </summary>
        protected ExcelWorksheet PremiereFeuille => ExcelFile.Worksheets[0];

        protected void OuvrirExcel(string modele = null)
        {
            if (!string.IsNullOrEmpty(modele))
            {
                // For modele "Easilys.EasilysFournisseurs" the name searched is
                // "MercuDynDonnees.GenerationDocuments.Modeles.Easilys.EasilysFournisseurs.xlsx".
                Stream excelStream = GetResourceFileStream("MercuDynDonnees.GenerationDocuments.Modeles." + modele + ".xlsx");
                ExcelFile = ExcelFile.Load(excelStream, LoadOptions.XlsxDefault);
            }
            else
            {
                ExcelFile = new ExcelFile();
            }
        }

        protected void ChangerTitreDocument(string titre)
        {
            ExcelFile.DocumentProperties.BuiltIn[BuiltInDocumentProperties.Title] = titre;
        }

        /// <summary>
        /// Saving to memory and reloading gives a separate workbook, so later edits do not touch
        /// the one passed in.
        /// </summary>
        protected void OuvrirCopieExcel(ExcelFile fichier)
        {
            if (fichier == null)
                throw new NullReferenceException("Aucun fichier à copier");

            MemoryStream m = new MemoryStream();
            fichier.Save(m, SaveOptions.XlsxDefault);
            // Save leaves the position at the end of the stream; without rewinding, Load would
            // read nothing.
            m.Seek(0, SeekOrigin.Begin);

            ExcelFile = ExcelFile.Load(m, LoadOptions.XlsxDefault);
        }

        protected void EcrireRange(ExcelWorksheet ws, string nomRange, string texte)
        {
            NamedRange n = ws.NamedRanges[nomRange];
            if (n == null)
            {
                throw new NullReferenceException("Etiquette " + nomRange + " non trouvée !");
            }
            // Only the first cell of the named range receives the text.
            n.Range[0].SetValue(texte);
        }

        protected string PreparerMontant(decimal montant, bool includeEuros = false)
        {
            string s = TarifHelper.PrixAffiche(montant);

            if (includeEuros) s += " €";

            return s;
        }

        protected int GetIntValue(ExcelWorksheet ws, string nom)
        {
            // A blank cell has a null Value, which Convert.ToInt32 turns into 0; a missing name
            // throws on the null range.
            return Convert.ToInt32(ws.NamedRanges[nom].Range[0].Value);
        }

        /// <summary>
        /// The named range only supplies the column (its first column); the row comes from y, so
        /// one header name can address a whole column of rows.
        /// </summary>
        protected void EcrireRange(ExcelWorksheet ws, string nomPourColonne, int y, string texte)
        {
            var r = ws.NamedRanges[nomPourColonne].Range;
            this.Ecrire(ws, r.FirstColumnIndex, y, texte);
        }

        protected void Ecrire1(int x, int y, string texte) => Ecrire(PremiereFeuille, x, y, texte);
        protected void Ecrire1(int x, int y, decimal valeur) => Ecrire(PremiereFeuille, x, y, valeur);

        ///  <summary>
        ///  Écrire dans une cellule donnée une valeur décimal
        /// </summary>
        ///  <param name="ws">La feuille dans laquelle on écrit </param>
        ///  <param name="adressCellule">L'adresse de la cellule dans la feuille</param>
        ///  <param name="valeur">La donnée décimal à écrire </param>
        protected void EcrireCell(ExcelWorksheet ws, string adressCellule, decimal valeur)
        {
            ws.Cells[adressCellule].Value = valeur;
        }

        ///  <summary>
        ///  Écrire dans une cellule donnée une valeur texte
        /// </summary>
        ///  <param name="ws">La feuille dans laquelle on écrit </param>
        ///  <param name="adressCellule">L'adresse de la cellule dans la feuille</param>
        ///  <param name="valeur">La donnée string à écrire </param>
        protected void EcrireCell(ExcelWorksheet ws, string adressCellule, string valeur)
        {
            ws.Cells[adressCellule].SetValue(valeur);
        }

        protected void EcrireRange(ExcelWorksheet ws, string nomPourColonne, int ligne, decimal valeur)
        {
            var r = ws.NamedRanges[nomPourColonne].Range;
            this.Ecrire(ws, r.FirstColumnIndex, ligne, valeur);
        }

        /// <summary>
        /// Cells is indexed [row, column], so x is the zero-based column and y the zero-based row;
        /// Ecrire(ws, 0, 1, ...) fills A2.
        /// </summary>
        protected void Ecrire(ExcelWorksheet ws, int x, int y, string texte)
        {
            ws.Cells[y, x].SetValue(texte);
        }

        #pragma warning disable CS1591

        protected void MettreEnItalique(ExcelWorksheet ws, string nomPourColonne, int y)
        {
            var r = ws.NamedRanges[nomPourColonne].Range;
            this.MettreEnItalique(ws, r.FirstColumnIndex, y);
        }

        protected void MettreEnItalique(ExcelWorksheet ws, int x, int y)
        {
            ws.Cells[y, x].Style.Font.Italic = true;
        }

        protected void Ecrire(ExcelWorksheet ws, int x, int y, decimal valeur)
        {
            // The decimal is stored as a double, so digits beyond double precision are lost.
            ws.Cells[y, x].SetValue(Convert.ToDouble(valeur));
        }

        protected void Ecrire(ExcelWorksheet ws, int x, int y, double valeur)
        {
            ws.Cells[y, x].SetValue(valeur);
        }

        protected void Ecrire(ExcelWorksheet ws, int x, int y, int valeur)
        {
            ws.Cells[y, x].SetValue(valeur);
        }

        public void DessinerBordures(ExcelWorksheet ws, int x, int y, bool effacer = false)
        {
            // Cells[x, y] reads x as the row and y as the column; effacer swaps the thin black
            // outline for no line.
            ws.Cells[x, y].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), effacer ? LineStyle.None : LineStyle.Thin);
        }

        #pragma warning restore CS1591

        public static System.IO.Stream GetResourceFileStream(string fileName)
        {
            // Strips the last extension, then takes everything after the previous dot:
            // "A.B.Easilys.Modele.xlsx" gives name "A.B.Easilys.Modele" and ext "Modele.xlsx".
            var name = fileName.Substring(0, fileName.LastIndexOf(".", StringComparison.Ordinal));
            var ext = fileName.Substring(name.LastIndexOf(".", StringComparison.Ordinal) + 1);

            // A file with that short name in the working directory takes precedence over the
            // embedded resource.
            if (System.IO.File.Exists(Path.GetFileName(ext)))
            {
                System.IO.FileStream fs = new System.IO.FileStream(ext, System.IO.FileMode.Open);
                return fs;
            }

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resources = assembly.GetManifestResourceNames();

            foreach (string resource in resources)
            {
                // Matching by Contains returns the first resource whose name includes fileName; if
                // none does, the method returns null.
                if (resource.Contains(fileName))
                {
                    return assembly.GetManifestResourceStream(resource);
                }
            }

            return null;
        }

        /// <summary>
        /// Obtenir le nom d'un fichier dans le document de l'utilisateur
        /// </summary>
        /// <param name="suffixe">Le suffixe du nom (type de génération, etc)</param>
        /// <returns></returns>
        public string ObtenirNom(string suffixe)
        {
            return ObtenirNom(suffixe,Parametres.CheminDocument,Parametres.SortieEnPDF);
        }

        /// <summary>
        /// Obtenir le nom d'un fichier dans le document de l'utilisateur
        /// </summary>
        /// <param name="suffixe">Le suffixe du nom (type de génération, etc)</param>
        /// <param name="cheminDocument">Fichier où le mettre</param>
        /// <param name="pdf">Est-ce un pdf ?</param>
        /// <returns></returns>
        public static string ObtenirNom(string suffixe, string cheminDocument, bool pdf)
        {
            // The timestamp is day, 12-hour hour, minutes and seconds, so suffixe "Menus" gives
            // something like "MD4-Menus05031542.xlsx" under cheminDocument.
            string nom = Path.Combine(cheminDocument, "MD4-" + suffixe + DateTimeOffset.Now.ToString("ddhhmmss"));

            if (pdf)
                nom += ".pdf";
            else
                nom += ".xlsx";

            return nom;
        }

        private string SauverCommePDF(string destination)
        {
            // The PDF and xls files reuse the destination path with only the extension changed,
            // next to the xlsx.
            var fichierDestinationPDF = Path.ChangeExtension(destination, "pdf");
            PdfSaveOptions options = new PdfSaveOptions { SelectionType = SelectionType.EntireFile };
            ExcelFile.Save(fichierDestinationPDF, options);
            return fichierDestinationPDF;
        }

        private string SauverCommeXls(string destination)
        {
            var fichierDestination = Path.ChangeExtension(destination, "xls");
            XlsSaveOptions options = new XlsSaveOptions();
            ExcelFile.Save(fichierDestination, options);
            return fichierDestination;
        }

        private void Sauver(string destination)
        {
            XlsxSaveOptions options = new XlsxSaveOptions();
            ExcelFile.Save(destination, options);
        }

        protected void Terminer(string destination)
        {
            // Each enabled flag writes its own file; calling this twice on one instance throws,
            // because Dictionary.Add rejects an existing key.
            if (Parametres.SortieXlsx)
            {
                Sauver(destination);
                FichierParExtension.Add("xlsx",destination);
            }

            if (Parametres.SortieXls)
            {
                FichierParExtension.Add("xls",SauverCommeXls(destination));
            }

            if (Parametres.SortieEnPDF)
            {
                FichierParExtension.Add("pdf",SauverCommePDF(destination));
            }
        }

        protected MemoryStream Terminer(bool commePDF)
        {
            MemoryStream m = new MemoryStream();
            Terminer(m, commePDF);
            // Rewound so the caller reads the saved workbook from its start.
            m.Position = 0;
            return m;
        }

        protected void Terminer(Stream sortie, bool commePDF)
        {
            // Here PDF is decided by the argument, not by Parametres.SortieEnPDF; otherwise xls
            // wins when SortieXls is set, and xlsx is the fallback.
            if (commePDF)
            {
                PdfSaveOptions options = new PdfSaveOptions { SelectionType = SelectionType.EntireFile };
                ExcelFile.Save(sortie, options);
            }

            else if (Parametres.SortieXls)
            {
                XlsSaveOptions options = new XlsSaveOptions();
                ExcelFile.Save(sortie, options);
            }

            else
            {
                XlsxSaveOptions options = new XlsxSaveOptions();
                ExcelFile.Save(sortie, options);
            }
        }

        public static void ColoriserValide(GemBox.Spreadsheet.ExcelCell wsCell)
        {
            // Fills the cell light green with green text.
            wsCell.Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightGreen));
            wsCell.Style.Font.Color = SpreadsheetColor.FromName(ColorName.Green);
        }

        public static void ColoriserInvalide(GemBox.Spreadsheet.ExcelCell wsCell)
        {
            wsCell.Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.LightRed));
            wsCell.Style.Font.Color = SpreadsheetColor.FromName(ColorName.Green);
        }
    }
}
