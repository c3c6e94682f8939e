/*
 * Produces the spreadsheet and zip exports for mercuriale tariffs. ListeProduitParFamille fills a
 * workbook's active sheet with one row per product, styled by hierarchy level, then trims columns.
 * ExportDemandeCotations and ExportBpuVierge build GemBox workbooks through
 * GenerateurDemandeCotations: one per family for the blank schedule, or one per family or range
 * and per supplier for cotations. They gather these in a DotNetZip archive saved under App_Data,
 * copy that file into memory and delete it. ExportFichesTechniques zips locally stored technical
 * sheets that match active tariff references and returns a path rather than the content.
 */
using GemBox.Spreadsheet;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Modeles.Produit;
using IxneRo.Helpers;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Interfaces;

namespace MercuDynDonnees.Helpers
{
    /// <summary>
    /// Méthodes pour les exports du commun MercurialeTarifs
    /// </summary>
    public static class ExportTarifs
    {


        /// <summary>
        /// Writes from row index 2 downward and leaves rows 0 and 1 unchanged. Column 0 always gets
        /// the product Id. A row whose level is none of the three tested values gets only its Id,
        /// plus column 10 for ClicMarche. The workbook passed in is modified and then returned.
        /// </summary>
        public static ExcelFile ListeProduitParFamille(List<Produit> produits, ExcelFile ef, String famille, bool sansColTarif, bool pourClicMarche)
        {
            ExcelWorksheet sheet = ef.Worksheets.ActiveWorksheet;

            sheet.Name = famille;
            int i = 2;
            foreach (var produit in produits)
            {
                var categorie = produit.Hierarchie;
                sheet.Cells[i, 0].Value = produit.Id;

                if (categorie.Equals(MercuDynDonnees.Modeles.Enums.EHierarchieProduit.Categorie))
                {
                    sheet.Cells[i, 1].Value = "* " + produit.Designation;
                    sheet.Cells[i, 1].Style.Font.Color = SpreadsheetColor.FromName((ColorName)65);
                    sheet.Cells[i, 1].Style.Font.Weight = ExcelFont.BoldWeight;
                    sheet.Cells[i, 1].Style.Font.UnderlineStyle = UnderlineStyle.Single;
                }

                if (categorie.Equals(MercuDynDonnees.Modeles.Enums.EHierarchieProduit.SousCategorie))
                {
                    sheet.Cells[i, 1].Value = "** " + produit.Designation;
                    sheet.Cells[i, 1].Style.Font.Color = SpreadsheetColor.FromName((ColorName)69);
                    sheet.Cells[i, 1].Style.Font.Weight = ExcelFont.BoldWeight;
                    sheet.Cells[i, 1].Style.HorizontalAlignment = (HorizontalAlignmentStyle)3;


                }

                if (categorie.Equals(MercuDynDonnees.Modeles.Enums.EHierarchieProduit.Produit))
                {
                    // The borders span columns 0 to 12 of the row, and they are set before any of
                    // the column removals below.
                    sheet.Cells.GetSubrangeAbsolute(i, 0, i, 12).Style.Borders.SetBorders(MultipleBorders.Outside | MultipleBorders.TopBottom, SpreadsheetColor.FromArgb(0, 0, 0), (LineStyle)7);
                    sheet.Cells[i, 1].Value = produit.Designation;
                    sheet.Cells[i, 2].Value = produit.UC;
                    sheet.Cells[i, 11].Value = produit.TauxTVA;
                }

                if (pourClicMarche)
                {
                    // Falls back to "False" when the product has no CM-OBLIG value.
                    sheet.Cells[i, 10].Value = produit.ObtenirDonneeSupplementaire("CM-OBLIG", bool.FalseString);
                }
                i++;
            }

            if (!pourClicMarche)
            {
                // This must run before the tariff removal, because the later loop targets indices
                // 9 to 3, which removing 10 first leaves in place. Without ClicMarche, the VAT
                // rate written at index 11 moves to 10 here.
                sheet.Columns.Remove(10);
            }
            if (sansColTarif)
            {
                sheet.Columns[0].Hidden = false;
                // Removing from the highest index down keeps the indices still to be removed from
                // shifting. Trace with ClicMarche off: columns 3 to 9 are removed and the VAT rate
                // goes from 11 to 10 to 3. With ClicMarche on, CM-OBLIG ends at index 3 and VAT at
                // 4. Column 0 is explicitly unhidden only in this branch.
                for (int j = 9; j >= 3; j--)
                {
                    sheet.Columns.Remove(j);
                }
            }
            sheet.Protected = true;
            return ef;
        }

