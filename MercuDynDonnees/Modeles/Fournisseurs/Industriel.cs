namespace MercuDynDonnees.Modeles.Fournisseurs
{
    /// <summary>
    /// Fournisseur de produits spéciaux.
    /// </summary>
    public class Industriel : FournisseurAbstrait
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Industriel"/> class.
        /// </summary>
        public Industriel()
        {
            //Maj des flags
            ASpeciaux = true;
            AMercurialeComparative = false;
        }
    }
}
