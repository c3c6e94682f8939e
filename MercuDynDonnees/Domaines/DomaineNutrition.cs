using System;
using System.Data.Entity;
using System.Linq;
using IxneRo.Interface;
using MercuDynDonnees.Modeles.Produit;

namespace MercuDynDonnees.Domaines
{
    public class DomaineNutrition : Domaine
    {
        public DomaineNutrition(MercuDynContexte contexteDb, IIdentityService identiteService) : base(contexteDb, identiteService)
        {
        }

        /// <summary>
        /// Ajoute des données nutritionnelles à un produit
        /// </summary>
        /// <param name="ingredient">Données nutritionnelles</param>
        /// <returns>ID des données nutritionnelles ajoutées</returns>
        public int AjouterIngredient(Ingredient ingredient)
        {
            return MenuRep.AjouterIngredient(ingredient);
        }

        /// <summary>
        /// Modifie les données nutritionnelles d'un produit à partir de son identifiant
        /// </summary>
        /// <param name="ingredient">Données nutritionnelles concernées (doit contenir un Id)</param>
        public void ModifierIngredient(Ingredient ingredient)
        {
            // Id 0 is rejected because attaching and marking Modified an entity without a key
            // would emit an update matching no row.
            if (ingredient.Id == 0)
            {
                throw new Exception("L'ID doit être fourni");
            }

            // The entity is attached and marked Modified, so every mapped column is overwritten
            // with the values passed in, including fields left at their defaults.
            ContexteDb.Ingredients.Attach(ingredient);
            ContexteDb.Entry(ingredient).State = EntityState.Modified;
            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Obtient les noms d'ingrédients
        /// </summary>
        /// <param name="moderneOnly">True si produit moderne seulement</param>
        /// <param name="avecProduits">True si ingrédient avec produits</param>
        /// <remarks>False si pour le compte du GPMA</remarks>
        /// <param name="lectureSeule">True si doit être non modifiable</param>
        /// <returns>Les ingrédients</returns>
        public IQueryable<Ingredient> ObtenirIngredients(bool moderneOnly, bool avecProduits, bool lectureSeule)
        {
            return MenuRep.ObtenirIngredients(moderneOnly, avecProduits, lectureSeule);
        }
    }
}
