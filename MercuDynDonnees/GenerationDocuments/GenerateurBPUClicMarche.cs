/*
 * Builds a "BPU" price-schedule workbook for the ClicMarché format from the "BPUClicMarche"
 * template. Each product row comes from a dictionary entry pairing a product with an optional
 * tariff. The two public Generer overloads both fill the sheet through GenererExcel, then return
 * it as a stream or write it to a destination. GenererPourFournisseur reuses the stream overload
 * once per product family referenced by a supplier, and packs every resulting workbook into a
 * single zip held in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GemBox.Spreadsheet;
using Ionic.Zip;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Vues.Mercuriale;
using IxneRo.Helpers;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurBPUClicMarche : GenerateurExcel
    {
        public GenerateurBPUClicMarche(ParametresBPU parametres) : base(parametres)
        {

        }

        public MemoryStream Generer(
            string titre,
            Dictionary<string, Tuple<ProduitMinimum, Tarif>> donnees,
            string raisonSociale,
            List<ProduitFicheTech> fichesTechniques,
            string dateExport,
            List<Produit> produits)
        {
            // The returned stream comes from Terminer, so the workbook must be fully written by
            // GenererExcel before this call.
            GenererExcel(titre, donnees, raisonSociale, fichesTechniques, dateExport, produits);
            return Terminer(false);
        }

        public void Generer(string destination,
            string titre,
            Dictionary<string, Tuple<ProduitMinimum, Tarif>> donnees,
            string raisonSociale,
            List<ProduitFicheTech> fichesTechniques,
            string dateExport,
            List<Produit> produits)
        {
            // The file-per-extension collection is emptied before filling, so an earlier
            // generation on the same instance leaves nothing in what Terminer writes to the
            // destination.
            FichierParExtension.Clear();
            GenererExcel(titre, donnees, raisonSociale, fichesTechniques, dateExport, produits);
            Terminer(destination);
        }

        private void GenererExcel(string titre,
            Dictionary<string, Tuple<ProduitMinimum, Tarif>> donnees,
            string raisonSociale,
            List<ProduitFicheTech> fichesTechniques,
            string dateExport,
            List<Produit> produits)
        {
            OuvrirExcel("BPUClicMarche");
            // Data rows start at zero-based row index 2, below the template's header rows, and
            // advance by one per dictionary entry in enumeration order.
            var ligne = 2;
            PremiereFeuille.Name = titre;
            ChangerTitreDocument(raisonSociale + " " + titre + " " + dateExport);
            // Writes the company name at column 3 of row 0, using the same column-then-row
            // argument order as the per-product writes below.
            Ecrire(PremiereFeuille, 3, 0, raisonSociale);
            foreach (var keyValuePair in donnees)
            {
                var produitFiltre = keyValuePair.Value.Item1;
                // Every level other than a plain product, such as a category or subcategory
                // heading, is set in bold (weight 700), so the hierarchy shows in the sheet.
                if (produitFiltre.Hierarchie != EHierarchieProduit.Produit)
                {
                    PremiereFeuille.Rows[ligne].Style.Font.Weight = 700;
                }
                if (produitFiltre.Hierarchie == EHierarchieProduit.Categorie)
                {
                    PremiereFeuille.Cells[ligne, 1].Style.Font.Color = SpreadsheetColor.FromName(ColorName.Black);
                }
                if (produitFiltre.Hierarchie == EHierarchieProduit.SousCategorie)
                {
                    PremiereFeuille.Cells[ligne, 1].Style.Font.Color = SpreadsheetColor.FromName(ColorName.Gray);
                }

                Ecrire(PremiereFeuille, 0, ligne, produitFiltre.Id);
                Ecrire(PremiereFeuille, 1, ligne, produitFiltre.Designation);
                Ecrire(PremiereFeuille, 2, ligne, produitFiltre.UC);
                var tarif = keyValuePair.Value.Item2;
                // A row without a tariff keeps only id, designation and UC; the tariff columns,
                // the spec sheet link, VAT and the mandatory flag are all left blank. Column 7 is
                // never written in either case.
                if (tarif != null)
                {
                    Ecrire(PremiereFeuille, 3, ligne, tarif.Marque);
                    Ecrire(PremiereFeuille, 4, ligne, tarif.Reference);
                    Ecrire(PremiereFeuille, 5, ligne, tarif.PCB);
                    Ecrire(PremiereFeuille, 6, ligne, tarif.PrixAchat);
                    Ecrire(PremiereFeuille, 8, ligne, tarif.Designation);
                    if (fichesTechniques != null)
                    {
                        // A spec sheet is matched on both supplier id and supplier reference;
                        // SingleOrDefault throws if two sheets share that pair.
                        var fiche = fichesTechniques.SingleOrDefault(x => x.FournisseurId == tarif.FournisseurId && x.Reference == tarif.Reference);
                        if (fiche != null)
                        {
                            // The link is built from the spec-sheet base path in the BPU
                            // parameters given to the constructor.
                            Ecrire(PremiereFeuille, 9, ligne, fiche.CheminWeb(((ParametresBPU)Parametres).CheminFichesTechniques));
                        }
                    }

                    Ecrire(PremiereFeuille, 10, ligne, produitFiltre.TauxTVA);
                    // The full product is needed only for its extra data; a product id absent from
                    // the list leaves column 11 empty.
                    var produitInit = produits.SingleOrDefault(x => x.Id == produitFiltre.Id);
                    if (produitInit != null)
                    {
                        // The "CM-OBLIG" extra value is read as a bool, defaulting to false, and
                        // written as "OUI" or "NON".
                        Ecrire(PremiereFeuille, 11, ligne, produitInit.ObtenirDonneeSupplementaire<bool>("CM-OBLIG", false) ? "OUI" : "NON");
                    }
                }
                ligne++;
            }
        }

        /// <summary>
        /// Returns a zip stream with one .xlsx per family the supplier is referenced in. Spec
        /// sheets are fetched once and shared across all families.
        /// </summary>
        public static MemoryStream GenererPourFournisseur(FournisseurAbstrait four, string dateFormatee, AccesDonnees ad, string baseUrlFicheTechnique)
        {
            var familles = ad.DomaineFournisseur.FamillesReferenceesPar(four.FournisseurId, true).ToList();
            var param = new ParametreCreationMercuriale(ParametreCreationMercuriale.EnumColonnes.Base, TypeFournisseur.Standard);
            var ms = new MemoryStream();
            var fiches = ad.DomaineFournisseur.ObtenirFichesTechniquesPour(four.FournisseurId, true);
            using (var zip = new ZipFile())
            {
                foreach (var famille in familles)
                {
                    // A new generator is created for each family, so each workbook is built on its
                    // own instance with the given spec-sheet base URL.
                    var g = new GenerateurBPUClicMarche(new ParametresBPU(baseUrlFicheTechnique));
                    var vueMercuriale = ad.DomaineMercuriale.ObtenirMercurialeDate(new FamilleOuGamme(famille), null, null, dateFormatee, param);
                    // The tariff dictionary is keyed by product id, so its keys drive which full
                    // products are loaded next.
                    var tarifs = ad.DomaineFournisseur.ObtenirTarifsPourMercuriale(famille.FamilleId, four.FournisseurId, vueMercuriale);
                    var productIds = tarifs.Keys.ToList();
                    var produits = ad.DomaineMercuriale.ObtenirProduits(productIds, true).ToList();
                    var content = g.Generer(famille.Famille.Nom, tarifs, four.RaisonSociale, fiches, dateFormatee, produits).ToArray();
                    var cat = famille.Famille.Code;
                    // The entry name is the date, family code and company name joined by hyphens,
                    // made filename-safe before ".xlsx" is added.
                    var filename = FileSystemHelper.RendreNomFichierValide(dateFormatee + "-" + cat + "-" + four.RaisonSociale) + ".xlsx";
                    zip.AddEntry(filename, content);
                }
                zip.Save(ms);
            }
            return ms;
        }
    }
}
