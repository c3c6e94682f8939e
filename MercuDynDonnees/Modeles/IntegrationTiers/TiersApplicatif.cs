/*
 * Describes an outside application by a short string key and a label, and groups the supplier and
 * product mappings tied to it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MercuDynDonnees.Modeles.IntegrationTiers
{
    public class TiersApplicatif
    {
        /// <param name="id">l'Id doit faire entre 3 et 15 caractère</param>
        public TiersApplicatif(string id, string description)
        {
            this.Id = id;
            this.Description = description;
        }

        public TiersApplicatif()
        {
        }

        /// <summary>
        /// Required key of 3 to 15 characters; the constructor does not check this, only attribute
        /// validation does.
        /// </summary>
        [Required]
        [Key]
        [StringLength(15, MinimumLength = 3)]
        public string Id { get; set; }

        [Required]
        [StringLength(100)]
        public string Description { get; set; }

        public virtual List<TiersFournisseur> Fournisseurs { get; set; }

        public virtual List<TiersProduit> Produits { get; set; }

    }
}
