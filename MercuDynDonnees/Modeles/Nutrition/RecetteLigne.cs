/*
 * Represents one line of a recipe: a quantity of either an ingredient or a sub-recipe, chosen
 * through IngredientId or SousRecetteId. Element exposes whichever one applies through the common
 * interface. GetQuantite scales the base Quantite by the portion ratio of a guest type, found in
 * the owning Recette's QuantitesAssiettes, which must be loaded.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;

namespace MercuDynDonnees.Modeles.Nutrition
{
    public partial class RecetteLigne
    {
        #region Constructeur

        /// <summary>
        /// Element cached by the Element setter; when it is null, the getter falls back to the
        /// navigation properties.
        /// </summary>
        private ICommunIngredientRecette _element;

        public RecetteLigne()
        {
        }

        public RecetteLigne(int? ingredientId, int? sousRecetteId, decimal quantite)
        {
            IngredientId = ingredientId;
            SousRecetteId = sousRecetteId;
            Quantite = quantite;
        }

        public RecetteLigne(ICommunIngredientRecette element, decimal quantite)
        {
            Element = element;
            Quantite = quantite;
        }

        public RecetteLigne(int recetteId, int? ingredientId, int? sousRecetteId, decimal quantite) : this(ingredientId, sousRecetteId, quantite)
        {
            RecetteId = recetteId;
        }

        public RecetteLigne(int recetteId, ICommunIngredientRecette element, decimal quantite) : this(element, quantite)
        {
            RecetteId = recetteId;
        }

        #endregion Constructeur

        #region Donnees EF

        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [DataMember]
        public int? IngredientId { get; set; }

        [ForeignKey("IngredientId")]
        public virtual Produit.Ingredient Ingredient { get; set; }

        [DataMember]
        public int? SousRecetteId { get; set; }

        [ForeignKey("SousRecetteId")]
        public virtual Recette SousRecette { get; set; }

        [NotMapped]
        public ICommunIngredientRecette Element
        {
            // An explicitly set element wins. Otherwise IngredientId decides: a non-null id
            // returns Ingredient, else SousRecette, which may also be null.
            get => _element ?? (IngredientId != null ? (ICommunIngredientRecette)Ingredient : SousRecette);
            set
            {
                if (ReferenceEquals(value, _element))
                {
                    return;
                }
                // Only a navigation property is assigned here; IngredientId, SousRecetteId and the
                // other navigation stay unchanged.
                _element = value;
                // Type test, so a subclass or EF proxy type also enters this branch.
                if (_element is Produit.Ingredient && !ReferenceEquals(_element, Ingredient))
                {
                    Ingredient = _element as Produit.Ingredient;
                    return;
                }
                if (_element is Recette && !ReferenceEquals(_element, SousRecette))
                {
                    SousRecette = _element as Recette;
                }
            }
        }

        [DataMember]
        public int RecetteId { get; set; }

        [ForeignKey("RecetteId")]
        public virtual Recette Recette { get; set; }

        public decimal Quantite { get; set; }
        #endregion Données EF

        public decimal GetQuantite(QuantiteAssiette qte = null)
        {
            // Example: a Quantite of 0.5 with a portion Ratio of 0.75 gives 0.375; with no
            // portion, the base quantity is returned.
            return Quantite * (qte?.Ratio ?? 1m);
        }

        public decimal GetQuantite(TypeConvive tc)
        {
            return GetQuantite(tc?.Id);
        }

        public decimal GetQuantite(int? idTypeConvive)
        {
            // With SingleOrDefault, no match returns the base quantity, and a null id never
            // matches. Two portions for the same guest type throw InvalidOperationException.
            var qte = Recette.QuantitesAssiettes.SingleOrDefault(x => x.TypeConviveId == idTypeConvive);
            return GetQuantite(qte);
        }
    }
}