        /// <summary>
        /// The zip is written to disk, copied into the returned MemoryStream, and the file is then
        /// deleted. After CopyTo the stream's Position is at its end, so a caller must rewind it
        /// before reading.
        /// </summary>
        public static MemoryStream ExportDemandeCotations(DomaineMercuriale domaineMercuriale, DomaineFournisseur domaineFournisseur, DateTime dateExport, int fournisseurId, string dateFormatee, bool gammeSeparee, string cheminFichesTechniques, bool afficherPrixRhabilles = false)
        {
            var dossierAppData = HostingEnvironment.MapPath(@"~/App_Data/");
            // A value of -1 selects every supplier and every active family. Any other value limits
            // both the families and the suppliers to that one supplier.
            bool pourTousLesFournisseurs = fournisseurId == -1;

            //gem box doit être initializer avant l'utilisation de n'importe quelle méthode ou object de sa dll
            GenerateurExcel.ReglerLicenseGemBox();

            var familles = pourTousLesFournisseurs
                ? domaineMercuriale.ObtenirFamilles(true, true).ToList()
                : domaineFournisseur.FamillesReferenceesPar(fournisseurId, true).Select(x => x.Famille).ToList();

            Dictionary<MercuDynDonnees.Modeles.Familles.FamilleOuGamme, MercuDynDonnees.Vues.Mercuriale.VueMercuriale> mercurialeParFamOuGamme = new Dictionary<MercuDynDonnees.Modeles.Familles.FamilleOuGamme, MercuDynDonnees.Vues.Mercuriale.VueMercuriale>();
            var parametreColonne = new ParametreCreationMercuriale(ParametreCreationMercuriale.EnumColonnes.Base, MercuDynDonnees.Modeles.Enums.TypeFournisseur.Standard);

            foreach (var fam in familles)
            {
                FamilleOuGamme familleOuGamme = new FamilleOuGamme(fam);
                var mercurial = domaineMercuriale.ObtenirMercurialeDate(
                    familleOuGamme, null, null,
                    dateFormatee, parametreColonne);
                mercurialeParFamOuGamme.Add(familleOuGamme, mercurial);
            }
            //ajout des produits des gammes
            var produitListeComplete = new List<string>();
            var gammes = gammeSeparee ? domaineMercuriale.ObtenirGammes(true).Where(x => x.Actif).ToList() : new List<Gamme>();
            foreach (var gam in gammes)
            {
                FamilleOuGamme gamme = new FamilleOuGamme(gam);
                var mercurial = domaineMercuriale.ObtenirMercurialeDate(
                    gamme, null, null,
                    dateFormatee, parametreColonne);
                mercurialeParFamOuGamme.Add(gamme, mercurial);
                foreach (var ligne in mercurial.LigneProduits)
                {
                    var id = MercurialeHelper.ObtenirProduitId(ligne);
                    if (!produitListeComplete.Contains(id))
                    {
                        produitListeComplete.Add(id);
                    }
                }
            }

            string demandCotationPath;
            using (ZipFile zip = new ZipFile())
            {
                foreach (var fam in mercurialeParFamOuGamme)
                {
                    // Takes the suppliers listed in this mercuriale. An entry with no matching
                    // supplier produces no file.
                    var clients = pourTousLesFournisseurs
                        ? fam.Value.ObjetsFournisseurs
                        : fam.Value.ObjetsFournisseurs.Where(x => x.FournisseurId == fournisseurId).ToList();

                    // One parameter set is shared by all suppliers of this family or range. Rates
                    // are fetched only when rhabillé prices are requested and at least one
                    // supplier exists.
                    ParametresBPU param = new ParametresBPU(cheminFichesTechniques);
                    param.AjouterColonnesPrixRhabilles = afficherPrixRhabilles;
                    //prix rhabills
                    if (afficherPrixRhabilles && clients.Any())
                    {
                        param.TauxParMercuriale = domaineFournisseur.ObtenirTauxParFournisseurs(clients.Select(x => x.FournisseurId).ToList());
                    }

                    foreach (var client in clients)
                    {
                        GenerateurDemandeCotations generateur = new GenerateurDemandeCotations(param);

                        // Range exports look up tariffs across all exported family ids. Family
                        // exports use the family id plus the collected range product list.
                        var produits = fam.Key.EstGamme
                            ? domaineFournisseur.ObtenirTarifsPourProduits(client.FournisseurId, fam.Value, familles.Select(x => x.FamilleId).ToList())
                            : domaineFournisseur.ObtenirTarifsPourMercuriale(fam.Key.Id, client.FournisseurId, fam.Value, produitListeComplete);

                        var propositions = fam.Key.EstGamme ? domaineFournisseur.ObtenirPropositionsPourGamme(client.FournisseurId, true, fam.Key.Id, true).ToList() : domaineFournisseur.ObtenirPropositionsPour(client.FournisseurId, true, fam.Key.Id).ToList();

                        var produitCommentaire = domaineMercuriale.ObtenirProduits(produits.Select(x => x.Key).ToList(), true).ToList();

                        var result = generateur.Generer((MercuDynDonnees.Modeles.Familles.ICommunFamilleGamme)fam.Key, produits, client.RaisonSociale, domaineFournisseur.ObtenirFichesTechniquesPour(client.FournisseurId, true).ToList(), propositions, dateExport, produitCommentaire);
                        // The name joins the supplier, the entry name and the export date as
                        // dd-MM-yyyy with underscores, and invalid file-name characters are
                        // replaced by an underscore.
                        var fileName = FileSystemHelper.RendreNomFichierValide(client.RaisonSociale + "_" + fam.Key.Nom + "_" + dateExport.ToString("dd-MM-yyyy"), "_") + ".xlsx";
                        zip.AddEntry(fileName, result.ToArray());
                    }
                }

                // The archive is saved to App_Data only so it can be read back below.
                // ExportBpuVierge builds the same path for its own archive.
                demandCotationPath = dossierAppData + dateExport.ToString("dd-MM-yyyy") + "_DemandeCotations.zip";
                zip.Save(demandCotationPath);
            }


            var stream = new MemoryStream();

            using (var fileStream = File.OpenRead(demandCotationPath))
            {
                fileStream.CopyTo(stream);
            }

            File.Delete(demandCotationPath);
            return stream;
        }

