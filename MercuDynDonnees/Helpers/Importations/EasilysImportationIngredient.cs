/*
 * Reads a worksheet of ingredient rows and copies each row's numeric value from column 4 onto the
 * matching ingredient's Tolerance. Rows whose column 2 does not start with "ING-" are skipped. The
 * rest are looked up by numeric id among ingredients loaded once, and changes are saved in batches
 * inside one transaction.
 */
using GemBox.Spreadsheet;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Modeles.Produit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MercuDynDonnees.Helpers.Importations
{
	public class EasilysImportationIngredient
	{
		public EasilysImportationIngredient()
		{
			
		}

		public bool Importer(string fichier, string nomFeuille, AccesDonnees ad)
		{
			GenerateurExcel.ReglerLicenseGemBox();
            ExcelWorksheet feuilleImport = ExcelFile.Load(fichier).Worksheets[nomFeuille];
			List<Ingredient> ingredients = ad.DomaineMenu.ObtenirIngredients(false, false, true).ToList();
			int enregistrement = 0;
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			using (var tran = ad.ContexteDb.Database.BeginTransaction())
			{
                foreach (var row in feuilleImport.Rows.Skip(1))
				{
					string strIng = row.Cells[2].StringValue;
					// The prefix check runs before parsing, so Substring(4) always strips exactly
					// "ING-"; for example, "ING-42" gives 42.
					if (!strIng.StartsWith("ING-")) continue;
					int idIngredient = Convert.ToInt32(strIng.Substring(4));

					// Single throws when the id is not among the loaded ingredients.
					Ingredient ing = ingredients.Single(x => x.Id == idIngredient);
	                double tolerance = row.Cells[4].DoubleValue;
                    ing.Tolerance = tolerance;
					// Saves on processed rows whose sheet index is a multiple of 200, which keeps
					// pending changes bounded; skipped rows never trigger a save.
					if (row.Index % 200 == 0)
                    	enregistrement += ad.ContexteDb.SaveChanges();
				}
                // Flushes whatever remains after the last batch, before the commit.
                enregistrement += ad.ContexteDb.SaveChanges();
				tran.Commit();
			}
			stopwatch.Stop();
			Console.WriteLine($"{stopwatch.Elapsed.TotalSeconds:F} secondes pour modifier {enregistrement} lignes");
			return true;
		}
	}
}
