/*
 * Represents a recipe component linked many-to-many to recipes and to CategorieGEMRCN categories,
 * with a database-generated Id and a name of at most 80 characters. Both constructors start with
 * empty Recettes and Categories lists, so links can be added before saving without a null check.
 */
using MercuDynDonnees.Modeles.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace MercuDynDonnees.Modeles.Nutrition
{
    public class Composante
    {
        #region Données EF

        [Obsolete("Uniquement pour WCF et EF")]
        public Composante()
        {
            Recettes = new List<Recette>();
            Categories = new List<CategorieGEMRCN>();
        }

        public Composante(string nom)
        {
            Nom = nom;
            Recettes = new List<Recette>();
            Categories = new List<CategorieGEMRCN>();
        }

        /// <summary>
        /// Identity column: the database assigns the value on insert, so it stays 0 on a new
        /// instance until saved.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required(ErrorMessage = "Le nom est obligatoire")]
        [StringLength(80, ErrorMessage = "Le nom ne doit pas dépasser 80 caractères")]
        public string Nom { get; set; }

        [InverseProperty("Composantes")]
        public virtual List<Recette> Recettes { get; set; }
        
        [InverseProperty("Composantes")]
        public virtual List<CategorieGEMRCN> Categories { get; set; }
        #endregion
    }
}
