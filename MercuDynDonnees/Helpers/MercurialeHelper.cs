/*
 * Reads and reshapes mercuriale rows, each a List<string> with a fixed layout. Cells 0 to 4 hold
 * the product id, hierarchy, new indicator, UC and designation. From cell
 * PremiereColonneInfoFournisseur there is one block per supplier with its id, sale price, tarif id
 * and further reference, brand, PCB or designation cells. The last two cells hold the type and the
 * best price. The getters turn a supplier position into a cell index by multiplying it by the
 * block width and adding a fixed offset, so callers must pass the width matching the row's layout.
 * ConvertirVueVersDataTable walks a VueMercuriale's rows in order and fills a DataTable whose
 * columns depend on EnumColonnes, linking rows to their category or subcategory through a nested
 * Id/ParentId relation.
 */
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Vues.Mercuriale;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using IxneRo;
using Newtonsoft.Json.Linq;

namespace MercuDynDonnees.Helpers
{

    /// <summary>
    /// Options for building a mercuriale; renvoyerTypeProduit is stored as EstSelection, and a null
    /// exclusion list is replaced by an empty one, so FournisseursIdExclus is not null right after
    /// construction.
    /// </summary>
    public class ParametreCreationMercuriale
    {
        public ParametreCreationMercuriale(EnumColonnes enumColonne, TypeFournisseur pourFournisseur = TypeFournisseur.Standard, bool renvoyerTypeProduit = false, bool avecFournisseurInactif = false, List<int> fournisseursExclus = null, bool prixSur6Decimales = false)
        {
            Colonnage = enumColonne;
            PourFournisseur = pourFournisseur;
            EstSelection = renvoyerTypeProduit;
            AvecFournisseurInactif = avecFournisseurInactif;
            FournisseursIdExclus = fournisseursExclus ?? new List<int>();
            PrixSur6Decimales = prixSur6Decimales;
        }

        public bool AvecFournisseurInactif { get; set; }
        public List<int> FournisseursIdExclus { get; set; }

        /// <summary>
        /// Chooses the per-supplier columns of the table built from the view: Base gives price and
        /// Tarif; AvecMarqueEtRef gives brand, reference and price; AvecRefEtPCB gives reference,
        /// PCB and price; AvecMarqueRefDesigEtPCB gives brand, reference, designation, PCB and
        /// price.
        /// </summary>
        public enum EnumColonnes
        {
            Base,
            AvecMarqueEtRef,
            AvecRefEtPCB,
            AvecMarqueRefDesigEtPCB
        }
        public EnumColonnes Colonnage { get; set; }

        public TypeFournisseur PourFournisseur { get; set; }
        public bool EstSelection { get; set; }
        public bool PrixSur6Decimales { get; set; }
    }
    public static class MercurialeHelper
    {
        /// <summary>
        /// Index of the first supplier block in a row; every supplier getter adds its offset to it,
        /// and since it is a writable static, a change shifts all lookups at once.
        /// </summary>
        public static int PremiereColonneInfoFournisseur = 6;

        public const string EnteteTarif = "Tarif";
        public const string EnteteReference = "Référence";
        public const string EnteteMarque = "Marque";
        public const string EntetePCB = "PCB";
        public const string EnteteDesignation = "Desig";

        /// <summary>
        /// The best price is the row's last cell; an empty cell reads as 0.
        /// </summary>
        public static decimal ObtenirMeilleurPrix(this List<string> ligneMercuriale)
        {
            return ligneMercuriale.Last().ToDecimal();
        }

        public static decimal ObtenirMeilleurPrix(this List<string> ligneMercuriale, VueMercuriale vm)
        {
            return ligneMercuriale.Last().ToDecimal();
        }

        /// <summary>
        /// Computes the lowest positive sale price over the first nbFournisseur blocks rather than
        /// reading the stored best price. Example: prices empty, 4.5 and 3.2 give 3.2, because
        /// empty reads as 0 and is skipped; with no positive price the result is 0.
        /// </summary>
        public static decimal ObtenirMeilleurPrix(this List<string> ligneMercuriale, int nbFournisseur, int colParFournisseur)
        {
            decimal meilleurPrix = 0;

            for (int i = 0; i < nbFournisseur; i++)
            {
                decimal prix = ligneMercuriale.ObtenirPrixVente(i, colParFournisseur);

                if (prix > 0)
                {
                    if (meilleurPrix == 0 || prix < meilleurPrix)
                        meilleurPrix = prix;
                }
            }
            return meilleurPrix;
        }

