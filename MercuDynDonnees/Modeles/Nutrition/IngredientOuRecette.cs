/*
 * Non-persisted item that lets an ingredient and a recipe share one list with Id, name and
 * production unit. EstRecette tells which kind the Id belongs to, since the two ids come from
 * different entities. LigneIngredient beside it has no members.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;

namespace MercuDynDonnees.Modeles.Nutrition
{
    [NotMapped]
    public class IngredientOuRecette
    {
        public IngredientOuRecette() { }

        public IngredientOuRecette(int id, bool estRecette)
        {
            Id = id;
            EstRecette = estRecette;
        }

        public IngredientOuRecette(Produit.Ingredient i)
        {
            Id = i.Id;
            EstRecette = false;
            Designation = i.Nom;
            UP = i.UniteProduction;
        }

        public IngredientOuRecette(Recette r)
        {
            Id = r.Id;
            EstRecette = true;
            Designation = r.Nom;
            // A recipe always reports KG here, not its own UniteProduction.
            UP = "KG";
        }

        public int Id { get; set; }

        public bool EstRecette { get; set; }

        public string Designation { get; set; }

        public string UP { get; set; }
    }

    [NotMapped]
    public class LigneIngredient
    {
        public LigneIngredient() { }
    }
}
