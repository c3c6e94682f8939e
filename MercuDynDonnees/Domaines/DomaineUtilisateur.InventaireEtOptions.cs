/*
 * Builds, saves and imports an establishment's inventory, prices its lines, and manages which
 * options are assigned to a user. An inventory view goes through ChargerInventaire, which loads or
 * creates the entity and merges the view's lines into it, then through
 * AjouterOuModifierInventaire, which can save it and delete lines no longer in the view. Missing
 * purchase prices come from recent orders or the average supplier offer. The Excel import rebuilds
 * the view's lines sheet by sheet before handing it to the same save path. Every method works on
 * the shared ContexteDb, so unsaved changes from one call stay pending for the next SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using IxneRo.Exceptions;
using IxneRo.Exceptions.Metier;
using IxneRo.Helpers;
using IxneRo.Infrastructure;
using VELTAVIK_EF;
using BulkWriter;
using GemBox.Spreadsheet;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Inventaire;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Inventaire;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineUtilisateur : Domaine
    {
        #region Inventaire

        public Modeles.Inventaire.Inventaire ChargerInventaire(VueInventaire vue, DomaineMercuriale domMercu)
        {
            // An establishment id of zero is rejected before any query runs.
            if (vue.EtablissementId == 0)
            {
                throw new ArgumentException("Il faut indiquer l'établissement");
            }


            // A stub holding only the id. It is passed by ref to the pricing method, which may
            // swap it for the fully loaded establishment, so later lines reuse that load instead
            // of querying again.
            var etab = new Etablissement() { EtablissementId = vue.EtablissementId };

            Modeles.Inventaire.Inventaire inventaire = null;
            if (!string.IsNullOrEmpty(vue.Id))
            {
                inventaire = ObtenirInventaire(vue.Id);
            }

            // No id, or an id with no matching row, gives a new inventory that is attached to the
            // context but not saved yet.
            if (inventaire == null)
            {
                inventaire = new Modeles.Inventaire.Inventaire(vue.EtablissementId);
                ContexteDb.Inventaires.Add(inventaire);
            }

            foreach (var vueLigne in vue.Lignes)
            {
                // A price is looked up only when the line has none and a mercuriale domain was
                // supplied. The import passes null, so imported prices are kept as read.
                if (!vueLigne.PrixAchat.HasValue && domMercu != null)
                {
                    vueLigne.PrixAchat = DeterminePrixInventaire(ref etab, domMercu, vueLigne.ProduitId);
                }
                // Lines are matched on ProduitId, so a product appears at most once per inventory.
                // Entity lines missing from the view are left alone here and are deleted only when
                // the caller saves.
                var ligne = inventaire.Lignes.FirstOrDefault(x => x.ProduitId == vueLigne.ProduitId);
                if (ligne == null)
                {
                    var addedLigne = new InventaireLigne(vueLigne, inventaire.Id);
                    ContexteDb.InventaireLignes.Add(addedLigne);
                    inventaire.Lignes.Add(addedLigne);
                }
                else
                {
                    ligne.Quantite = vueLigne.Quantite;
                    ligne.PrixAchat = vueLigne.PrixAchat.GetValueOrDefault();
                    ligne.Indice = vueLigne.Indice;
                }
            }

            // The total is summed from the view's lines, not from the entity's lines, which may
            // still hold products that are about to be removed.
            inventaire.Total = vue.Lignes.Sum(x => x.Total);

            return inventaire;
        }



        public string AjouterOuModifierInventaire(VueInventaire vue, DomaineMercuriale domMercu, bool avecEnregistrement)
        {
            var inventaire = ChargerInventaire(vue, domMercu);

            // The id is copied back so the caller can find a newly created inventory.
            vue.Id = inventaire.Id;

            if (avecEnregistrement)
            {
                // This save must come first, so that new lines get persisted ids before the
                // removal query runs. Without saving, every change stays pending in the context
                // and no line is deleted.
                ContexteDb.SaveChanges();

                // Finds saved lines whose product is no longer in the view. A second SaveChanges
                // runs only if there is at least one.
                var idsRemoved = inventaire.Lignes.Where(x => vue.Lignes.Any(y => y.ProduitId == x.ProduitId) == false)
                    .Select(x => x.Id).ToList();

                foreach (var id in idsRemoved)
                {
                    var remLigne = ContexteDb.InventaireLignes.First(x => x.Id == id);
                    ContexteDb.Entry(remLigne).State = EntityState.Deleted;
                }
                if (idsRemoved.Any())
                {
                    ContexteDb.SaveChanges();
                }


            }


            return vue.Id;
        }


        public VueRetourMajPrix DeterminePrixInventaire(ref Etablissement e, DomaineMercuriale domaineMercuriale, List<string> produitIds)
        {
            var result = new VueRetourMajPrix();
            // Only orders modified in the last 90 days count. The list is loaded once and reused
            // for every product.
            DateTimeOffset dateCmdesValides = DateTimeOffset.Now.Subtract(new TimeSpan(90, 0, 0, 0));
            var commandesPrix = CommandeRep.ObtenirCommandesPourEtablissements(new List<int>() { e.EtablissementId }, true).Include(x => x.Lignes).Where(x => x.DateModification > dateCmdesValides).OrderByDescending(x => x.DateModification).ToList();
            foreach (var produitId in produitIds)
            {
                decimal? prixUnitaire = null;


                // The most recently modified order that holds the product wins. If that line's PU
                // is zero, the price stays null and no offer is tried.
                if (commandesPrix.Any(x => x.Lignes.Any(y => y.ProduitId == produitId)))
                {
                    var cmdeligne = commandesPrix.FirstOrDefault(x => x.Lignes.Any(y => y.ProduitId == produitId)).Lignes.FirstOrDefault(x => x.ProduitId == produitId);
                    if (cmdeligne.PU != 0)
                    {
                        prixUnitaire = cmdeligne.PU;
                    }
                }
                else
                {
                    // With no recent order, the price is the plain average of supplier offers for
                    // a quantity of 1. For example, offers of 2.00 and 3.00 give 2.50. With no
                    // offer either, the last order line of any age is used.
                    var offre = domaineMercuriale.OffreFournisseursPour(produitId, 1, e);
                    if (offre.DetailFournisseurs.Any())
                    {
                        prixUnitaire = offre.DetailFournisseurs.Average(x => x.PrixUnitaire);
                    }
                    else
                    {
                        var ligneAchat = DerniereCommandeLignePour(produitId, e.EtablissementId, true);
                        if (ligneAchat != null)
                        {
                            prixUnitaire = ligneAchat.PU;
                        }
                    }

                }

                result.ListePrix.Add(new RetourMajPrix(produitId, prixUnitaire));
            }

            return result;
        }

        public decimal? DeterminePrixInventaire(ref Etablissement e, DomaineMercuriale domMercu, string produitId)
        {
            decimal? prixUnitaire = null;
            // Looks at the latest order line of any age first. It is returned at once only if its
            // order was modified within 90 days and its PU is not zero.
            var cmdeligne = DerniereCommandeLignePour(produitId, e.EtablissementId, true);
            if (cmdeligne != null)
            {
                var dateMax = DateTimeOffset.Now;
                if (dateMax.Subtract(new TimeSpan(90, 0, 0, 0)) < cmdeligne.Commande.DateModification
                    && cmdeligne.PU != 0)
                {
                    prixUnitaire = cmdeligne.PU;
                    return prixUnitaire;
                }
            }
            // The offer lookup needs the full establishment, so a stub without RaisonSociale is
            // replaced. Because e is passed by ref, the caller keeps the loaded one.
            if (string.IsNullOrEmpty(e.RaisonSociale))
            {
                e = ObtenirEtablissement(e.EtablissementId, lectureSeule: true);
            }
            var offre = domMercu.OffreFournisseursPour(produitId, 1, e);
            if (offre.DetailFournisseurs.Any())
            {
                prixUnitaire = offre.DetailFournisseurs.Average(x => x.PrixUnitaire);
            }
            else if (cmdeligne != null)
            {
                prixUnitaire = cmdeligne.PU;
            }

            return prixUnitaire;
        }

        private CommandeLigne DerniereCommandeLignePour(string produitId, int etablissementId, bool readOnly)
        {
            // Picks the establishment's order line for the product whose parent order has the
            // latest DateModification, or null if there is none. When readOnly is set, tracking is
            // turned off so the line cannot be saved by accident.
            var commande = ContexteDb.CommandeLignes.Include(x => x.Commande).Where(x => x.Commande.EtablissementId == etablissementId && x.ProduitId == produitId);
            if (readOnly)
            {
                commande = commande.AsNoTracking();
            }
            return commande.OrderByDescending(x => x.Commande.DateModification).FirstOrDefault();

        }

        /// <summary>
        /// Récupère l'inventaire dont l'identifiant est passé en paramètre, null s'il n'existe pas.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public VueInventaire ObtenirVueInventaire(string id)
        {
            var inventaire = ObtenirInventaire(id);
            // Access is checked only when the inventory exists, so an unknown id returns null
            // without any check.
            if (inventaire != null && !EstAutorisePourAdminOuAffecte(inventaire.EtablissementId))
            {
                throw new UnauthorizedAccessException();
            }


            VueInventaire vueInventaire = null;
            if (inventaire != null)
            {
                vueInventaire = new VueInventaire(inventaire);
            }

            return vueInventaire;
        }

        public VueInventaire ObtenirVueInventaire(int etablissementId)
        {



            // Here the check runs before any lookup. If the establishment has no inventory, an
            // empty view is built from the establishment itself.
            if (!EstAutorisePourAdminOuAffecte(etablissementId))
            {
                throw new UnauthorizedAccessException();
            }

            var inventaire = ObtenirInventaire(etablissementId);
            if (inventaire != null)
            {
                return new VueInventaire(inventaire);
            }

            var etab = ObtenirEtablissement(etablissementId, lectureSeule: true);


            return new VueInventaire(etab);

        }

        /// <summary>
        /// Renvoi s'il existe l'inventaire de l'établissement passé en paramètre.
        /// </summary>
        /// <param name="etablissementId"></param>
        /// <returns></returns>
        private Modeles.Inventaire.Inventaire ObtenirInventaire(int etablissementId)
        {

            // Loads products but not their families, and takes the first inventory found for the
            // establishment.
            var q = ContexteDb.Inventaires.Include(l => l.Lignes.Select(x => x.Produit)).Include(x => x.Etablissement)
                .Where(x => x.EtablissementId == etablissementId);

            return q.FirstOrDefault();
        }

        private Modeles.Inventaire.Inventaire ObtenirInventaire(string id)
        {
            // Unlike the overload above, this one also loads Produit.Famille, which the family
            // filter below reads.
            var q = ContexteDb.Inventaires.Include(l => l.Lignes.Select(x => x.Produit.Famille)).Include(x => x.Etablissement)
                .Where(x => x.Id == id);

            return q.FirstOrDefault();


        }

        public IList<InventaireLigne> ObtenirLignesInventaireParFamille(VueInventaire vi, string famille)
        {
            var lignes = new List<InventaireLigne>();
            // Assumes the inventory exists: an unknown vi.Id would fail on the null.
            var inventaire = ObtenirInventaire(vi.Id);
            foreach (var item in inventaire.Lignes)
            {
                // The same parameter is compared with either the storage zone or the family name,
                // depending on how the view is sorted.
                var fa = vi.TrierParZoneStockage ? item.Produit.Famille.ZoneStockage : item.Produit.Famille.Nom;
                if (fa == famille)
                {
                    lignes.Add(item);
                }
            }
            return lignes;
        }

        public IList<InventaireLigne> ObtenirLignesInventaire(VueInventaire vi)
        {
            var lignes = new List<InventaireLigne>();
            var inventaire = ObtenirInventaire(vi.Id);
            foreach (var item in inventaire.Lignes)
            {
                lignes.Add(item);
            }
            return lignes;
        }


        public VueInventaire ImporterInventaire(Stream str, int etabId, bool enregistrer)
        {
            GenerateurExcel.ReglerLicenseGemBox();
            var result = new ResultatImportation();

            ExcelFile ef = null;
            // The stream must be a FileStream, because its file name picks the format. Only a
            // lowercased ".xlsx" extension selects the XLSX loader; any other extension is read as
            // XLS.
            if (Path.GetExtension(((FileStream)str).Name.ToLower()) == ".xlsx")
            {
                ef = ExcelFile.Load(str, new XlsxLoadOptions());

            }
            else
            {
                ef = ExcelFile.Load(str, new XlsLoadOptions());
            }

            VueInventaire vue = ObtenirVueInventaire(etabId);

            if (vue == null)
                vue = new VueInventaire(etabId);


            // Clearing the lines makes the import replace the inventory's content. When saved,
            // products absent from the workbook are deleted.
            if (vue.Lignes.Count > 0)
            {
                vue.Lignes.Clear();
            }

            // Starts at index 1, so the first worksheet is never imported.
            for (int i = 1; i < ef.Worksheets.Count; i++)
            {
                var ws = ef.Worksheets[i];
                ImporterFeuilleInventaire(ws, result, etabId, vue);
            }


            if (!result.EstOk)
            {
                // Starts as null. Concatenation treats null as empty, so the message becomes one
                // "\n- " line per error.
                string message = null;
                foreach (var erreur in result.Erreurs)
                {
                    message += "\n- " + erreur;
                }

                throw new ErreurMetierException(message);

            }

            // No mercuriale domain is passed, so prices come only from the sheet. Modifie is set
            // on the returned view after the save.
            AjouterOuModifierInventaire(vue, null, enregistrer);
            vue.Modifie = DateTimeOffset.Now;
            return vue;
        }

        private void ImporterFeuilleInventaire(ExcelWorksheet ws, ResultatImportation result, int etabId, VueInventaire vue)
        {
            int currentLine = 2;
            // Each sheet's name must equal a family name exactly. Otherwise the whole sheet is
            // skipped with one error. SingleOrDefault throws if two families share the name.
            string familleNom = ws.Name;
            var fam = ContexteDb.Familles.SingleOrDefault(x => x.Nom == familleNom);
            if (fam == null)
            {
                result.TexteErreurs.Add("Famille inconnue non importée : " + familleNom);
                return;
            }


            // The pre-increment means the first row read has zero-based index 3. Reading stops at
            // the first row with an empty column 2, which is otherwise never read. The row numbers
            // in the error messages are these zero-based indices.
            while (ws.Cells[++currentLine, 2].Value != null)
            {

                var c = ws.Cells[currentLine, 0];


                if (c.Value == null)
                {
                    result.TexteErreurs.Add(String.Format("Ligne non importée : {0} Indice non renseigné dans famille {1}", currentLine, familleNom));
                    continue;
                }
                // The index must be stored as an integer cell. A text or decimal value rejects the
                // row.
                if (c.ValueType != CellValueType.Int)
                {
                    result.TexteErreurs.Add(String.Format("Ligne non importée : {0} Indice incorrect (valeur numérique attendue) dans famille {1}", currentLine, familleNom));
                    continue;
                }

                int indice = c.IntValue;

                c = ws.Cells[currentLine, 1];
                if (c.Value == null)
                {
                    result.TexteErreurs.Add(String.Format("Ligne non importée : {0} Désignation non renseignée dans famille {1}", currentLine, familleNom));
                    continue;
                }

                string designation = c.StringValue;

                c = ws.Cells[currentLine, 3];
                if (c.Value == null)
                {
                    result.TexteErreurs.Add(String.Format("Ligne non importée : {0} Quantité non renseignée dans famille {1}", currentLine, familleNom));
                    continue;
                }

                // The quantity accepts integer or decimal cells and is read as a double in both
                // cases.
                if (c.ValueType != CellValueType.Double && c.ValueType != CellValueType.Int)
                {
                    result.TexteErreurs.Add(String.Format("Ligne non importée : {0} Quantité incorrecte (valeur décimale attendue) dans famille {1}", currentLine, familleNom));
                    continue;
                }
                var quantite = c.DoubleValue;


                c = ws.Cells[currentLine, 4];
                if (c.Value == null)
                {
                    result.TexteErreurs.Add(String.Format("Ligne non importée : {0} Prix non renseignée dans famille {1}", currentLine, familleNom));
                    continue;
                }
                if (c.ValueType != CellValueType.Double && c.ValueType != CellValueType.Int)
                {
                    result.TexteErreurs.Add(String.Format("Ligne non importée : {0} Prix incorrect (valeur décimale attendue) dans famille {1}", currentLine, familleNom));
                    continue;
                }
                // The price is converted to decimal and then rounded by the helper before it
                // reaches the line.
                var prix = CalculsHelper.ArrondiVELTAVIK6(Convert.ToDecimal(c.DoubleValue));




                // Ajout produit dans liste importée

                var p = ContexteDb.Produits.FirstOrDefault(x => x.Designation == designation);
                if (p == null)
                {
                    // The product is matched on its exact designation, and the first match is
                    // used. An unknown designation is reported, while later rows keep being read.
                    result.TexteErreurs.Add(String.Format("Ligne non importée : {0} Produit inconnu {1} dans famille {2}", currentLine, designation
                                , familleNom));
                }
                else
                {
                    // AjouterProduit returns the new view line, and the index from column 0 is set
                    // on it afterwards.
                    var line = vue.AjouterProduit(p.Id, designation, (decimal)quantite, fam.FamilleId, prix);
                    line.Indice = indice;
                }
            }

        }



        #endregion

        #region Option utilisateur

        public void AffecterOptions(string[] listeOption, int utilisateurId)
        {
            // Both this method and GererOptionPour check the permission, so each call from here
            // checks it again.
            if (!IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }
            // vider et ajouter listeOption
            var optionsExistante = OptionsAffectesA(utilisateurId);
            // A null list is treated as empty, which removes every assigned option.
            if (listeOption == null)
            {
                listeOption = new string[] { };
            }
            // Options missing from the new list are removed first. Each entry of the list is then
            // passed to GererOptionPour, which adds it only if it is absent, so entries already
            // assigned and duplicates change nothing.
            var lstASuppr = optionsExistante.Where(x => !listeOption.Contains(x)).ToList();
            foreach (var op in lstASuppr)
            {
                GererOptionPour(utilisateurId, op, false);
            }

            foreach (var op in listeOption)
            {
                GererOptionPour(utilisateurId, op, true);
            }



        }

        public void GererOptionPour(int utilisateurId, string optionId, bool doitAffecter)
        {
            if (!IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // SingleOrDefault throws if the same option is assigned twice to one user. Each add or
            // remove saves on its own, so a list is written as many separate transactions.
            var option = ContexteDb.OptionsAffectations.SingleOrDefault(x => x.OptionId == optionId && x.UtilisateurId == utilisateurId);

            if (!doitAffecter)
            {
                if (option != null)
                {
                    ContexteDb.OptionsAffectations.Remove(option);
                    ContexteDb.SaveChanges();
                }
            }
            else
            {
                if (option == null)
                {
                    option = new OptionAffecteA(optionId, utilisateurId);
                    ContexteDb.OptionsAffectations.Add(option);
                    ContexteDb.SaveChanges();
                }


            }
        }

        /// <summary>
        /// Renvoi les Options Affectés a l'utilisateur passé en paramètre
        /// </summary>
        /// <param name="utilisateurd"></param>
        /// <returns></returns>
        public IReadOnlyList<OptionMercudyn> ObtenirOptionsAffectesA(int utilisateurd)
        {
            // Only active options are returned, without tracking, so the returned entities are not
            // tracked by the context.
            var li = ContexteDb.OptionsAffectations.Include(x => x.OptionMercudyn).AsNoTracking().Where(x => x.UtilisateurId == utilisateurd && x.OptionMercudyn.Actif).Select(x => x.OptionMercudyn).ToList();
            return li;
        }
        #endregion
    }
}
