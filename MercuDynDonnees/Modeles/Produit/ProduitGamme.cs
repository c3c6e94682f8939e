/*
 * Maps a row with its own integer Id that points at one product through a string key and at one
 * range through an integer key. Each foreign key attribute names the navigation property, and each
 * navigation names its key back.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using MercuDynDonnees.Modeles.Familles;

namespace MercuDynDonnees.Modeles.Produit
{
    /// <summary>
    /// Link row between a product and a range, with Indice as its position.
    /// </summary>
    public class ProduitGamme
    {
        public ProduitGamme()
        {
        }

        /// <summary>
        /// Indice is not set here, so it stays at zero.
        /// </summary>
        public ProduitGamme(string produitId, int gammeId)
        {
            this.ProduitId = produitId;
            this.GammeId = gammeId;
        }

        public int Id { get; set; }

        [ForeignKey("Produit")]
        public string ProduitId { get; set; }

        [ForeignKey("Gamme")]
        public int GammeId { get; set; }

        [ForeignKey("ProduitId")]
        public virtual ProduitAbstrait Produit { get; set; }

        [ForeignKey("GammeId")]
        public virtual Gamme Gamme { get; set; }

        [DefaultValue(0)]
        public int Indice { get; set; }
    }
}
