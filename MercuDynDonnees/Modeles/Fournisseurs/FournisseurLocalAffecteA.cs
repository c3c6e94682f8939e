using MercuDynDonnees.Modeles.Utilisateur;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    /// <summary>
    /// Links a local supplier to an establishment; composite key of supplier then establishment.
    /// </summary>
    [Table("FournisseurLocalAffecteAs")]
    [DebuggerDisplay("{FournisseurId} {EtablissementId}")]
    public class FournisseurLocalAffecteA
    {
        public FournisseurLocalAffecteA()
        {
        }

        public FournisseurLocalAffecteA(int fournisseurId, int etablissementId)
        {
            FournisseurId = fournisseurId;
            EtablissementId = etablissementId;
        }

        /// <summary>
        /// Short JSON names "fId" and "eId" keep payloads small; renaming breaks clients reading
        /// them.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        [JsonProperty(PropertyName = "fId")]
        public int FournisseurId { get; set; }

        [Key]
        [Column(Order = 1)]
        [JsonProperty(PropertyName = "eId")]
        public int EtablissementId { get; set; }

        /// <summary>
        /// Navigation pour avoir le fournisseur local dont l'Id est en FournisseurId
        /// </summary>
        /// <value>
        /// The fournisseur.
        /// </value>
        [JsonIgnore]
        public virtual FournisseurLocal Fournisseur { get; set; }

        /// <summary>
        /// Navigation pour avoir l'etablissement dont l'Id est en EtablissementId
        /// </summary>
        /// <value>
        /// The etablissement.
        /// </value>
        [JsonIgnore]
        public Etablissement Etablissement { get; set; }
    }
}
