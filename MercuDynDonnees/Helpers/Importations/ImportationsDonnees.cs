using GemBox.Spreadsheet;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Produit;
using System.Collections.Generic;
using System.Linq;

namespace MercuDynDonnees.Helpers.Importations
{
    /// <summary>
    /// Lecture des produits d'un fichier fournisseur : feuille active, ligne 0 d'en-têtes, désignation en
    /// colonne 0 et unité de commande en colonne 1 (les colonnes 2 à 5, marque, référence, PCB et cotation,
    /// sont lues par ImportationLocaux.ImporterCotations)
    /// </summary>
    public static class ImportationsDonnees
    {
        public static List<ProduitLocal> ExcelVersProduitsLocaux(ExcelFile fichier, int familleId, int utilisateurId)
        {
            var feuille = fichier.Worksheets.ActiveWorksheet;
            var derniereLigne = feuille.GetUsedCellRange(true).LastRowIndex;

            return feuille.Rows.Where(r => r.Index > 0 && r.Index <= derniereLigne && !string.IsNullOrWhiteSpace(r.Cells[0].StringValue))
                .Select(r => new ProduitLocal(familleId, utilisateurId, EHierarchieProduit.Produit)
                {
                    Designation = r.Cells[0].StringValue,
                    UC = r.Cells[1].StringValue
                })
                .ToList();
        }
    }
}
