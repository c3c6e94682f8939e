/*
 * Plain data holder for IInfoFicheTech: a reference, a supplier id and a path, with no logic of
 * its own.
 */
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.Modeles.Produit
{
    public class FicheTechChemin : IInfoFicheTech
    {
        public string Reference { get; set; }

        public int FournisseurId { get; set; }

        public string Chemin { get; set; }

        public FicheTechChemin()
        {
        }
    }
}
