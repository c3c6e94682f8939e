/*
 * Shares an int id, a name and a production unit string.
 */
namespace MercuDynDonnees.Modeles.Nutrition
{
    public interface ICommunIngredientRecette
    {
        int Id { get; set; }
        string Nom { get; set; }
        string UniteProduction { get; set; }
    }
}
