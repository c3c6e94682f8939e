/*
 * Exports products into the "ListeGeneraleProduit" Excel template, one row per product, each row
 * labelled with the family, category and sub-category it falls under. The list is either passed in
 * or fetched from DomaineMercuriale for a date and sorted. GenererExcel then walks the list in
 * order, keeping track of the current hierarchy level, and Terminer finishes the workbook to a
 * MemoryStream, a stream or a destination path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Domaines;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurListeGeneraleProduit : GenerateurExcel
    {
        public GenerateurListeGeneraleProduit(ParametresCommuns parametres) : base(parametres)
        {
        }

        public MemoryStream Generer(List<Produit> produits, DomaineMercuriale domMercuriale)
        {
            GenererExcel(produits, domMercuriale);

            return Terminer(false);
        }

        public void Generer(DateTime dateActivite, DomaineMercuriale domMercuriale, Stream outputStream)
        {
            List<Produit> produits = ObtenirProduitsActifs(dateActivite, domMercuriale);
            GenererExcel(produits, domMercuriale);
            // This is the only overload that passes the SortieEnPDF setting to Terminer. The
            // others pass false or only a destination.
            Terminer(outputStream, this.Parametres.SortieEnPDF);
        }

        public MemoryStream Generer(DateTime dateActivite, DomaineMercuriale domMercuriale)
        {
            List<Produit> produits = ObtenirProduitsActifs(dateActivite, domMercuriale);
            GenererExcel(produits, domMercuriale);

            return Terminer(false);
        }

        /// <summary>
        /// Sorting by FamilleId and then Indice keeps each family's rows together and keeps
        /// category and sub-category rows ahead of the products they head, which the carry-over in
        /// GenererExcel relies on. Lists given directly to Generer are used in the order received.
        /// </summary>
        private static List<Produit> ObtenirProduitsActifs(DateTime dateActivite, DomaineMercuriale domMercuriale)
        {
            return domMercuriale.ObtenirListeProduitGlobalEF(true, dateActivite).OrderBy(x => x.FamilleId).ThenBy(x => x.Indice).ToList();
        }

        public void Generer(DateTime dateActivite, DomaineMercuriale domMercuriale, string destination)
        {
            List<Produit> produits = ObtenirProduitsActifs(dateActivite, domMercuriale);
            GenererExcel(produits, domMercuriale);
            Terminer(destination);
        }

        public void Generer(List<Produit> produits, DomaineMercuriale domMercuriale, string destination)
        {
            GenererExcel(produits, domMercuriale);
            Terminer(destination);
        }

        private void GenererExcel(List<Produit> produits, DomaineMercuriale domMercuriale)
        {
            OuvrirExcel("ListeGeneraleProduit");

            string famille = null;
            string categorie = null;
            string sousCategorie = null;

            // GemBox cell indices are zero-based, so data starts on the second row. On an empty
            // list the method returns after the template is opened, so Terminer still outputs it
            // unfilled.
            var numeroLigneExcel = 1;
            if (!produits.Any())
                return;

            // The value -1 means "no family yet", so the first product always triggers a family
            // lookup.
            var familleId = -1;
            // Rows whose family is not returned here are skipped, including their category and
            // sub-category rows. Single throws if a family id appears more than once in this list.
            var familles = domMercuriale.ObtenirFamilles(true, true).ToList();
            var famillesId = familles.Select(x => x.FamilleId).ToList();
            foreach (var produit in produits.Where(x => famillesId.Contains(x.FamilleId)))
            {
                if (produit.FamilleId != familleId)
                {
                    familleId = produit.FamilleId;
                    famille = familles.Single(x => x.FamilleId == familleId).Nom;
                    categorie = null;
                    sousCategorie = null;
                }
                // Category and sub-category carry over to the following products until the next
                // such row, and are reset when the family or the category changes.
                if (produit.Hierarchie == EHierarchieProduit.Categorie)
                {
                    categorie = produit.Designation;
                    sousCategorie = null;
                }
                if (produit.Hierarchie == EHierarchieProduit.SousCategorie)
                    sousCategorie = produit.Designation;
                // Only Produit rows are written, filling columns 0 to 10, and CM-OBLIG is read
                // with bool.FalseString as its default. Trace: Categorie A, Produit p1,
                // SousCategorie B, Produit p2, Categorie C, Produit p3 gives p1 (A, empty), p2 (A,
                // B) and p3 (C, empty).
                if (produit.Hierarchie == EHierarchieProduit.Produit)
                {
                    PremiereFeuille.Cells[numeroLigneExcel, 0].Value = produit.Id;
                    PremiereFeuille.Cells[numeroLigneExcel, 1].Value = produit.Designation;
                    PremiereFeuille.Cells[numeroLigneExcel, 2].Value = produit.UC;
                    PremiereFeuille.Cells[numeroLigneExcel, 3].Value = produit.EstTop;
                    PremiereFeuille.Cells[numeroLigneExcel, 4].Value = produit.DateDebut;
                    PremiereFeuille.Cells[numeroLigneExcel, 5].Value = produit.DateFin;
                    //CM OBLIGATOIRE
                    PremiereFeuille.Cells[numeroLigneExcel, 6].Value = produit.ObtenirDonneeSupplementaire<string>("CM-OBLIG", bool.FalseString);
                    PremiereFeuille.Cells[numeroLigneExcel, 7].Value = produit.TauxTVA;
                    PremiereFeuille.Cells[numeroLigneExcel, 8].Value = famille;
                    PremiereFeuille.Cells[numeroLigneExcel, 9].Value = categorie;
                    PremiereFeuille.Cells[numeroLigneExcel, 10].Value = sousCategorie;
                    numeroLigneExcel++;
                }
            }
        }
    }
}
