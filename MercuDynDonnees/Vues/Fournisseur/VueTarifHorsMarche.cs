/*
 * Editable view of an off-market price entry, copied field by field from a Tarif and carrying data
 * contract and validation attributes. Only DataMember properties are serialized, and the
 * StringLength limits apply when DataAnnotations validation runs.
 */
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Tarifs;
using Newtonsoft.Json;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace MercuDynDonnees.Vues.Fournisseur
{
    [DataContract]
    public class VueTarifHorsMarche
    {
        /// <summary>
        /// Leaves every property at its default value.
        /// </summary>
        public VueTarifHorsMarche()
        {

        }

        /// <summary>
        /// Copies eight fields from the price entry: id, designation, brand, reference, purchase
        /// price, supplier id, product id and PCB.
        /// </summary>
        public VueTarifHorsMarche(MercuDynDonnees.Modeles.Tarifs.Tarif ta)
        {
            this.Id = ta.Id;
            this.Designation = ta.Designation;
            this.Marque = ta.Marque;
            this.Reference = ta.Reference;
            this.PrixAchat = ta.PrixAchat;
            this.FournisseurId = ta.FournisseurId;
            this.ProduitId = ta.ProduitId;
            this.PCB = ta.PCB;
        }

        /// <summary>
        /// Key marks this string as the identifier for DataAnnotations-based tooling.
        /// </summary>
        [DataMember]
        [Key]
        [TableColumn(TableColumnType.Id)]
        public string Id { get; set; }
        [DataMember]
        [DisplayName("Désignation")]
        [StringLength(120)]
        public string Designation { get; set; }
        [DataMember]
        public int FournisseurId { get; set; }
        [DataMember]
        [StringLength(40)]
        public string Marque { get; set; }
        [DataMember]
        public decimal PCB { get; set; }
        [DataMember]
        [DisplayName("Prix achat")]
        public decimal PrixAchat { get; set; }
        [DataMember]
        public string ProduitId { get; set; }
        [DataMember]
        [DisplayName("Référence")]
        [StringLength(20)]
        public string Reference { get; set; }
    }
}
