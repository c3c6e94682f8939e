using System.Diagnostics;

namespace MercuDynDonnees.Vues.Statistiques
{
    /// <summary>
    /// One row of a supplier's sales spreadsheet for the hit parade.
    /// </summary>
    [DebuggerDisplay("{ReferenceUnique} {Designation} CA:{CA}")]
    public class VueHitParadeProduitFournisseur
    {
        public int FournisseurId { get; set; }

        /// <summary> Référence du produit chez le fournisseur </summary>
        public string ReferenceFourn { get; set; }

        /// <summary> Référence et fournisseur, par exemple "0123_7" : clé de rapprochement avec les tarifs </summary>
        public string ReferenceUnique => ReferenceFourn + "_" + FournisseurId;

        public string Designation { get; set; }

        public string Famille { get; set; }

        public string Categorie { get; set; }

        public string SousCategorie { get; set; }

        public string Marque { get; set; }

        public string Industriel { get; set; }

        /// <summary> Unité de commande </summary>
        public string UC { get; set; }

        public decimal PrixUC { get; set; }

        public decimal Quantite { get; set; }

        /// <summary> Chiffre d'affaires </summary>
        public decimal CA { get; set; }

        /// <summary> La ligne correspond à un produit auquel d'autres lignes correspondent aussi </summary>
        public bool NecessiteAttention { get; set; }
    }
}
