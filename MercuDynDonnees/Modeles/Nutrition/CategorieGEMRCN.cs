/*
 * Names a category that is linked many-to-many to guest types, recipe components and recipes. Each
 * link is paired through InverseProperty with the matching collection on the other entity. Both
 * constructors create empty lists, so the navigation collections are not null on a new instance.
 */
using MercuDynDonnees.Modeles.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using MercuDynDonnees.Modeles.Nutrition;

namespace MercuDynDonnees.Modeles.Nutrition
{
    public class CategorieGEMRCN
    {
        #region Données EF

        /// <summary>
        /// Marked obsolete so direct calls raise a compiler warning; the overload taking a name is
        /// the one that sets Nom.
        /// </summary>
        [Obsolete("Uniquement pour WCF et EF)")]
        public CategorieGEMRCN()
        {
            TypesConvives = new List<TypeConvive>();
            Composantes = new List<Composante>();
            Recettes = new List<Recette>();
        }

        public CategorieGEMRCN(string nom)
        {
            Nom = nom;
            TypesConvives = new List<TypeConvive>();
            Composantes = new List<Composante>();
            Recettes = new List<Recette>();
        }

        public int Id { get; set; }

        [Required(ErrorMessage = "Le nom est obligatoire")]
        [StringLength(150, ErrorMessage = "Le nom ne doit pas dépasser 150 caractères")]
        public string Nom { get; set; }

        public int Frequence { get; set; }

        [InverseProperty("Categories")]
        public virtual List<TypeConvive> TypesConvives { get; set; }

        [InverseProperty("Categories")]
        public virtual List<Composante> Composantes { get; set; }

        [InverseProperty("CategoriesGEMRCN")]
        public virtual List<Recette> Recettes { get; set; }

        #endregion
    }
}
