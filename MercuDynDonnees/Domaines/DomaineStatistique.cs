/*
 * Reads one or more supplier spreadsheets into hit-parade product lines, then matches those lines
 * to mercurial tariffs for each product family. CreerVueHitParade checks every cell it reads and
 * adds readable messages to the caller's ref string. ObtenirHitParade calls it first and returns
 * null as soon as that string is non-empty. When parsing succeeds, each supplier line is paired
 * with the tariffs whose reference key equals its ReferenceUnique, grouped into one mercurial line
 * per product and supplier inside each family. A final pass removes supplier lines that matched
 * without ambiguity and flags the rest with NecessiteAttention.
 */
using IxneRo.Interface;
using GemBox.Spreadsheet;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Statistiques;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MercuDynDonnees.Domaines
{
    /// <summary>
    /// Domain service that turns supplier spreadsheets into hit-parade views; it hands supplier
    /// lookup and tariff queries to the two domains held in the fields below.
    /// </summary>
    public class DomaineStatistique : Domaine
    {
        #region Membre

        /// <summary>
        /// Provides ObtenirTarifsHP, the tariff query for one family and one supplier that drives
        /// the matching.
        /// </summary>
        private DomaineMercuriale _domaineMercuriale;
        /// <summary>
        /// Turns the supplier name read from each sheet into a FournisseurAbstrait.
        /// </summary>
        private DomaineFournisseur _domaineFournisseur;

        #endregion Membre

        #region Methode

        /// <summary>
        /// Both helper domains are built on the same context and identity service given here.
        /// </summary>
        public DomaineStatistique(MercuDynContexte contexteDb, IIdentityService identiteService) : base(contexteDb, identiteService)
        {
            _domaineMercuriale = new DomaineMercuriale(contexteDb, identiteService);
            _domaineFournisseur = new DomaineFournisseur(contexteDb, identiteService, null);
        }

        /// <summary>
        /// Parses the first sheet of each workbook. Cell (0,3) names the supplier, and each row
        /// from index 2 onward holds one product read by fixed column: 0 Référence, 1 Désignation,
        /// 2 Famille, 3 Catégorie, 4 Sous-Catégorie, 5 Marque, 6 Industriel, 7 UC, 8 PrixUC, 9
        /// Quantité, 10 CA. Returns null whenever erreur ends non-empty, including when the caller
        /// passes it in non-empty.
        /// </summary>
        private VueHitParade CreerVueHitParade(List<ExcelFile> fichiersExcel, ref string erreur)
        {
            // Counted across all files and never reset per workbook, so the 500 limit applies to
            // the whole batch.
            int nbErreur = 0;
            VueHitParade vueHitparade = new VueHitParade();
            foreach (ExcelFile excel in fichiersExcel)
            {
                // Only the first worksheet of each workbook is read.
                ExcelWorksheet ws = excel.Worksheets[0];

                FournisseurAbstrait fournisseur = null;

                try
                {
                    // The cast needs a text cell, and Trim needs a non-null value; an empty or
                    // non-text cell throws here, as does any exception from ObtenirFournisseur,
                    // and all of them end in the catch below.
                    fournisseur = _domaineFournisseur.ObtenirFournisseur(((string)ws.Cells[0, 3].Value).Trim());
                }
                catch (Exception ex)
                {
                    string alerte = ex.Message;
                    // Convert.ToString lets the message be built even when the cell is empty or
                    // not text. continue skips this workbook's rows and also the check at the end
                    // of the loop, so the next workbook is still read.
                    erreur = erreur + "Le nom du fournisseur " + Convert.ToString(ws.Cells[0, 3].Value).Trim() + " n'est pas valide" + Environment.NewLine;
                    continue;
                }

                // Index is zero-based, so Index > 1 skips the first two sheet rows and data starts
                // at spreadsheet row 3.
                foreach (ExcelRow row in ws.Rows.Where(x => x.Index > 1).ToList()) //On commence a la deuxième ligne
                {
                    VueHitParadeProduitFournisseur produitFournisseur = new VueHitParadeProduitFournisseur();

                    try
                    {
                        // CA is mandatory: a null or blank cell is turned into a FormatException
                        // so it is reported through the same catch as a non-numeric value.
                        if (row.Cells[10].Value == null || Convert.ToString(row.Cells[10].Value).Trim() == "")
                        {
                            throw new FormatException("Cette case ne peut pas être vide");
                        }

                        // FormatException and InvalidCastException are caught. A cell value that
                        // overflows would escape the method.
                        produitFournisseur.CA = Convert.ToDecimal(row.Cells[10].Value);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is InvalidCastException)
                    {
                        // row.Index + 1 gives the row number as shown in the spreadsheet, e.g.
                        // Index 2 is reported as "ligne 3". Each failed field adds one message and
                        // one error, but the row itself is still kept.
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : CA=\"" + row.Cells[10].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        // Convert.ToString returns an empty string for a null cell, so optional
                        // text columns such as Catégorie simply become "" instead of raising an
                        // error.
                        produitFournisseur.Categorie = Convert.ToString(row.Cells[3].Value).Trim();
                    }
                    catch (FormatException ex)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : Catégorie=\"" + row.Cells[3].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        // Référence, and Désignation below, are the other mandatory columns,
                        // checked the same way as CA.
                        if (row.Cells[0].Value == null || Convert.ToString(row.Cells[0].Value).Trim() == "")
                        {
                            throw new FormatException("Cette case ne peut pas être vide");
                        }

                        produitFournisseur.ReferenceFourn = Convert.ToString(row.Cells[0].Value).Trim();
                    }
                    catch (FormatException ex)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : Référence=\"" + row.Cells[0].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        if (row.Cells[1].Value == null || Convert.ToString(row.Cells[1].Value).Trim() == "")
                        {
                            throw new FormatException("Cette case ne peut pas être vide");
                        }
                        produitFournisseur.Designation = Convert.ToString(row.Cells[1].Value).Trim();
                    }
                    catch (FormatException ex)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : Désignation=\"" + row.Cells[1].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        produitFournisseur.Famille = Convert.ToString(row.Cells[2].Value).Trim();
                    }
                    catch (FormatException ex)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : Famille=\"" + row.Cells[2].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    // Always taken from the sheet's supplier, so every line of one workbook shares
                    // the same FournisseurId.
                    produitFournisseur.FournisseurId = fournisseur.FournisseurId;

                    try
                    {
                        produitFournisseur.Industriel = Convert.ToString(row.Cells[6].Value).Trim();
                    }
                    catch (FormatException ex)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : Industriel=\"" + row.Cells[6].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        produitFournisseur.Marque = Convert.ToString(row.Cells[5].Value).Trim();
                    }
                    catch (FormatException ex)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : Marque=\"" + row.Cells[5].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        // Unlike CA, PrixUC and Quantité have no emptiness check:
                        // Convert.ToDecimal turns a null cell into 0, so a blank price or quantity
                        // is accepted as zero.
                        produitFournisseur.PrixUC = Convert.ToDecimal(row.Cells[8].Value);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is InvalidCastException)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : PrixUC=\"" + row.Cells[8].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        produitFournisseur.Quantite = Convert.ToDecimal(row.Cells[9].Value);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is InvalidCastException)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : Quantité=\"" + row.Cells[9].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        produitFournisseur.SousCategorie = Convert.ToString(row.Cells[4].Value).Trim();
                    }
                    catch (FormatException ex)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : Sous-Catégorie=\"" + row.Cells[4].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    try
                    {
                        produitFournisseur.UC = Convert.ToString(row.Cells[7].Value).Trim();
                    }
                    catch (FormatException ex)
                    {
                        string msg = fournisseur.RaisonSociale + " - ligne " + (row.Index + 1) + " : UC=\"" + row.Cells[7].Value + "\". " + ex.Message;
                        erreur = erreur + msg + Environment.NewLine;
                        nbErreur++;
                    }

                    // Checked after each row. At 501 errors the summary message is placed before
                    // the collected ones, and the row loop stops without adding the current line;
                    // the non-empty erreur then also stops the file loop.
                    if (nbErreur > 500)
                    {
                        erreur = "Trop d'erreur pour continuer le traitement" + Environment.NewLine + erreur;
                        break;
                    }

                    vueHitparade.LignesFournisseurs.Add(produitFournisseur);
                }

                // Any message, from this workbook or an earlier one, stops the reading of further
                // workbooks.
                if (erreur != "")
                {
                    break;
                }
            }

            // Lines are collected even when some fields failed, but the whole view is dropped if
            // any message was recorded.
            return erreur == "" ? vueHitparade : null;
        }

        /// <summary>
        /// On a parsing failure it returns null and leaves the messages in erreur. Otherwise it
        /// returns the parsed view with LignesMercuriale filled and with unambiguously matched
        /// lines removed from LignesFournisseurs.
        /// </summary>
        public VueHitParade ObtenirHitParade(List<ExcelFile> fichiersExcel, Utilisateur utilisateur, DateTime dateDebut, DateTime dateFin, ref string erreur)
        {
            VueHitParade vueHitParade = CreerVueHitParade(fichiersExcel, ref erreur);
            if (vueHitParade == null)
            {
                return null;
            }

            GenerateurExcel.ReglerLicenseGemBox();

            // Families with codes FEL, FPE and BIO are left out, so their tariffs are never
            // matched and no dictionary entry is made for them.
            List<Famille> listeFamilles = ProduitRep.ObtenirFamilles(false, false).Where(x => x.Code != "FEL" && x.Code != "FPE" && x.Code != "BIO").ToList();

            // Keyed by FamilleId, so families come out in ascending id order; Add below throws if
            // two families share an id.
            SortedDictionary<int, List<VueHitParadeProduitMercuriale>> listeLignesMercuriales = new SortedDictionary<int, List<VueHitParadeProduitMercuriale>>();

            //Tableau simplifié des equivalences fournisseurs
            var PF = (new List<VueHitParadeProduitFournisseur>(vueHitParade.LignesFournisseurs)).OrderBy(x => x.ReferenceUnique).ToList();

            //Pour chaque famille on ajoute les lignes de la mercuriale correspondantes
            foreach (Famille fam in listeFamilles)
            {
                // Built from all supplier lines without any family filter, so every family queries
                // tariffs for every supplier in the workbooks, and the list is the same on each
                // pass.
                List<int> fournisseurFamille = vueHitParade.LignesFournisseurs.Select(x => x.FournisseurId).Distinct().OrderBy(x => x).ToList();

                listeLignesMercuriales.Add(fam.FamilleId, new List<VueHitParadeProduitMercuriale>());

                //pour chaque fournisseur d'une famille
                foreach (int fourn in fournisseurFamille)
                {
                    // Client-specific products and tariffs without a reference are dropped, since
                    // the reference is the matching key.
                    List<Tarif> listeTarifFamille = _domaineMercuriale.ObtenirTarifsHP(fam, fourn, dateDebut, dateFin).Where(x => !x.Produit.EstProduitClient && !String.IsNullOrEmpty(x.Reference)).ToList();

                    // PF already holds the same line objects sorted by ReferenceUnique; this takes
                    // the current supplier's subset.
                    var listeTarifCSV = new List<VueHitParadeProduitFournisseur>(PF.Where(x => x.FournisseurId == fourn).ToList()).OrderBy(x => x.ReferenceUnique).ToList();

                    // On fait une liste des lignes tarifs CSV pour chaque tarif
                    foreach (VueHitParadeProduitFournisseur produitFourn in listeTarifCSV)
                    {
                        // A tariff matches when Reference + "_" + FournisseurId equals the line's
                        // ReferenceUnique, or equals it with one leading zero removed. For
                        // example, ReferenceUnique "0456_7" matches Reference "0456" or "456" for
                        // supplier 7. Without a leading zero the fallback string has no
                        // underscore, so it can equal no key.
                        List<Tarif> listeTarif = listeTarifFamille.Where(x => x.Reference + "_" + x.FournisseurId == produitFourn.ReferenceUnique || (produitFourn.ReferenceUnique.StartsWith("0") ? produitFourn.ReferenceUnique.Substring(1) : "PAS DE ZERO AU DEBUT") == x.Reference + "_" + x.FournisseurId).ToList();

                        if (listeTarif.Count > 0)
                        {
                            // Only the first matching tariff's product is used. The lookup that
                            // follows finds this family's line for that product and supplier; at
                            // most one exists, because a line is created only when none is found.
                            Produit produit = (Produit)listeTarif.First().Produit;

                            //Recherche si la ligne de la mercuriale existante
                            VueHitParadeProduitMercuriale produitMercu = listeLignesMercuriales[fam.FamilleId].SingleOrDefault(x => x.Produit == produit && fourn == x.FournisseurId);

                            //Normalement 1 resultat max
                            if (produitMercu == null)
                            {
                                // New line for this product: every matching tariff is paired with
                                // the current supplier line.
                                produitMercu = new VueHitParadeProduitMercuriale();
                                produitMercu.Produit = produit;

                                foreach (Tarif t in listeTarif)
                                {
                                    produitMercu.ProduitFournisseurs.Add(new KeyValuePair<Tarif, VueHitParadeProduitFournisseur>(t, produitFourn));
                                }

                                //L'ajouter a la liste des elements de la mercuriale HP
                                listeLignesMercuriales[fam.FamilleId].Add(produitMercu);
                            }
                            else
                            {
                                // Existing line: the pairs are appended, so one mercurial line can
                                // gather several supplier lines, e.g. two spreadsheet references
                                // matching tariffs of the same product.
                                foreach (Tarif t in listeTarif)
                                {
                                    produitMercu.ProduitFournisseurs.Add(new KeyValuePair<Tarif, VueHitParadeProduitFournisseur>(t, produitFourn));
                                }
                            }
                        }
                    }
                }
            }

            //Juste pour afficher la liste des tarifs HP et leur correspondance avec la liste des produits fourn dans la vue
            foreach (List<VueHitParadeProduitMercuriale> listeProdFam in listeLignesMercuriales.Values)
            {
                foreach (VueHitParadeProduitMercuriale produitMercu in listeProdFam)
                {
                    //Si refunique la meme, equivalent deja trouvé, sinon classique transcodage
                    if (produitMercu.ProduitFournisseurs.Select(x => x.Value.ReferenceUnique).Distinct().Count() == 1)
                    {
                        // All pairs share one ReferenceUnique, so the match has no ambiguity, and
                        // every supplier line whose ReferenceFourn + "_" + FournisseurId equals it
                        // is removed from LignesFournisseurs; PF still holds those lines.
                        vueHitParade.LignesFournisseurs.RemoveAll(x => x.ReferenceFourn + "_" + x.FournisseurId == produitMercu.ProduitFournisseurs.First().Value.ReferenceUnique);
                    }
                    else
                    {
                        // Several distinct supplier lines map to this product, so each one is
                        // flagged for manual review and stays in LignesFournisseurs.
                        foreach (VueHitParadeProduitFournisseur produitFourn in produitMercu.ProduitFournisseurs.Select(x => x.Value).Distinct())
                        {
                            // Single throws unless exactly one element of LignesFournisseurs
                            // compares equal to the line with ==.
                            VueHitParadeProduitFournisseur hitParadeProduit = vueHitParade.LignesFournisseurs.Single(x => x == produitFourn);
                            hitParadeProduit.NecessiteAttention = true;
                            produitFourn.NecessiteAttention = true;
                        }
                    }
                }
            }

            // Holds one entry for each kept family, which may be an empty list when nothing
            // matched.
            vueHitParade.LignesMercuriale = listeLignesMercuriales;

            return vueHitParade;
        }

        #endregion Methode
    }
}
