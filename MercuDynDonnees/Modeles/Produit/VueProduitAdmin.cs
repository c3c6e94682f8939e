/*
 * Read-only admin view of a product that adds ranking, a highlight flag and CAAnnee; NotMapped
 * keeps it out of the entity model.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace MercuDynDonnees.Modeles.Produit
{
    using System.Runtime.Serialization;

    [NotMapped]
    public class VueProduitAdmin : ProduitAbstrait
    {
        [DataMember]
        public string Classement { get; set; }

        [DataMember, DefaultValue(0)]
        public bool EstTop { get; set; }

        [DataMember]
        public int CAAnnee { get; set; }
    }
}
