using System.Collections.Generic;
using System.IO;
using System.Linq;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.GenerationDocuments.Easilys
{
    /// <summary>
    /// Export des articles Easilys dans un fichier Excel
    /// </summary>
    [System.Obsolete]
    public class GenerateurEasilysArticles : GenerateurExcel
    {
        /// <summary>
        /// LIGNE_DEBUT is a one-based row used with letter addresses; zero-based writes use ligne-1
        /// to land on the same row.
        /// </summary>
        private const int LIGNE_DEBUT = 2;

        /// <summary>
        /// Gérer la génération des matrices avec des fichiers Eailys
        /// </summary>
        public GenerateurEasilysArticles(ParametresCommuns parametres)
            : base(parametres)
        {

        }

        public int NbLignesEcrites { get; set; }

        #region Plein de méthodes pour exporter (stream, string, ou direct à destination)

        public MemoryStream Generer(List<Produit> produits, System.DateTime dateExport, string mercu,
            DomaineFournisseur domFournisseur)
        {
            GenererExcel(produits, dateExport, mercu, domFournisseur);

            // false means the stream is never PDF.
            return Terminer(false);//Pas de génération PDF pour easilys
        }

        /// <summary>
        /// Génère le document Excel avec les matrices demandées
        /// </summary>
        public void Generer(List<Produit> produits, System.DateTime dateExport, string mercu, DomaineFournisseur domFournisseur,string destination)
        {
            GenererExcel(produits, dateExport, mercu, domFournisseur);

            //Save the Excel file.
            Terminer(destination);
        }

        #endregion

        #region Par conception seul la partie EXCEL de ce composant, et pas de Data Base doit être présent ici

        /// <summary>
        /// Génère le document Excel avec les matrices demandées
        /// </summary>
        private void GenererExcel(List<Produit> produits, System.DateTime dateExport, string mercu, DomaineFournisseur domFournisseur)
        {
            OuvrirExcel("Easilys.EasilysMatriceArticles");

            int i = LIGNE_DEBUT;
            var prds = produits
                .Where(x => x.Hierarchie == EHierarchieProduit.Produit)
                .OrderBy(x => x.FamilleId)
                .ThenBy(x => x.Indice)
                .ToList();


            // Products without an ingredient are dropped here, so the check just below never finds
            // any.
            var lstProduits = prds.Where(x => x.Ingredient != null).ToList();
            if (lstProduits.Any(x => x.Ingredient == null))
            {
                throw new System.ArgumentNullException("Ingredient", "L'export easily demande que les ingrédients soient inclus avec les produits");
            }

            if (lstProduits.Any(x => x.Famille == null))
            {
                throw new System.ArgumentNullException("Famille", "L'export easily demande que les familles soient incluses avec les produits");
            }

            var tarifsFournisseurs = domFournisseur.ObtenirTarifsPourExport(dateExport, mercu);

            #region Produit

            NbLignesEcrites = 0;

            // NbLignesEcrites counts one per row written, including each tarif row.
            foreach (var produit in lstProduits)
            {
                var strDesignation = produit.ObtenirDonneeSupplementaire("E-DESIGNATION", produit.Designation);
                // Ingredients whose name starts with "En traitement" are left out of the export.
                if (!produit.Ingredient.Nom.StartsWith("En traitement"))
                {
                    var tarifProduits = tarifsFournisseurs.Where(x => x.ProduitId == produit.Id).OrderBy(x => x.FournisseurId).ToList();

                        if (!tarifProduits.Any())
                    {
                        EcrirePartieIngredient(i, produit);
                        i++;
                    }
                    else //Le produit a une catalogue de prix, il faut les exporter au cas ou étiquette auto (une ligne par tarif, pas par catalogue de prix)
                    {
                        // One row per supplier tarif, ordered by supplier id; the ingredient
                        // columns are repeated on each row.
                        foreach (var tarif in tarifProduits)
                        {
                            EcrirePartieIngredient(i, produit);

                            // Écrire les informations sur le tarif de l'ingrédient
                            EcrireCell(PremiereFeuille, "C" + i, strDesignation + " " + tarif.Fournisseur.NomCourt); //Designation ?? nom fournisseur : On met aussi le nom du fournisseur pour qu'ils trouve plus facilement !
                            string id = tarif.IdGenere;
                            // Column 1 at row i-1 is the same sheet row as the letter addresses at
                            // i.
                            Ecrire(PremiereFeuille, 1, i - 1, id);
                            EcrireCell(PremiereFeuille, "R" + i, id);

                            EcrireCell(PremiereFeuille, "S" + i, tarif.Id);
                            EcrireCell(PremiereFeuille, "T" + i, tarif.Reference);
                            EcrireCell(PremiereFeuille, "F" + i, tarif.Marque);
                            EcrireCell(PremiereFeuille, "U" + i, tarif.Designation ?? strDesignation); //Maintenant on met la designation du tarif comme prioritaire
                            EcrireCell(PremiereFeuille, "AH" + i, $"F-{tarif.FournisseurId}"); //Id fournisseur nécessaire pour l'export
                            EcrireCell(PremiereFeuille, "W" + i, tarif.PrixAchat); //Prix catalogue
                            EcrireCell(PremiereFeuille, "X" + i, tarif.UniteCommandeEasilys());//Unité de commande
                            EcrireCell(PremiereFeuille, "Z" + i, tarif.PCB); //Quantité carton
                            EcrireCell(PremiereFeuille, "AB" + i, tarif.PCB); //Quantité minimale de commande
                            EcrireCell(PremiereFeuille, "AA" + i, tarif.RepartitionUpParUc); //Pourcetage découpe
                            // Throws when DateDebut or DateFin is null.
                            EcrireCell(PremiereFeuille, "AF" + i, tarif.DateDebut.Value.ToString("yyyy-MM-dd")); //Date duvut validité tarif
                            EcrireCell(PremiereFeuille, "AG" + i, tarif.DateFin.Value.ToString("yyyy-MM-dd")); //Date fin validité tarif
                            i++;
                        }
                    }
                }
            }

            #endregion Produit
        }

        private void EcrirePartieIngredient(int ligne, Produit produit)
        {
            var wsFeuilleArticles = PremiereFeuille;

            // With ligne=2, the zero-based row 1 matches "J2".
            Ecrire(wsFeuilleArticles, 0, ligne - 1, $"ING-{produit.IngredientId}"); //Id produit inconnu
            EcrireCell(PremiereFeuille, "J" + ligne, produit.Famille.IdExterneEasilys); // Famille produit
            EcrireCell(PremiereFeuille, "M" + ligne, 1); //TVA constante engagée
            EcrireCell(PremiereFeuille, "N" + ligne, produit.Grammage); //Grammage
            EcrireCell(PremiereFeuille, "P" + ligne, produit.TauxTVA); //TVA

            var donneesSup = produit.DonneesSupplementairesJSon;
            string strSousFamille;
            // Each value is written only when its key is present.
            if (donneesSup.TryGetValue("E-FAMILLE", out strSousFamille))
            {
                EcrireCell(PremiereFeuille, "H" + ligne, strSousFamille);
            }
            if (donneesSup.TryGetValue("E-SFAMILLE", out strSousFamille))
            {
                EcrireCell(PremiereFeuille, "I" + ligne, donneesSup["E-SFAMILLE"]);
            }

            EcrireCell(PremiereFeuille, "O" + ligne, produit.Famille.ZoneStockage); //Zonne stockage
            var strUc = produit.UC;
            EcrireCell(PremiereFeuille, "V" + ligne, strUc); //Unité de gestion
            EcrireCell(PremiereFeuille, "Y" + ligne, strUc); //Unité de conso

            string p;//par defaut pièce
            // Only the exact strings "Kg" and "Litre" give "f"; any other unit, including case
            // variants, gives "t".
            if (strUc == "Kg"||strUc=="Litre")
            {
                p = "f";
            }
            else //autre (NA, autre, pièce)
            {
                p = "t";
            }

            EcrireCell(PremiereFeuille, "AC" + ligne, p);

            NbLignesEcrites++;
        }

        #endregion
    }
}
