/*
 * Maps a platform product, by its string id, to the code an outside application gives it,
 * recording the application, the user and optionally a supplier.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Modeles.IntegrationTiers
{
    public class TiersProduit
    {

        public TiersProduit()
        {
        }

        public TiersProduit(int utilisateurId, string tiersApplicatifId, string agapProduitId, string produitTiersId, int? fournisseurId)
        {
            this.UtilisateurId = utilisateurId;
            this.TiersApplicatifId = tiersApplicatifId;
            this.AgapProduitId = agapProduitId;
            this.ProduitTiersId = produitTiersId;
            this.FournisseurId = fournisseurId;
        }

        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Nullable, so a mapping may exist without a supplier; unlike TiersFournisseur, it carries
        /// no navigation property to one.
        /// </summary>
        public int? FournisseurId { get; set; }

        public int UtilisateurId { get; set; }

        [Required]
        public string TiersApplicatifId { get; set; }

        /// <summary>
        /// Product keys are strings here, unlike the integer supplier key; the ForeignKey
        /// attributes on this field and on AgapProduit name each other.
        /// </summary>
        [ForeignKey("AgapProduit")]
        [Required]
        public string AgapProduitId { get; set; }


        [Required]
        [StringLength(50)]
        public string ProduitTiersId { get; set; }

        [ForeignKey("AgapProduitId")]
        public virtual Produit.Produit AgapProduit { get; set; }

        public virtual TiersApplicatif TiersApplicatif { get; set; }

        public virtual Utilisateur.Utilisateur Utilisateur { get; set; }

    }
}