        /// <summary>
        /// For each active family, passes only products that are active and whose validity range
        /// includes dateExport (both bounds inclusive), ordered by Indice. No supplier, tariff,
        /// technical-sheet or proposal data is given. The returned stream is positioned at its end,
        /// as with ExportDemandeCotations.
        /// </summary>
        public static MemoryStream ExportBpuVierge(DateTime dateExport, DomaineMercuriale domaineMercuriale)
        {
            var dossierAppData = HostingEnvironment.MapPath(@"~/App_Data/");

            var familles = domaineMercuriale.ObtenirFamilles(true, true).ToList();
            var produitsValideAMaDate = domaineMercuriale.ObtenirProduits(null, true).Where(x => x.Actif && x.DateDebut <= dateExport && x.DateFin >= dateExport).ToList();

            var demandCotationPath = dossierAppData + dateExport.ToString("dd-MM-yyyy") + "_DemandeCotations.zip";

            using (ZipFile zip = new ZipFile())
            {
                foreach (var famille in familles)
                {
                    ParametresBPU param = new ParametresBPU();

                    var produits = produitsValideAMaDate.Where(x => x.FamilleId == famille.FamilleId).OrderBy(x => x.Indice).ToList();

                    GenerateurDemandeCotations generateur = new GenerateurDemandeCotations(param);
                    var result = generateur.Generer(famille, null, null, null, null,
                        dateExport, produits);

                    var fileName = FileSystemHelper.RendreNomFichierValide(famille.Nom + "_" + dateExport.ToString("dd-MM-yyyy"), "_") + ".xlsx";
                    zip.AddEntry(fileName, result.ToArray());
                }

                zip.Save(demandCotationPath);
            }

            var stream = new MemoryStream();

            using (var fileStream = File.OpenRead(demandCotationPath))
            {
                fileStream.CopyTo(stream);
            }

            File.Delete(demandCotationPath);
            return stream;
        }

