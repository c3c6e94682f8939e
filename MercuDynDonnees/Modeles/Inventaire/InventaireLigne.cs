/*
 * One counted product within an inventory, with its unit purchase price, quantity and display
 * order; it is built either empty or from a view row, optionally tied to an inventory id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using IxneRo.Interface;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Inventaire;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Inventaire
{
    using System;
    using System.Diagnostics;

    [DebuggerDisplay("{ProduitId} {Produit.Designation} {Quantite} {PrixAchat}€")]
    [DataContract]
    public class InventaireLigne : IAvecIndice
    {
        public InventaireLigne(VueInventaireLigne il)
        {
            ProduitId = il.ProduitId;
            // A missing price in the view becomes 0 rather than null.
            PrixAchat = il.PrixAchat.GetValueOrDefault();
            Quantite = il.Quantite;
            Indice = il.Indice;
        }

        public InventaireLigne()
        {
        }

        /// <summary>
        /// Runs the copy constructor first, then sets the owning inventory id, which validation
        /// requires.
        /// </summary>
        public InventaireLigne(VueInventaireLigne il, string inventaireId) : this(il)
        {
            InventaireId = inventaireId;
        }

        /// <summary> pk </summary>
        [Key]
        public int Id { get; set; }

        [ForeignKey("Inventaire")]
        [DataMember]
        [Required]
        public string InventaireId { get; set; }

        [DataMember] public String ProduitId { get; set; }

        /// <summary>
        /// Loaded product data is left out of JSON and, lacking DataMember, out of data contract
        /// serialization, so the line carries the product only through ProduitId.
        /// </summary>
        [JsonIgnore]
        public ProduitAbstrait Produit { get; set; }

        [ForeignKey("InventaireId")]
        [JsonIgnore]
        public virtual Inventaire Inventaire { get; set; }

        /// <summary> Prix d'achat de l'article lors de la saisie d'inventaire </summary>
        [DataMember]
        public decimal PrixAchat { get; set; }

        /// <summary> Quantité acheté de l'article </summary>
        [DataMember]
        public decimal Quantite { get; set; }


        /// <summary>
        /// Visible is not copied from the view, so lines built from one start with false.
        /// </summary>
        [DataMember]
        public bool Visible { get; set; }

        /// <summary> indice </summary>
        public int Indice { get; set; }
    }
}