        public static string ObtenirMeilleurPrixCommeChaine(this List<string> ligneMercuriale)
        {
            return ligneMercuriale.Last();
        }
        /// <summary>
        /// Cell 4 holds the designation, without the indentation added when building the table.
        /// </summary>
        public static string ObtenirDesignation(this List<string> ligneMercuriale)
        {
            return ligneMercuriale[4];
        }
        /// <summary>
        /// A null row gives an empty UC; otherwise cell 3 is returned.
        /// </summary>
        public static string ObtenirUC(this List<string> ligneMercuriale)
        {
            if (ligneMercuriale == null) return "";
            return ligneMercuriale[3];
        }
        /// <summary>
        /// Cell 0 is the row's id; category and subcategory rows use it too, as Id in the table.
        /// </summary>
        public static string ObtenirProduitId(this List<string> ligneMercuriale)
        {
            return ligneMercuriale[0];
        }
        /// <summary>
        /// Steps through the supplier id cells by nbColParFournisseur and returns the 0-based block
        /// position, or -1 if the id is absent. Example: with 5 columns, ids sit at 6, 11 and 16,
        /// so an id found at 11 gives 1. A non-numeric id cell makes Convert.ToInt32 throw.
        /// </summary>
        public static int ObtenirPositionPourFournisseur(this List<string> ligneMercuriale, int fournisseurId, int nbColParFournisseur)
        {
            int positionFournisseur = 0;
            for (int i = PremiereColonneInfoFournisseur; i < ligneMercuriale.Count; i += nbColParFournisseur)
            {
                if (Convert.ToInt32(ligneMercuriale[i]) == fournisseurId)
                {
                    return positionFournisseur;
                }
                positionFournisseur++;
            }
            return -1;
        }
        /// <summary>
        /// The id is the first cell of its block: position 2 with 5 columns reads cell 6 + 10 = 16.
        /// </summary>
        public static int ObtenirFournisseurId(this List<string> ligneMercuriale, int position, int nbColParFournisseur)
        {
            return Convert.ToInt32(ligneMercuriale[PremiereColonneInfoFournisseur + (position * nbColParFournisseur)]);
        }

        /// <summary>
        /// The tarif id sits 2 cells into the block.
        /// </summary>
        public static string ObtenirTarifId(this List<string> ligneMercuriale, int position, int nbColParFournisseur)
        {
            return Convert.ToString(ligneMercuriale[PremiereColonneInfoFournisseur + 2 + (position * nbColParFournisseur)]);
        }
        /// <summary>
        /// Cell 1 is cast to the enum as an integer, with no check that the value is defined.
        /// </summary>
        public static EHierarchieProduit ObtenirHierarchieProduit(this List<string> ligneMercuriale)
        {
            return (EHierarchieProduit)Convert.ToInt32(ligneMercuriale[1]);
        }

        public static string ObtenirIndicateurNouveau(this List<string> ligneMercuriale)
        {
            return ligneMercuriale[2];
        }
        /// <summary>
        /// Parsed through ToDecimal, so an empty price gives 0.
        /// </summary>
        public static decimal ObtenirPrixVente(this List<string> ligneMercuriale, int position, int nbColParFournisseur)
        {
            return ligneMercuriale.ObtenirPrixVenteCommeChaine(position, nbColParFournisseur).ToDecimal();
        }

        /// <summary>
        /// The type is the second-to-last cell, just before the best price.
        /// </summary>
        public static string ObtenirType(this List<string> ligneMercuriale)
        {
            return ligneMercuriale[ligneMercuriale.Count - 2];
        }

        /// <summary>
        /// Separators are normalised by NormaliserSepDecimal before Convert.ToDecimal, which parses
        /// with the current culture; null or empty input yields 0 rather than an exception.
        /// </summary>
        private static decimal ToDecimal(this string valeur)
        {
            if (string.IsNullOrEmpty(valeur))
                return 0;
            else
                return Convert.ToDecimal(valeur.NormaliserSepDecimal());
        }
        /// <summary>
        /// The sale price sits 1 cell into the block; null is returned as an empty string.
        /// </summary>
        public static string ObtenirPrixVenteCommeChaine(this List<string> ligneMercuriale, int position, int nbColParFournisseur)
        {
            var valeur = ligneMercuriale[PremiereColonneInfoFournisseur + 1 + (position * nbColParFournisseur)];
            if (string.IsNullOrEmpty(valeur))
                return string.Empty;
            else
                return valeur;
        }

