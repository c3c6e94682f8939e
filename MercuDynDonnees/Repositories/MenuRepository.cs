/*
 * Stores and looks up ingredients through the shared context. Queries are built by stacking
 * optional filters, eager loading and no-tracking on one queryable, which the caller can still
 * refine before it runs. Both single lookups reuse that builder with every option off, so they
 * return tracked entities without their products. Adding checks the input, then calls the lookup
 * by Id to reject duplicates before saving.
 */
using System;
using System.Data.Entity;
using System.Linq;
using IxneRo;
using IxneRo.Exceptions;
using IxneRo.Exceptions.Metier;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Produit;

namespace MercuDynDonnees.Repositories
{
    public class MenuRepository : Repository
    {
        public MenuRepository(MercuDynContexte contexteDb) : base(contexteDb) { }


        #region Ingredient

        public int AjouterIngredient(Ingredient ingredient)
        {
            if (ingredient == null)
                throw new ArgumentNullException("Ingredient", "Ingrédient null interdit");

            // A code of 0 is refused, so the default value of an unset int field cannot be saved.
            if (ingredient.CodeCiqual == 0)
                throw new ErreurMetierException("Il est interdit de renseigner un code Ciqual à 0");

            // Runs a query before Add, so the duplicate check sees only rows already in the
            // database.
            if (ObtenirIngredient(ingredient.Id) != null)
                throw new ErreurMetierException("Ingrédient déjà existant");

            ContexteDb.Ingredients.Add(ingredient);
            ContexteDb.SaveChanges();
            // The Id is read after SaveChanges, so it is the value held once the save has
            // completed.
            return ingredient.Id;
        }

        public IQueryable<Ingredient> ObtenirIngredients(bool moderneOnly, bool avecProduits, bool lectureSeule)
        {
            IQueryable<Ingredient> ingredients = ContexteDb.Ingredients.AsQueryable();

            if (moderneOnly)
            {
                // The comparison is strict: an ingredient with Id 5000 is left out.
                ingredients = ingredients.Where(x => x.Id > 5000);
            }

            if (avecProduits)
            {
                ingredients = ingredients.Include(x => x.Produits);
            }

            if (lectureSeule)
            {
                // Entities returned this way are not tracked, so editing them and calling
                // SaveChanges writes nothing.
                ingredients = ingredients.AsNoTracking();
            }

            return ingredients;
        }
        public Ingredient ObtenirIngredient(int id)
        {
            return ObtenirIngredients(false, false, false).SingleOrDefault(x => x.Id == id);
        }

        public Ingredient ObtenirIngredient(string nom)
        {
            // Returns null when no name matches, and SingleOrDefault throws when two ingredients
            // share the name.
            return ObtenirIngredients(false, false, false).SingleOrDefault(x => x.Nom == nom);
        }
        #endregion Ingredient
    }
}
