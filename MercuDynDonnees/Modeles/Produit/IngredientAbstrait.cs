/*
 * Shared ingredient fields: an integer Id, an optional CodeCiqual, a required Nom of at most 120
 * characters, loss percentage, tolerance and a required UniteProduction of at most 10 characters.
 * The parameterless constructor leaves every field at its default. The other two constructors set
 * only CodeCiqual and Nom, and Ingredient passes its constructor arguments straight through to
 * them.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using MercuDynDonnees.Modeles.Nutrition;

namespace MercuDynDonnees.Modeles.Produit
{
    public class IngredientAbstrait : ICommunIngredientRecette
    {
        public IngredientAbstrait()
        {
           
        }

        public IngredientAbstrait(string nom)
        {
            // Null is already the default for int?, so this gives the same state as calling the
            // two-argument constructor with null.
            this.CodeCiqual = null;
            this.Nom = nom;
        }

        public IngredientAbstrait(int? codeCiqual, string nom)
        {
            this.CodeCiqual = codeCiqual;
            this.Nom = nom;
        }

        public int Id { get; set; }

        #region ICommunIngredientRecette materialisées en base

        
        /// <summary>
        /// Code Ciqual (null si absent)
        /// </summary>
        public int? CodeCiqual { get; set; }

        /// <summary>
        /// Désignation de l'ingrédient
        /// </summary>
        [StringLength(120, ErrorMessage = "Longueur max. : 120 caractères"),
         Required(ErrorMessage = "Désignation obligatoire"),
         DataMember]
        public string Nom { get; set; }

        /// <summary>
        /// % de perte sur l'ingrédient
        /// </summary>
        [DataMember, DefaultValue(0)]
        public decimal PourcentagePerte { get; set; }

        /// <summary>
        /// Tolérance sur l'ingrédient
        /// </summary>
        [DataMember, DefaultValue(0)]
        public double Tolerance { get; set; }

        /// <summary>
        /// Unité du produit de l'ingrédient (Kg, Litre)
        /// </summary>
        [Display(Name = "Unité de production")]
        [StringLength(10)]
        [DataMember, Required, UIHint("UniteProductionDropDown")]
        public string UniteProduction { get; set; }

        #endregion
    }
}