        /// <summary>
        /// Returns cheminFT followed by yyyyMMdd_FichesTechniques.zip, while the archive itself is
        /// saved under ~/ft/. A null or empty exclusion list keeps every supplier that
        /// ObtenirFournisseurs returns.
        /// </summary>
        public static string ExportFichesTechniques(DomaineFournisseur domaineFournisseur, DateTime dateExport, List<int> fournisseursExclus, string cheminFT)
        {
            var dossierAppData = HostingEnvironment.MapPath(@"~/ft/");
            var referencesActives = domaineFournisseur.ObtenirTarifsPourExport(dateExport, null, true).Select(x => new { x.FournisseurId, x.Reference });
            var fournisseurs = domaineFournisseur.ObtenirFournisseurs(false, true, true, true);

            if (fournisseursExclus?.Any() == true)
            {
                fournisseurs = fournisseurs.Where(x => !fournisseursExclus.Contains(x.FournisseurId));
            }

            string fileName = dateExport.ToString("yyyyMMdd") + "_FichesTechniques.zip";
            var fluxOuverts = new List<FileStream>();

            using (ZipFile zip = new ZipFile())
            {
                foreach (var fournisseur in fournisseurs)
                {
                    var fichesTechniquesFournisseur = domaineFournisseur.ObtenirFichesTechniquesPour(fournisseur.FournisseurId, true);

                    // A sheet is kept only when one of its own supplier's tariffs on dateExport
                    // carries the same Reference.
                    foreach (var fichesTechnique in fichesTechniquesFournisseur.Where(x => referencesActives.Any(y => y.FournisseurId == fournisseur.FournisseurId && y.Reference == x.Reference)
                            //condittion pour eviter les fiches techniques hebergé sur un serveur (https par exemple)
                            && !x.Chemin.StartsWith("http")))
                    {
                        FileStream stream = null;

                        try
                        {
                            stream = File.OpenRead(fichesTechnique.Chemin);
                        }
                        catch (Exception)
                        {
                            // A file that cannot be opened is skipped without error, so the
                            // archive may hold fewer sheets than were selected.
                            continue;
                        }

                        // Streams stay open until Save because DotNetZip reads stream entries only
                        // when the archive is written. The finally block closes them even if Save
                        // fails.
                        fluxOuverts.Add(stream);
                        // Each supplier's sheets go into one folder named after its short name.
                        zip.AddEntry(Path.Combine(fournisseur.NomCourt, Path.GetFileName(fichesTechnique.Chemin)), stream);
                    }
                }

                try
                {
                    zip.Save(dossierAppData + fileName);
                }
                finally
                {
                    fluxOuverts.ForEach(x => x.Dispose());
                }
            }

            return cheminFT + fileName;
        }
    }
}
