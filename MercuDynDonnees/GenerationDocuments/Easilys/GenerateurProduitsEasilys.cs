/*
 * Builds a product export sheet from the "EasilysProduits" template. Tariff proposals for a
 * supplier and family are walked in order: category rows only set a category label, and each
 * priced product becomes one row. GenererExcel fills a single supplier/family pair starting at row
 * 1. GenererEnUnFichier chains every family referenced by every supplier into the same sheet,
 * passing the next free row from one call to the next. Results go to the base class's Terminer,
 * either as a stream or to a destination.
 */
using GemBox.Spreadsheet;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Easilys;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Vues.Mercuriale;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MercuDynDonnees.GenerationDocuments.Easilys
{
    public class GenerateurProduitsEasilys : GenerateurExcel
    {

        public GenerateurProduitsEasilys(Parametres.ParametresCommuns parametres) : base(parametres)
        {
        }

        public MemoryStream GenererDansStream(int fournisseurId, int familleId, DomaineFournisseur domF, string familleNom, string taux)
        {
            GenererExcel(fournisseurId, familleId, domF, familleNom, taux);
            return Terminer(false);
        }

        public void Generer(int fournisseurId, int familleId, DomaineFournisseur domF, string familleNom, string destination, string taux)
        {
            GenererExcel(fournisseurId, familleId, domF, familleNom, taux);
            Terminer(destination);
        }

        private void GenererExcel(
            int fournisseurId,
            int familleId,
            DomaineFournisseur domF,
            string familleNom,
            string taux)
        {
            OuvrirExcel("EasilysProduits");

            List<VueDetailTarif> tarifsMercuriale = domF.ObtenirPropositionTarifsMercuPourFamille(familleId, fournisseurId, taux);
            GenererPourUnFournisseur(fournisseurId, domF, familleNom, tarifsMercuriale, ligne: 1);
        }

        public void GenererEnUnFichier(List<Modeles.Fournisseurs.Fournisseur> fournisseurs, DomaineFournisseur domF, string destination, string taux)
        {
            OuvrirExcel("EasilysProduits");

            var ligne = 1;
            foreach (var fournisseur in fournisseurs)
            {
                foreach (var famille in domF.FamillesReferenceesPar(fournisseur.FournisseurId, true).ToList())
                {
                    List<VueDetailTarif> tarifsMercuriale = domF.ObtenirPropositionTarifsMercuPourFamille(famille.FamilleId, fournisseur.FournisseurId, taux);
                    // Feeding the returned row back in keeps successive blocks contiguous. Each
                    // call also renames the sheet, which is why the final name is set after the
                    // loops.
                    ligne = GenererPourUnFournisseur(fournisseur.FournisseurId, domF, famille.Famille.Nom, tarifsMercuriale, ligne: ligne);
                }
            }

            PremiereFeuille.Name = "Tout les produits";

            Terminer(destination);
        }

        /// <summary>
        /// Returns the row after the last one written. Starting at row 1 with three priced products
        /// it returns 4; with none, it returns the start row unchanged.
        /// </summary>
        private int GenererPourUnFournisseur(int fournisseurId, DomaineFournisseur domF, string familleNom, List<VueDetailTarif> liste, int ligne)
        {
            FournisseurAbstrait fournisseur = domF.ObtenirFournisseur(fournisseurId, false, true);
            // Apostrophes are stripped from the supplier name, and the result is cut to 31
            // characters, the Excel sheet-name limit. For example, family "Epicerie" and supplier
            // "L'Atelier" give "Epicerie-LAtelier".
            string titrePage = (familleNom + "-" + fournisseur.RaisonSociale.Replace("'", "")).Trim();
            if (titrePage.Length > 31)
            {
                titrePage = titrePage.Substring(0, 31);
            }
            PremiereFeuille.Name = titrePage;

            // Products before the first category row are labelled with the family name. After
            // that, each category row replaces the label for the products that follow, so the
            // order of the list matters.
            string categorieNom = familleNom;
            foreach (VueDetailTarif ligneTarif in liste)
            {
                if (ligneTarif.Hierarchie == EHierarchieProduit.Categorie)
                {
                    categorieNom = ligneTarif.DesignationVELTAVIK;
                }
                else if (ligneTarif.Hierarchie == EHierarchieProduit.SousCategorie)
                {
                    continue;
                }
                else
                {
                    // Product rows without a tariff produce no output and do not advance the row.
                    if (!ligneTarif.AUnTarif)
                    {
                        continue;
                    }
                    Ecrire(PremiereFeuille, 0, ligne, ligneTarif.DesignationVELTAVIK);
                    Ecrire(PremiereFeuille, 2, ligne, familleNom);
                    Ecrire(PremiereFeuille, 3, ligne, categorieNom);
                    Ecrire(PremiereFeuille, 5, ligne, ligneTarif.ProduitId);
                    Ecrire(PremiereFeuille, 9, ligne, ligneTarif.UC);
                    Ecrire(PremiereFeuille, 1, ligne, ligneTarif.Marque);
                    Ecrire(PremiereFeuille, 6, ligne, ligneTarif.Reference);
                    Ecrire(PremiereFeuille, 7, ligne, ligneTarif.DesignationFournisseur);
                    Ecrire(PremiereFeuille, 8, ligne, fournisseur.RaisonSociale);
                    Ecrire(PremiereFeuille, 10, ligne, ligneTarif.TextePrixAchat);
                    Ecrire(PremiereFeuille, 11, ligne, $"{ligneTarif.PCB} {ligneTarif.UC}");
                    Ecrire(PremiereFeuille, 12, ligne, $"{ligneTarif.PCB}");
                    Ecrire(PremiereFeuille, 13, ligne, $"{ligneTarif.DateDebut:dd/MM/yyyy}");
                    Ecrire(PremiereFeuille, 14, ligne, $"{ligneTarif.DateFin:dd/MM/yyyy}");
                    // This "product - supplier" key uses the same dash-separated form that
                    // GenerateurMaJProduitEasilys splits to match rows back to tariffs.
                    Ecrire(PremiereFeuille, 15, ligne, $"{ligneTarif.ProduitId} - {fournisseur.FournisseurId}");
                    ligne++;
                }
            }
            return ligne;
        }
    }
}
