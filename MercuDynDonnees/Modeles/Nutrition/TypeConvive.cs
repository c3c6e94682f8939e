/*
 * Describes a guest type with a name of at most 50 characters, the recipe portions defined for it
 * and the categories it belongs to. QuantitesParRecette is the one-to-many side of
 * QuantiteAssiette.TypeConvive, and Categories is the many-to-many side of
 * CategorieGEMRCN.TypesConvives. Both constructors create these lists empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace MercuDynDonnees.Modeles.Nutrition
{
    public class TypeConvive
    {
        #region Données EF

        [Obsolete("Uniquement pour WCF et EF)")]
        public TypeConvive()
        {
            QuantitesParRecette = new List<QuantiteAssiette>();
            Categories = new List<CategorieGEMRCN>();
        }

        public TypeConvive(string nom)
        {
            Nom = nom;
            QuantitesParRecette = new List<QuantiteAssiette>();
            Categories = new List<CategorieGEMRCN>();
        }

        /// <summary>
        /// Database-assigned identity, 0 until saved.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required(ErrorMessage = "Le nom est obligatoire")]
        [StringLength(50, ErrorMessage = "Le nom ne doit pas dépasser 50 caractères")]
        public string Nom { get; set; }

        [InverseProperty("TypeConvive")]
        public virtual List<QuantiteAssiette> QuantitesParRecette { get; set; }
        
        [InverseProperty("TypesConvives")]
        public virtual List<CategorieGEMRCN> Categories { get; set; }

        #endregion
    }
}
