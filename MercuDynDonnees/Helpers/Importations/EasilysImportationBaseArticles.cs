/*
 * Reads a worksheet of article rows and writes each row's grammage onto the matching product
 * entity. Before that, it checks the row's tariff id against tariffs exported for the current
 * time. Products are loaded per ingredient and reused while consecutive rows share that ingredient
 * id, so sheets grouped by ingredient avoid repeated queries. The loop runs inside a database
 * transaction, the changes are saved with one SaveChanges call after that block, and the elapsed
 * time and saved count are printed to the console.
 */
using GemBox.Spreadsheet;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace MercuDynDonnees.Helpers.Importations
{
    public class EasilysImportationBaseArticles
    {
        public EasilysImportationBaseArticles()
        {
            
        }

        public bool Importer(string fichier, string nomFeuille, AccesDonnees ad)
        {
            GenerateurExcel.ReglerLicenseGemBox();
            ExcelFile excelFile = ExcelFile.Load(fichier);
            int idingredient = 0;
            ExcelWorksheet feuilleImport = excelFile.Worksheets[nomFeuille];
            List<Produit> prodsF = null;

            // The tariffs valid at the current local time are loaded once and then searched in
            // memory for each row.
            var tarifs = ad.DomaineFournisseur.ObtenirTarifsPourExport(DateTimeOffset.Now.LocalDateTime, null).ToList();

            Stopwatch stopwatch = new Stopwatch();

            stopwatch.Start();
            int enregistrement = 0;
            using (var tran = ad.ContexteDb.Database.BeginTransaction())
            {
                // Skip(1) drops the header row.
                foreach (var row in feuilleImport.Rows.Skip(1))
                {

                    // Column 1 holds a four-character prefix followed by the integer ingredient
                    // id; Substring throws on shorter text, and Convert.ToInt32 throws on a
                    // non-numeric remainder.
                    int idProdIng = Convert.ToInt32(row.Cells[1].StringValue.Substring(4));
                    // The product id is the part of column 5 before the first dash; if there is no
                    // dash, the whole cell is used.
                    string idProduit = row.Cells[5].StringValue.Split('-')[0];

                    string idTN = row.Cells[21].StringValue;

                    var infos = Tarif.DecoupeId(idTN);

                    // The split id is used as supplier (Item1), product (Item2) and start date
                    // (Item3); SingleOrDefault throws if two loaded tariffs share all three.
                    var t = tarifs.SingleOrDefault(x =>
                        x.ProduitId == infos.Item2 &&
                        x.FournisseurId == infos.Item1 &&
                        x.DateDebut == infos.Item3);

                    if(t == null)
                    {
                        // With no current tariff, the latest tariff for that supplier and product
                        // decides. First throws if none exists, and an end date already past
                        // rejects the row unless the product id starts with "FEL". A null end date
                        // never throws, because the lifted comparison is false.
                        var te = ad.ContexteDb.Tarifs.Where(x => x.FournisseurId == infos.Item1 && x.ProduitId == infos.Item2).OrderByDescending(x => x.DateDebut)
                            .First().DateFin;
                        DateTimeOffset? dateFinTarif = te;

                        if (dateFinTarif < DateTimeOffset.Now && !infos.Item2.StartsWith("FEL"))
                        {
                            throw new Exception("tarif inexistant "+ row.Index.ToString());
                        }
                    }

                    // idingredient starts at 0, so the first row with a non-zero id loads its
                    // products.
                    if (idingredient != idProdIng)
                    {
                        idingredient = idProdIng;
                        prodsF = ad.DomaineMercuriale.ObtenirProduitsParIngredient(idProdIng, true).ToList(); ;
                    }

                    // Single throws if the product is missing from that ingredient's list or
                    // appears twice.
                    Produit prodf = prodsF.Single(x => x.Id == idProduit);

                    // The comma is turned into a dot before parsing with the invariant culture, so
                    // either separator is accepted whatever the thread culture.
                    decimal grammage = Convert.ToDecimal(row.Cells[16].StringValue.Replace(",", "."), CultureInfo.InvariantCulture);

                    prodf.Grammage = grammage;
                }
                tran.Commit();
            }
            // The reported count is the number of rows written by this single SaveChanges call.
            enregistrement += ad.ContexteDb.SaveChanges();
            stopwatch.Stop();
            Console.WriteLine($"{stopwatch.Elapsed.TotalSeconds:F} secondes pour modifier {enregistrement} lignes");
            return true;
        }
    }
}
