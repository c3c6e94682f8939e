/*
 * Declares a non-mapped class with only a parameterless constructor and no members.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MercuDynDonnees.Modeles.Nutrition;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Nutrition
{
    [NotMapped]
    public class LigneSousRecette
    {
        public LigneSousRecette() { }
    }
}
