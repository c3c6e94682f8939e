/*
 * Builds Excel quotation-request workbooks from a product list, current supplier prices and price
 * proposals, using the template and writing helpers inherited from GenerateurExcel. The two
 * Generer overloads that take a family both run GenererExcel, which opens a template, writes
 * header cells, then writes one row per product from row index 2. The first overload returns a
 * stream from Terminer and the second passes a destination to it. The third Generer reopens a copy
 * of an existing workbook and fills supplier columns on rows that have no refusal reason. Every
 * method writes through PremiereFeuille, so a template must be opened before any cell is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using GemBox.Spreadsheet;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurDemandeCotations : GenerateurExcel
    {
        /// <summary>
        /// The as cast gives the BPU-specific settings (extra price columns, rates per supplier,
        /// technical sheet path) and yields null if Parametres holds another type.
        /// </summary>
        public ParametresBPU ParametresBPU => Parametres as ParametresBPU;

        public GenerateurDemandeCotations(ParametresBPU parametres) : base(parametres)
        {
        }

        /// <summary>
        /// Same generation as the file overload, but the finished workbook comes back as a stream.
        /// </summary>
        public MemoryStream Generer(ICommunFamilleGamme famille, Dictionary<string, Tuple<ProduitMinimum, Tarif>> donnees, string raisonSociale, List<ProduitFicheTech> fichesTechniques, List<PropositionTarif> propositions, DateTime dateExport, List<Produit> produits)
        {
            GenererExcel(famille, donnees, raisonSociale, fichesTechniques, propositions, dateExport, produits);

            return Terminer(false);
        }

        public void Generer(string destination, ICommunFamilleGamme famille, Dictionary<string, Tuple<ProduitMinimum, Tarif>> donnees, string raisonSociale, List<ProduitFicheTech> fichesTechniques, List<PropositionTarif> propositions, DateTime dateExport, List<Produit> produits)
        {
            // Only this overload clears FichierParExtension before generating.
            FichierParExtension.Clear();

            GenererExcel(famille, donnees, raisonSociale, fichesTechniques, propositions, dateExport, produits);

            Terminer(destination);
        }

        private void GenererExcel(ICommunFamilleGamme famille, Dictionary<string, Tuple<ProduitMinimum, Tarif>> donnees, string raisonSociale, List<ProduitFicheTech> fichesTechniques, List<PropositionTarif> propositions, DateTime dateExport, List<Produit> produits)
        {
            // With neither prices nor proposals, the blank BPU template is used, and a dated price
            // title is written further down; otherwise the quotation-request template is opened.
            if (donnees == null && propositions == null)
            {
                OuvrirExcel("TrameBpuVierge");
            }
            else
            {
                OuvrirExcel("TrameDemandeCotations");
            }

            // Product rows start at row index 2 (Excel row 3), below the template's header rows.
            int rangée = 2;
            PremiereFeuille.Name = famille.Code;
            ChangerTitreDocument($"{raisonSociale} {famille.Nom} {dateExport}");

            // Ecrire takes the column before the row, the reverse of Cells[row, col], so this
            // writes the export date to B1 and the company name to D1.
            Ecrire(PremiereFeuille, 1, 0, dateExport.ToString("dd/MM/yyyy"));
            Ecrire(PremiereFeuille, 3, 0, raisonSociale);
            if (donnees == null && propositions == null)
            {
                Ecrire(PremiereFeuille, 12, 0, $"{raisonSociale} - Tarifs au {DateTimeOffset.Now.LocalDateTime.ToShortDateString()}");
            }

            // Headers for six resale price columns, T to Y, labelled with the same letters later
            // passed to TarifHelper.ObtenirPrix.
            if (ParametresBPU.AjouterColonnesPrixRhabilles)
            {
                Ecrire(PremiereFeuille, 19, 0, "A");
                Ecrire(PremiereFeuille, 20, 0, "C");
                Ecrire(PremiereFeuille, 21, 0, "D");
                Ecrire(PremiereFeuille, 22, 0, "E");
                Ecrire(PremiereFeuille, 23, 0, "M");
                Ecrire(PremiereFeuille, 24, 0, "P");
            }

            // Products are written in Indice order, one row each, whatever order the list arrives
            // in.
            foreach (var produit in produits.OrderBy(x => x.Indice).ToList())
            {
                // Every level above a plain product is bolded; categories and sub-categories also
                // get a distinct colour on their designation cell.
                if (produit.Hierarchie != EHierarchieProduit.Produit)
                {
                    PremiereFeuille.Rows[rangée].Style.Font.Weight = ExcelFont.BoldWeight;
                }

                if (produit.Hierarchie == EHierarchieProduit.Categorie)
                {
                    PremiereFeuille.Cells[rangée, 1].Style.Font.Color = SpreadsheetColor.FromName(ColorName.Navy);
                }

                if (produit.Hierarchie == EHierarchieProduit.SousCategorie)
                {
                    PremiereFeuille.Cells[rangée, 1].Style.Font.Color = SpreadsheetColor.FromName(ColorName.MediumBlue);
                }

                // The comparison is exact, time included, so only products starting at the very
                // export instant are marked bold italic.
                if (produit.DateDebut == dateExport)
                {
                    PremiereFeuille.Rows[rangée].Style.Font.Italic = true;
                    PremiereFeuille.Rows[rangée].Style.Font.Weight = ExcelFont.BoldWeight;
                }

                Ecrire(PremiereFeuille, 0, rangée, produit.Id);
                Ecrire(PremiereFeuille, 1, rangée, produit.Designation);
                Ecrire(PremiereFeuille, 2, rangée, produit.UC);

                // Only proposals activating exactly on the export date count; the result is null
                // when propositions is null.
                var propositionsProduit = propositions?.Where(x => x.ProduitId == produit.Id && dateExport == x.DateActivationTarif).ToList();
                // When donnees is given, Single throws if produit.Id is not one of its keys; the
                // Tarif in the tuple may still be null, which skips the price columns.
                var tarif = donnees?.Single(x => x.Key == produit.Id).Value.Item2;
                if (tarif != null)
                {
                    Ecrire(PremiereFeuille, 3, rangée, tarif.Marque);
                    Ecrire(PremiereFeuille, 4, rangée, tarif.Reference);
                    Ecrire(PremiereFeuille, 5, rangée, tarif.PCB);
                    Ecrire(PremiereFeuille, 6, rangée, tarif.PrixAchat);
                    // Total = unit price × PCB as a live formula; at rangée 2 it reads "=G3*F3",
                    // e.g. 2.5 × 10 gives 25.
                    PremiereFeuille.Cells[rangée, 7].Formula = "=" + PremiereFeuille.Cells[rangée, 6].Name + "*" + PremiereFeuille.Cells[rangée, 5].Name;
                    Ecrire(PremiereFeuille, 8, rangée, tarif.Designation);
                    // Matched on both reference and supplier; null when no sheet matches, and
                    // SingleOrDefault throws if two do.
                    string fichier = fichesTechniques.SingleOrDefault(x => x.Reference == tarif.Reference && x.FournisseurId == tarif.FournisseurId)?.CheminWeb(ParametresBPU.CheminFichesTechniques);
                    Ecrire(PremiereFeuille, 9, rangée, fichier);

                    // BPU travaux
                    Ecrire(PremiereFeuille, 11, rangée, tarif.Marque);
                    Ecrire(PremiereFeuille, 12, rangée, tarif.Reference);
                    Ecrire(PremiereFeuille, 13, rangée, tarif.PCB);
                    Ecrire(PremiereFeuille, 14, rangée, tarif.PrixAchat);
                    PremiereFeuille.Cells[rangée, 15].Formula = "=" + PremiereFeuille.Cells[rangée, 14].Name + "*" + PremiereFeuille.Cells[rangée, 13].Name;
                    Ecrire(PremiereFeuille, 16, rangée, tarif.Designation);
                    Ecrire(PremiereFeuille, 17, rangée, fichier);
                }

                // The proposal is written after the current price, so it overwrites columns D to J
                // while the copy in L to R keeps the current price.
                var proposition = propositionsProduit?.FirstOrDefault();
                if (propositionsProduit != null && propositionsProduit.Any())
                {
                    // Two proposals for one product on the same date abort the whole generation.
                    if (propositionsProduit.Count() > 1)
                    {
                        throw new Exception($"Plus d'une proposition activable au {dateExport:yyyy-MM-dd} pour ${produit.Id} ");
                    }
                    Ecrire(PremiereFeuille, 3, rangée, proposition.Marque);
                    Ecrire(PremiereFeuille, 4, rangée, proposition.Reference);

                    // A zero PCB or price is shown as an empty cell; a zero price also blanks the
                    // total formula so it does not display 0.
                    if (proposition.PCB != 0)
                    {
                        Ecrire(PremiereFeuille, 5, rangée, proposition.PCB);
                    }
                    else
                    {
                        Ecrire(PremiereFeuille, 5, rangée, "");
                    }
                    if (proposition.PrixBase100 != 0)
                    {
                        Ecrire(PremiereFeuille, 6, rangée, proposition.PrixBase100);
                        PremiereFeuille.Cells[rangée, 7].Formula = "=" + PremiereFeuille.Cells[rangée, 6].Name + "*" + PremiereFeuille.Cells[rangée, 5].Name;
                    }
                    else
                    {
                        Ecrire(PremiereFeuille, 6, rangée, "");
                        PremiereFeuille.Cells[rangée, 7].Formula = "";
                    }

                    Ecrire(PremiereFeuille, 8, rangée, proposition.Designation);
                    Ecrire(PremiereFeuille, 9, rangée, proposition.CheminWeb(ParametresBPU.CheminFichesTechniques));
                    // The fill colour follows the proposal status; a refused proposal also writes
                    // its reason in column K, which the workbook-refill overload checks.
                    var couleurStatut = new SpreadsheetColor();
                    switch (proposition.Statut)
                    {
                        case EStatutPropositionTarif.EnCreation:
                            couleurStatut = SpreadsheetColor.FromArgb(247, 224, 190);
                            break;
                        case EStatutPropositionTarif.AValider:
                            couleurStatut = SpreadsheetColor.FromArgb(190, 221, 247);
                            break;
                        case EStatutPropositionTarif.Validee:
                            couleurStatut = SpreadsheetColor.FromArgb(190, 247, 192);
                            break;
                        case EStatutPropositionTarif.Refusee:
                            couleurStatut = SpreadsheetColor.FromArgb(247, 193, 190);
                            Ecrire(PremiereFeuille, 10, rangée, proposition.RaisonRefus);
                            break;
                    }

                    // The status colour covers the proposal cells D to J of this row.
                    PremiereFeuille.Cells.GetSubrangeAbsolute(rangée, 3, rangée, 9).
                        Style.FillPattern.SetSolid(couleurStatut);
                }

                // A proposal takes precedence over the current price: if one exists with a zero
                // PrixBase100, the resale columns stay empty even when a tarif exists.
                if (ParametresBPU.AjouterColonnesPrixRhabilles)
                {
                    if (proposition != null)
                    {
                        if (proposition.PrixBase100 != 0)
                        {
                            // Rates are narrowed to the proposal's supplier before each letter's
                            // price is computed.
                            var tauxMercuriale = ParametresBPU.TauxParMercuriale.Where(x => x.FournisseurId == proposition.FournisseurId).ToList();
                            Ecrire(PremiereFeuille, 19, rangée, TarifHelper.ObtenirPrix(proposition.PrixBase100, "A", tauxMercuriale));
                            Ecrire(PremiereFeuille, 20, rangée, TarifHelper.ObtenirPrix(proposition.PrixBase100, "C", tauxMercuriale));
                            Ecrire(PremiereFeuille, 21, rangée, TarifHelper.ObtenirPrix(proposition.PrixBase100, "D", tauxMercuriale));
                            Ecrire(PremiereFeuille, 22, rangée, TarifHelper.ObtenirPrix(proposition.PrixBase100, "E", tauxMercuriale));
                            Ecrire(PremiereFeuille, 23, rangée, TarifHelper.ObtenirPrix(proposition.PrixBase100, "M", tauxMercuriale));
                            Ecrire(PremiereFeuille, 24, rangée, TarifHelper.ObtenirPrix(proposition.PrixBase100, "P", tauxMercuriale));
                        }
                    }
                    else if (tarif != null)
                    {
                        // Same computation from the current purchase price, with that tarif's
                        // supplier rates.
                        var tauxMercuriale = ParametresBPU.TauxParMercuriale.Where(x => x.FournisseurId == tarif.FournisseurId).ToList();
                        Ecrire(PremiereFeuille, 19, rangée, TarifHelper.ObtenirPrix(tarif.PrixAchat, "A", tauxMercuriale));
                        Ecrire(PremiereFeuille, 20, rangée, TarifHelper.ObtenirPrix(tarif.PrixAchat, "C", tauxMercuriale));
                        Ecrire(PremiereFeuille, 21, rangée, TarifHelper.ObtenirPrix(tarif.PrixAchat, "D", tauxMercuriale));
                        Ecrire(PremiereFeuille, 22, rangée, TarifHelper.ObtenirPrix(tarif.PrixAchat, "E", tauxMercuriale));
                        Ecrire(PremiereFeuille, 23, rangée, TarifHelper.ObtenirPrix(tarif.PrixAchat, "M", tauxMercuriale));
                        Ecrire(PremiereFeuille, 24, rangée, TarifHelper.ObtenirPrix(tarif.PrixAchat, "P", tauxMercuriale));
                    }
                }

                // Advances one row per product, including category rows.
                rangée++;
            }
        }

        /// <summary>
        /// Refills a copy of an already filled workbook, so the source ExcelFile is passed to
        /// OuvrirCopieExcel instead of a template.
        /// </summary>
        public MemoryStream Generer(ExcelFile fichier, Dictionary<string, Tuple<ProduitMinimum, Tarif>> donnees)
        {
            OuvrirCopieExcel(fichier);

            var rangée = 1;
            // The pre-increment makes the first row read index 2; scanning stops at the first row
            // whose column A is empty, so rows after a gap are ignored.
            while (PremiereFeuille.Cells[++rangée, 0].Value != null)
            {
                var idProduit = PremiereFeuille.Cells[rangée, 0].StringValue;
                // Only rows with a unit in column C and no refusal reason in column K get prices.
                if (PremiereFeuille.Cells[rangée, 2].Value != null && PremiereFeuille.Cells[rangée, 10].Value == null)
                {
                    // Keys are unique, so this gives the matching id or null when the product has
                    // no price.
                    var idTrouve = donnees.Keys.SingleOrDefault(x => x == idProduit);
                    if (idTrouve != null)
                    {
                        Tarif tarif = donnees[idTrouve].Item2;
                        if (tarif != null)
                        {
                            // The supplier name of the first priced row fills D1 only when D1 is
                            // still empty.
                            if (PremiereFeuille.Cells[0, 3].Value == null)
                            {
                                PremiereFeuille.Cells[0, 3].Value = tarif.Fournisseur?.RaisonSociale;
                            }
                            PremiereFeuille.Cells[rangée, 11].SetValue(tarif.Marque);
                            PremiereFeuille.Cells[rangée, 12].SetValue(tarif.Reference);
                            PremiereFeuille.Cells[rangée, 13].SetValue(Convert.ToDouble(tarif.PCB));
                            PremiereFeuille.Cells[rangée, 14].SetValue(Convert.ToDouble(tarif.PrixAchat));
                            // Unlike GenererExcel, the total is stored as a computed value, not a
                            // formula, e.g. PCB 10 × 2.5 stores 25.
                            PremiereFeuille.Cells[rangée, 15].SetValue(Convert.ToDouble(tarif.PCB * tarif.PrixAchat));
                            PremiereFeuille.Cells[rangée, 16].SetValue(tarif.Designation);
                        }
                    }
                }
            }

            return Terminer(false);
        }
    }
}
