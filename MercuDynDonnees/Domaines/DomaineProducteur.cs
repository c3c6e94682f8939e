/*
 * Imports local producers from the first worksheet of an .xls or .xlsx workbook. It checks a fixed
 * header row, then reads one producer per row until the first empty name cell. Each producer is
 * linked to active supplier depots found by name, and all rows are saved with a single
 * SaveChanges. It returns false when a header does not match. It throws on any other file
 * extension or on an unknown depot.
 */
using IxneRo.Exceptions.Metier;
using IxneRo.Interface;
using GemBox.Spreadsheet;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Producteurs;
using MercuDynDonnees.Repositories;
using System;
using System.Data.Entity;
using System.Linq;

namespace MercuDynDonnees.Domaines
{
    public class DomaineProducteur : Domaine
    {
        #region Constructeur
        public DomaineProducteur(MercuDynContexte contexteDb, IIdentityService identiteService) : base(contexteDb, identiteService)
        {
        }
        #endregion

        #region Public

        public bool ImporterProducteursLocaux(System.IO.Stream str)
        {
            // The extension is read from the file name, so the stream must be a FileStream, or the
            // cast throws. ToLower lets ".XLSX" pass.
            var tExtension = System.IO.Path.GetExtension(((System.IO.FileStream)str).Name).ToLower();
            ExcelFile tFichier = null;
            if (tExtension == ".xlsx")
                tFichier = ExcelFile.Load(str, new XlsxLoadOptions());
            else if (tExtension == ".xls")
                tFichier = ExcelFile.Load(str, new XlsLoadOptions());
            else
                throw new ErreurMetierException("Type de fichier invalide");

            var tEs = tFichier.Worksheets.First();

            // GemBox cell indexes are zero-based, so the headers are read from the third row,
            // columns B to J, and column A is not read.
            var tL = 2;
            if (tEs.Cells[tL, 1].StringValue != "Nom") return false;
            if (tEs.Cells[tL, 2].StringValue != "Adresse") return false;
            if (tEs.Cells[tL, 3].StringValue != "CP") return false;
            if (tEs.Cells[tL, 4].StringValue != "Ville") return false;
            if (tEs.Cells[tL, 5].StringValue != "Dépôt(s)") return false;
            if (tEs.Cells[tL, 6].StringValue != "Famille") return false;
            if (tEs.Cells[tL, 7].StringValue != "Référence Produit") return false;
            if (tEs.Cells[tL, 8].StringValue != "Désignation Produit") return false;
            if (tEs.Cells[tL, 9].StringValue != "Catégorie BIO") return false;

            var tDepots = ContexteDb.DepotFournisseurs
                    .Where(x => x.Actif)
                    .ToList();
            // The pre-increment moves to the row below the header before each read, and the loop
            // ends at the first row whose name cell is empty.
            while (tEs.Cells[++tL, 1].Value != null)
            {
                var tProducteur = new ProducteurLocal();

                tProducteur.RaisonSociale = tEs.Cells[tL, 1].StringValue;
                tProducteur.Adresse = tEs.Cells[tL, 2].StringValue;
                tProducteur.CodePostal = tEs.Cells[tL, 3].StringValue;
                tProducteur.Ville = tEs.Cells[tL, 4].StringValue;
                // A cell such as "Dépôt A, Dépôt B" gives two trimmed names, and each must match
                // exactly the name of an active depot.
                var tDepotsDeLImport = tEs.Cells[tL, 5].StringValue.Split(',').Select(x => x.Trim()).ToArray();
                for (int i = 0; i < tDepotsDeLImport.Length; i++)
                {
                    var tD = tDepotsDeLImport[i];

                    // SingleOrDefault also throws if two active depots share the same name.
                    var tDepot = tDepots.SingleOrDefault(x => x.RaisonSociale == tD);
                    // The throw happens before SaveChanges, so none of the producers from this
                    // file are saved.
                    if (tDepot == null)
                        throw new ErreurMetierException("Dépôt " + tD + " introuvable en base de données");

                    tProducteur.DepotsFournisseurs.Add(new ProducteurFournitDepot(tDepot.DepotFournisseurId));
                }

                ContexteDb.ProducteursLocaux.Add(tProducteur);
            }

            // One save writes every producer and its depot links together.
            ContexteDb.SaveChanges();

            return true;
        }
        #endregion 
    }
}
