namespace MercuDyn4.Classes.API
{
    /// <summary>
    /// Constante qui liste toutes les URLS (demandes) utilisées dans l'application
    /// </summary>
    static class ConstantesURL
    {                       
        /// <summary>
        /// Pour obtenir le produit minimum d'un code national et d'un établissement
        /// </summary>
        internal static string FournisseurMinimum = "fournisseur/minimum/{0}";

        /// <summary>
        /// Pour obtenir les fournisseurs minimums d'un etablissement
        /// </summary>
        internal static string FournisseursMinimums = "fournisseur/minimums/{0}";

        /// <summary>
        /// On obtien le produit minimum
        /// </summary>
        internal static string ObtenirProduitMinimum = "mercuriale/produitMinimum/";
                
        /// <summary>
        /// On obtient le fournisseur lié a un établissement
        /// </summary>
        internal static string ObtenirFournisseurPourEtab = "fournisseur/";

        /// <summary>
        /// On obtient les famille pour un catalogue
        /// </summary>
        public static string ObtenirFamilles = "famille/toutes";

        /// <summary>
        /// On obtient les familles avec gammes AP
        /// </summary>
        public static string ObtenirFamillesEtGammes = "famille/toutesFamillesEtGammes";

        /// <summary>
        /// On obtient les familles pour un établissement
        /// </summary>
        public static string ObtenirFamillesPourEtab = "famille/pourEtab/";

        /// <summary>
        /// On obtient les familles avec gammes AP pour un établissement
        /// </summary>
        public static string ObtenirFamillesEtGammesPourEtab = "famille/famillesEtGammesPourEtab/";

        /// <summary>
        /// On demande la mercuriale d'un établissement.
        /// </summary>
        public static string ObtenirMercuriale = "mercuriale";
    }
}