        public static string ObtenirReference(this List<string> ligneMercuriale, int position, int nbColParFournisseur)
        {
            return ligneMercuriale[PremiereColonneInfoFournisseur + 3 + (position * nbColParFournisseur)];
        }
        /// <summary>
        /// The brand is at offset 4; with AvecRefEtPCB that cell holds the PCB instead.
        /// </summary>
        public static string ObtenirMarque(this List<string> ligneMercuriale, int position, int nbColParFournisseur)
        {
            return ligneMercuriale[PremiereColonneInfoFournisseur + 4 + (position * nbColParFournisseur)];
        }
        /// <summary>
        /// Ignores any caller width and uses a fixed one per layout: AvecRefEtPCB has the PCB at
        /// offset 4 in blocks of 5, and AvecMarqueRefDesigEtPCB has it at 6 in blocks of 7.
        /// Example: AvecRefEtPCB at position 1 reads cell 6 + 4 + 5 = 15. Other layouts have no PCB
        /// and throw ArgumentException.
        /// </summary>
        public static string ObtenirPCB(this List<string> ligneMercuriale, int position, ParametreCreationMercuriale.EnumColonnes colonnage)
        {
            int positionColonnePCB;
            int totalFournisseurEtTarifIds;

            switch (colonnage)
            {
                case ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB:
                    positionColonnePCB = 4;
                    totalFournisseurEtTarifIds = 5;
                    break;
                case ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB:
                    positionColonnePCB = 6;
                    totalFournisseurEtTarifIds = 7;
                    break;
                default:
                    throw new ArgumentException();
            }

            int positionDansLigneFournisseur = positionColonnePCB + position * totalFournisseurEtTarifIds;
            return ligneMercuriale[PremiereColonneInfoFournisseur + positionDansLigneFournisseur];
        }

        /// <summary>
        /// Only AvecMarqueRefDesigEtPCB carries a per-supplier designation, at offset 5 in blocks
        /// of 7, so position 0 reads cell 11.
        /// </summary>
        public static string ObtenirDesignationTarif(this List<string> ligneMercuriale, int position, ParametreCreationMercuriale.EnumColonnes colonnage)
        {
            int positionColonneDesignation;
            int totalFournisseurEtTarifIds;

            switch (colonnage)
            {
                case ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB:
                    positionColonneDesignation = 5;
                    totalFournisseurEtTarifIds = 7;
                    break;
                default:
                    throw new ArgumentException();
            }

            int positionDansLigneFournisseur = positionColonneDesignation + position * totalFournisseurEtTarifIds;
            return ligneMercuriale[PremiereColonneInfoFournisseur + positionDansLigneFournisseur];
        }

        /// <summary>
        /// Reads the same cell as ObtenirPCB but parses it directly with Convert.ToDecimal in the
        /// current culture, without the empty check and separator normalisation done by ToDecimal.
        /// </summary>
        public static decimal ObtenirPCBEnDecimal(this List<string> ligneMercuriale, int position, ParametreCreationMercuriale.EnumColonnes colonnage)
        {
            int positionColonnePCB;
            int totalFournisseurEtTarifIds;

            switch (colonnage)
            {
                case ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB:
                    positionColonnePCB = 4;
                    totalFournisseurEtTarifIds = 5;
                    break;
                case ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB:
                    positionColonnePCB = 6;
                    totalFournisseurEtTarifIds = 7;
                    break;
                default:
                    throw new ArgumentException();
            }

            int positionDansLigneFournisseur = positionColonnePCB + position * totalFournisseurEtTarifIds;
            return Convert.ToDecimal(ligneMercuriale[PremiereColonneInfoFournisseur + positionDansLigneFournisseur]);
        }

