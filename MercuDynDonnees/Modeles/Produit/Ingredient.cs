/*
 * Ingredient entity that adds a computed external id, the products linked to it, and SQL insert
 * script generation to the shared ingredient fields. GenererRequetesInsertion fills one template
 * per ingredient, so the template must use @0 to @5 for CodeCiqual, Nom, PourcentagePerte,
 * Tolerance, UniteProduction and Id.
 */
using System.Collections.Generic;
using System.Diagnostics;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Produit
{
    [DebuggerDisplay("{Id} {Nom}")]
    public class Ingredient : IngredientAbstrait
    {
        [JsonIgnore]
        public string IdExterneEasilys
        {
            get { return GenererIdExterneEasilys(Id);}
        }

        /// <summary>
        /// Built from the id alone, e.g. id 42 gives "ING-42", so callers can derive it without an
        /// instance.
        /// </summary>
        public static string GenererIdExterneEasilys(int id)
        {
            return $"ING-{id}";
        }

        /// <summary>
        /// Paired with the Ingredient navigation on ProduitAbstrait, whose foreign key is
        /// IngredientId.
        /// </summary>
        [InverseProperty("Ingredient")]
        public virtual List<ProduitAbstrait> Produits { get; set; } = new List<ProduitAbstrait>();

        public Ingredient()
        {
        }

        public Ingredient(string designation) : base(designation)
        {
        }

        public Ingredient(int? codeCiqual, string nom) : base(codeCiqual, nom)
        {
        }

        private string RemplirSqlTemplateInsertion(string baseQuery)
        {
            // Each call yields one filled statement plus a newline, so the concatenated statements
            // stay on separate lines.
            string res = baseQuery
                .RemplacerParametreEntier("@0", this.CodeCiqual, nameof(this.CodeCiqual))
                .RemplacerParametreChaine("@1", this.Nom)
                .RemplacerParametreDecimal("@2", this.PourcentagePerte)
                .RemplacerParametreDouble("@3", this.Tolerance)
                .RemplacerParametreChaine("@4", this.UniteProduction)
                .RemplacerParametreEntier("@5", this.Id) + System.Environment.NewLine;
            return res;
        }

        public static string GenererRequetesInsertion(IEnumerable<Ingredient> ingredients, string query)
        {
            // An empty sequence gives an empty string.
            string res = string.Empty;
            foreach(Ingredient ingredient in ingredients)
            {
                res += ingredient.RemplirSqlTemplateInsertion(query);
            }
            return res;
        }
    }
}
