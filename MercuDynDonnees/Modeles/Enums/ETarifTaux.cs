namespace MercuDynDonnees.Modeles.Enums
{
    /// <summary>
    /// Taux particuliers des fournisseurs, désignés par leur identifiant
    /// </summary>
    public enum ETarifTaux
    {
        Complet
    }
}
