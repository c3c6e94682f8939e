/*
 * Defines a recipe with its names, preparation text, optional owning user and production unit. It
 * links to components, categories, per-guest-type portions, and ingredient or sub-recipe lines.
 * The portion whose Ratio equals 1 is returned as QuantiteDeReference, and MajRatios recomputes
 * every portion against a chosen reference. Business validation fills the inherited
 * ErreurValidationMetier list: EffectuerValidationMetier resets it and checks the name, and
 * RemplirValidationPar then appends outside messages after stripping a type-name prefix.
 */
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Utilisateur;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Linq;

using System.Runtime.Serialization;

namespace MercuDynDonnees.Modeles.Nutrition
{
    /// <summary>
    /// Ces recettes sont utilisées pour :
    /// 1. Générer des menus
    /// 2. Forger des chiffres objectifs de consommation par convive
    /// 3. Régulièrement regénérer des besoins et ainsi construire des tranches de mercuriales
    /// </summary>
    public class Recette : ObjetGestionErreur, ICommunIngredientRecette
    {
        /// <summary>
        /// Creates all four collections empty; QuantiteDeReference and MajRatios enumerate
        /// QuantitesAssiettes directly and depend on it being set.
        /// </summary>
        public Recette()
        {
            Lignes = new List<RecetteLigne>();
            Composantes = new List<Composante>();
            CategoriesGEMRCN = new List<CategorieGEMRCN>();
            QuantitesAssiettes = new List<QuantiteAssiette>();
        }

        /// <summary>
        /// Sets Preparation to an empty string and leaves the recipe without an owner;
        /// UniteProduction is still unset although it is marked Required.
        /// </summary>
        public Recette(string nom, string nomCommercial) : this()
        {
            Nom = nom;
            NomCommercial = nomCommercial;
            Preparation = "";
            UtilisateurId = null;
        }

        #region Données EF

        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        //équivalent a PRIMARY KEY IDENTITY(1,1),
        public int Id { get; set; }

        [Required(ErrorMessage = "Le nom est obligatoire")]
        [StringLength(150, ErrorMessage = "Le nom ne doit pas dépasser 150 caractères")]
        public string Nom { get; set; }

        [Required(ErrorMessage = "Le nom commercial est obligatoire")]
        [StringLength(150, ErrorMessage = "Le nom commercial ne doit pas dépasser 150 caractères")]
        public string NomCommercial { get; set; }

        [StringLength(5000, ErrorMessage = "Le nom commercial ne doit pas dépasser 5000 caractères")]
        public string Preparation { get; set; }

        [InverseProperty("Recettes")]
        public virtual List<Composante> Composantes { get; set; }

        [InverseProperty("Recettes")]
        public virtual List<CategorieGEMRCN> CategoriesGEMRCN { get; set; }

        [InverseProperty("Recette")]
        public virtual List<QuantiteAssiette> QuantitesAssiettes { get; set; }

        [InverseProperty("Recette")]
        public virtual List<RecetteLigne> Lignes { get; set; }

        [DataMember]
        public int? UtilisateurId { get; set; }

        [ForeignKey("UtilisateurId")]
        public virtual Utilisateur.Utilisateur Utilisateur { get; set; }

        #endregion Données EF

        /// <summary>
        /// POur faciliter la comparaison et accessoirement le circuit de synchro
        /// </summary>
        [NotMapped]
        public QuantiteAssiette QuantiteDeReference => QuantitesAssiettes.FirstOrDefault(x => x.Ratio == 1);

        [Display(Name = "Unité de production")]
        [DataMember, Required, StringLength(10)]
        public string UniteProduction { get; set; }

        /// <summary>
        /// Recomputes each portion's Ratio against the given one. Passing null makes every non-zero
        /// portion its own reference, with Ratio 1. Example: a reference of 200 turns a portion of
        /// 100 into 0.5.
        /// </summary>
        public void MajRatios(QuantiteAssiette quantiteDeReference)
        {
            foreach (var quantiteAssiette in QuantitesAssiettes)
            {
                quantiteAssiette.SetRatio(quantiteDeReference);
            }
        }

        public void EffacerValidationMetier()
        {
            ErreurValidationMetier.Clear();
        }

        /// <summary>
        /// Returns true when at least one error is recorded, not when the recipe is valid. Errors
        /// from earlier calls are cleared first.
        /// </summary>
        public bool EffectuerValidationMetier()
        { 
            EffacerValidationMetier();
            if (string.IsNullOrWhiteSpace(Nom))
            {
                AjouterErreurMetier("Le nom de la recette est obligatoire");
            }
            return ErreurValidationMetier.Any();
        }

        public void AjouterErreurMetier(string erreur)
        {
            if (string.IsNullOrWhiteSpace(erreur))
                return;

            var e = erreur;
            // A message prefixed with this object's full type name keeps only the text after the
            // first colon, so "Namespace.Recette: Nom requis" becomes "Nom requis"; without a
            // colon the whole message is kept. Blank messages are dropped, and the others are
            // stored trimmed.
            if (erreur.StartsWith(GetType().FullName))
            {
                var t = erreur.Split(new[] { ':' }, 2);
                if (t.Length == 2)
                {
                    e = t[1];
                }
                else
                {
                    e = t[0];
                }
            }
            ErreurValidationMetier.Add(e.Trim());
        }

        /// <summary>
        /// Validating first clears earlier errors and re-adds the name check; each supplied message
        /// then goes through the same prefix stripping.
        /// </summary>
        public void RemplirValidationPar(List<string> listeErreur)
        {
            EffectuerValidationMetier();
            foreach (var s in listeErreur)
            {
                AjouterErreurMetier(s);
            }
        }
    }
}
