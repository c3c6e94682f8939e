/*
 * Links a supplier to a supplier-side user in table FournisseursGeresPar, one row per pair. The
 * two foreign keys form a composite key ordered FournisseurId then UtilisateurFournisseurId, so
 * the same pair cannot be stored twice. The two-argument constructor fills only the keys and
 * leaves both navigation properties null.
 */
using MercuDynDonnees.Modeles.Utilisateur;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    [Table("FournisseursGeresPar")]
    public class FournisseurGerePar
    {
        [Key]
        [ForeignKey("Fournisseur")]
        [Column(Order = 0)]
        public int FournisseurId { get; set; }
        [ForeignKey("FournisseurId")]
        public virtual FournisseurAbstrait Fournisseur { get; set; }

        [Key]
        [ForeignKey("UtilisateurFournisseur")]
        [Column(Order = 1)]
        public int UtilisateurFournisseurId { get; set; }
        public virtual UtilisateurFournisseur UtilisateurFournisseur { get; set; }

        public FournisseurGerePar()
        {
        }

        public FournisseurGerePar(int fournisseurId, int utilisateurFournisseurId) : this()
        {
            FournisseurId = fournisseurId;
            UtilisateurFournisseurId = utilisateurFournisseurId;
        }
    }
}
