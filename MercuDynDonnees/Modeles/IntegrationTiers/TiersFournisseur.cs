/*
 * Maps a platform supplier, by its integer id, to the code an outside application gives it, and
 * records which application and user the mapping belongs to.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Modeles.IntegrationTiers
{
    public class TiersFournisseur
    {
        public TiersFournisseur()
        {
        }

        public TiersFournisseur(string tiersApplicatifId, int agapFournisseurId, int utilisateurId, string fournisseurTiersId)
        {
            this.TiersApplicatifId = tiersApplicatifId;
            this.AgapFournisseurId = agapFournisseurId;
            this.UtilisateurId = utilisateurId;
            this.FournisseurTiersId = fournisseurTiersId;
        }

        [Key]
        public int Id { get; set; }

        public string TiersApplicatifId { get; set; }

        /// <summary>
        /// The ForeignKey attributes here and on AgapFournisseur name each other, pairing this
        /// integer with the navigation property.
        /// </summary>
        [ForeignKey("AgapFournisseur")]
        [Required]
        public int AgapFournisseurId { get; set; }

        public int UtilisateurId { get; set; }
        
        /// <summary>
        /// The outside code is kept as text of at most 50 characters, separate from the integer
        /// supplier key.
        /// </summary>
        [Required]
        [StringLength(50)]
        public string FournisseurTiersId { get; set; }

        [ForeignKey("AgapFournisseurId")]
        public virtual Fournisseur AgapFournisseur { get; set; }

        public virtual TiersApplicatif TiersApplicatif { get; set; }

        public virtual Utilisateur.Utilisateur Utilisateur { get; set; }

    }
}