        /// <summary>
        /// Adds the columns first, then one object array per row whose values must follow the
        /// column order exactly, since Rows.Add fills columns by position. sansFournisseur drops
        /// all supplier and best-price columns.
        /// </summary>
        public static DataTable ConvertirVueVersDataTable(VueMercuriale vm, bool sansFournisseur = false)
        {
            Stopwatch chrono = new Stopwatch();
            chrono.Start();
            // The table is placed in a DataSet because the parent-child DataRelation added at the
            // end must belong to one.
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            ds.Tables.Add(dt);
            // These leading columns match the first four values of every row: new indicator,
            // indented designation, hierarchy and UC.
            dt.Columns.Add(" ", typeof(String));
            dt.Columns.Add("Désignation", typeof(string));
            dt.Columns.Add("HierarchieProduit", typeof(int));
            dt.Columns.Add("UC", typeof(string));

            int NbFournisseur;
            // Filler for category rows, with one empty string per supplier column: 2 for Base, 3
            // for AvecMarqueEtRef or AvecRefEtPCB, and 5 for AvecMarqueRefDesigEtPCB, matching the
            // columns added below.
            List<string> colonnesVides = new List<string>();

            if (!sansFournisseur)
            {
                foreach (string nomFournisseur in vm.Fournisseurs)
                {
                    if (vm.Colonnage != ParametreCreationMercuriale.EnumColonnes.Base)
                    {
                        colonnesVides.Add(string.Empty);
                        colonnesVides.Add(string.Empty);
                        if (vm.Colonnage == ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB)
                        {
                            colonnesVides.Add(string.Empty);
                            colonnesVides.Add(string.Empty);
                        }
                    }
                    else
                        colonnesVides.Add(string.Empty);

                    colonnesVides.Add(string.Empty);

                    // Any value outside the four known layouts throws ArgumentException.
                    switch (vm.Colonnage)
                    {
                        case ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB:
                            dt.Columns.Add(EnteteReference + nomFournisseur, typeof(string));
                            dt.Columns.Add(EntetePCB + nomFournisseur, typeof(string));
                            break;
                        case ParametreCreationMercuriale.EnumColonnes.AvecMarqueEtRef:
                        case ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB:
                            dt.Columns.Add(EnteteMarque + nomFournisseur, typeof(string));
                            dt.Columns.Add(EnteteReference + nomFournisseur, typeof(string));
                            if (vm.Colonnage == ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB)
                            {
                                dt.Columns.Add(EnteteDesignation + nomFournisseur, typeof(string));
                                dt.Columns.Add(EntetePCB + nomFournisseur, typeof(string));
                            }
                            break;
                        case ParametreCreationMercuriale.EnumColonnes.Base:
                            break;
                        default:
                            throw new ArgumentException();
                    }

                    // The price column is named after the supplier alone; Base adds a Tarif column
                    // after it for the tarif id.
                    dt.Columns.Add(nomFournisseur, typeof(string));
                    if (vm.Colonnage == ParametreCreationMercuriale.EnumColonnes.Base)
                        dt.Columns.Add(EnteteTarif + nomFournisseur, typeof(string));
                }
            }
            // Set even when sansFournisseur is true, so product rows still collect references and
            // brands per supplier.
            NbFournisseur = vm.Fournisseurs.Count;

            // Trailing columns, in row order: Id, ParentId, MeilleurPrix when suppliers are shown,
            // then the accent-free designation, Type and Refs.
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("ParentId", typeof(string));

            if (!sansFournisseur)
                dt.Columns.Add("MeilleurPrix", typeof(string));
            dt.Columns.Add("DesignationSansAccents", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("Refs", typeof(string));

            // Latest category id and latest subcategory id seen. Rows are expected in the order
            // category, subcategory, products, and a product's parent is the subcategory if one
            // followed the last category, otherwise the category.
            string dernierePrimaryKey = null;
            string dernierePrimaryKey2 = null;

            foreach (var ligne in vm.LigneProduits)
            {
                string sRefs = "";
                var hierarchie = ObtenirHierarchieProduit(ligne);
                string blanc = "";
                // Indentation by level: none for a category, two spaces for a subcategory, four
                // for anything else.
                if (hierarchie != EHierarchieProduit.Categorie)
                {
                    blanc += "  ";
                    if (hierarchie != EHierarchieProduit.SousCategorie)
                    {
                        blanc += "  ";
                    }
                }

                List<object> lesDonnees = new List<object>() { ObtenirIndicateurNouveau(ligne), (blanc + ObtenirDesignation(ligne)), hierarchie };

                switch (hierarchie)
                {
                    case EHierarchieProduit.Produit:
                        lesDonnees.Add(ObtenirUC(ligne));
                        // Refs collects the trimmed references and lowercased brands of all
                        // suppliers, separated by spaces, as searchable text.
                        for (int ii = 0; ii < NbFournisseur; ii++)
                        {
                            string refe = "";
                            if (vm.Colonnage != ParametreCreationMercuriale.EnumColonnes.Base)
                            {
                                refe = ligne.ObtenirReference(ii, vm.NbColParFournisseur)?.Trim();
                                if (!string.IsNullOrWhiteSpace(refe))
                                    sRefs += refe + " ";
                                // With AvecRefEtPCB the cell after the reference is the PCB, not a brand.
                                if (vm.Colonnage != ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB)
                                {
                                    var marque = ObtenirMarque(ligne, ii, vm.NbColParFournisseur)?.Trim().ToLowerInvariant();
                                    if (!string.IsNullOrWhiteSpace(marque))
                                        sRefs += marque + " ";
                                }
                            }
                            if (!sansFournisseur)
                            {
                                var stPrixVente = ligne.ObtenirPrixVenteCommeChaine(ii, vm.NbColParFournisseur);
                                // With a price, cells go in the layout's column order: brand and
                                // reference, or reference and PCB, then the price, and for Base
                                // the tarif id.
                                if (!string.IsNullOrWhiteSpace(stPrixVente))
                                {
                                    switch (vm.Colonnage)
                                    {
                                        case ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB:
                                            throw new NotImplementedException();
                                        case ParametreCreationMercuriale.EnumColonnes.AvecMarqueEtRef:
                                            lesDonnees.Add(ObtenirMarque(ligne, ii, vm.NbColParFournisseur));
                                            lesDonnees.Add(refe);
                                            break;
                                        case ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB:
                                            lesDonnees.Add(refe);
                                            lesDonnees.Add(ligne.ObtenirPCB(ii, vm.Colonnage));
                                            break;
                                    }
                                    lesDonnees.Add(stPrixVente);
                                    if (vm.Colonnage == ParametreCreationMercuriale.EnumColonnes.Base)
                                        lesDonnees.Add(ligne.ObtenirTarifId(ii, vm.NbColParFournisseur));
                                }
                                else
                                {
                                    // Without a price, the same number of empty cells keeps later
                                    // values in their columns.
                                    if (vm.Colonnage != ParametreCreationMercuriale.EnumColonnes.Base)
                                    {
                                        lesDonnees.Add(string.Empty);
                                        lesDonnees.Add(string.Empty);
                                        if (vm.Colonnage == ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB)
                                        {
                                            lesDonnees.Add(string.Empty);
                                            lesDonnees.Add(string.Empty);
                                        }
                                    }
                                    lesDonnees.Add(string.Empty);
                                    if (vm.Colonnage == ParametreCreationMercuriale.EnumColonnes.Base)
                                        lesDonnees.Add(string.Empty);
                                }
                            }
                        }
                        lesDonnees.Add(ObtenirProduitId(ligne));
                        // ParentId is the subcategory if one was set since the last category,
                        // otherwise the category, and null if no category came before.
                        lesDonnees.Add(dernierePrimaryKey2 ?? dernierePrimaryKey);
                        if (!sansFournisseur)
                        {
                            // Meilleur Prix
                            lesDonnees.Add(ObtenirMeilleurPrixCommeChaine(ligne));
                        }
                        break;
                    case EHierarchieProduit.Categorie:
                        // A category is a root: its id becomes the current parent and its own Id,
                        // the subcategory is reset, ParentId is null and the best price is 0.
                        dernierePrimaryKey = ObtenirProduitId(ligne);
                        dernierePrimaryKey2 = null;
                        lesDonnees.Add(string.Empty);
                        lesDonnees.AddRange(colonnesVides);
                        lesDonnees.Add(dernierePrimaryKey);
                        lesDonnees.Add(null);
                        if (!sansFournisseur)
                        {
                            lesDonnees.Add(0.ToString());
                        }
                        break;
                    case EHierarchieProduit.SousCategorie:
                        // A subcategory's parent is the latest category, and it becomes the parent
                        // of the products that follow.
                        dernierePrimaryKey2 = ObtenirProduitId(ligne);
                        lesDonnees.Add(string.Empty);
                        lesDonnees.AddRange(colonnesVides);
                        lesDonnees.Add(dernierePrimaryKey2);
                        lesDonnees.Add(dernierePrimaryKey);
                        if (!sansFournisseur)
                        {
                            lesDonnees.Add(0.ToString());
                        }
                        break;
                }

                // Every row, whatever its level, ends with the accent-free designation, the type
                // and Refs.
                lesDonnees.Add(ObtenirDesignation(ligne).EnleverAccents());
                lesDonnees.Add(ligne.ObtenirType());
                lesDonnees.Add(sRefs);

                dt.Rows.Add(lesDonnees.ToArray());
            }

            // With constraints enabled, adding the relation puts a unique constraint on Id and a
            // foreign key on ParentId, so duplicate ids or a ParentId without a matching Id make
            // Add throw; rows with a null ParentId are roots. Nested places children under their
            // parents when the data is written as XML.
            DataRelation relation = new DataRelation("ParentChild", dt.Columns["Id"], dt.Columns["ParentId"], true);
            relation.Nested = true;
            ds.Relations.Add(relation);
            chrono.Stop();

            return dt;
        }
    }
}
