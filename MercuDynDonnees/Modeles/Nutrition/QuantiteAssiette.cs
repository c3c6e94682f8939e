/*
 * Holds the portion of a recipe served to one guest type, plus Ratio, which is that portion
 * divided by the recipe's reference portion. Ratio is recomputed whenever Quantite is set, using
 * the recipe's current reference if the Recette navigation is loaded. Constructors that take a
 * reference or a recipe then recompute it again with that explicit reference.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace MercuDynDonnees.Modeles.Nutrition
{
    public class QuantiteAssiette
    {
        #region Données EF

        public QuantiteAssiette()
        {
        }

        public QuantiteAssiette(int typeConviveId)
        {
            TypeConviveId = typeConviveId;
        }

        public QuantiteAssiette(TypeConvive typeConvive) : this(typeConvive.Id)
        {
            TypeConvive = typeConvive;
        }

        public QuantiteAssiette(int typeConviveId, decimal quantite) : this(typeConviveId)
        {
            Quantite = quantite;
        }

        public QuantiteAssiette(TypeConvive typeConvive, decimal quantite) : this(typeConvive)
        {
            Quantite = quantite;
        }

        public QuantiteAssiette(int typeConviveId, decimal quantite, QuantiteAssiette quantiteDeReference) : this(typeConviveId, quantite)
        {
            SetRatio(quantiteDeReference);
        }

        public QuantiteAssiette(TypeConvive typeConvive, decimal quantite, QuantiteAssiette quantiteDeReference) : this(typeConvive, quantite)
        {
            SetRatio(quantiteDeReference);
        }

        /// <summary>
        /// Passes the recipe's reference portion to the overload that calls SetRatio, then attaches
        /// the recipe. Recette is assigned last, so the Quantite setter saw no recipe and the
        /// explicit reference decides Ratio.
        /// </summary>
        public QuantiteAssiette(int typeConviveId, decimal quantite, Recette recette) : this(typeConviveId, quantite, recette?.QuantiteDeReference)
        {
            RecetteId = recette.Id;
            Recette = recette;
        }

        public QuantiteAssiette(TypeConvive typeConvive, decimal quantite, Recette recette) : this(typeConvive, quantite, recette?.QuantiteDeReference)
        {
            RecetteId = recette.Id;
            Recette = recette;
        }
        
        /// <summary>
        /// Identity key assigned by the database on insert.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]

        public int Id { get; set; }
        
        [DataMember]
        public int TypeConviveId { get; set; }

        [ForeignKey("TypeConviveId")]
        public virtual TypeConvive TypeConvive { get; set; }

        [DataMember]
        public int RecetteId { get; set; }

        [ForeignKey("RecetteId")]
        public virtual Recette Recette { get; set; }

        private decimal _quantite;

        public decimal Quantite
        {
            get => _quantite;
            set
            {
                _quantite = value;
                SetRatio(Recette?.QuantiteDeReference);
            }
        }

        public decimal Ratio { get; set; }

        /// <summary>
        /// Set le ratio avec la quantité et la quantité de référence
        /// </summary>
        /// <param name="quantiteDeReference"></param>
        public void SetRatio(QuantiteAssiette quantiteDeReference)
        {
            // Example: a reference of 200 and a Quantite of 150 give 0.75. Without a reference the
            // divisor is the quantity itself, so Ratio is 1, or 0 when Quantite is 0. A reference
            // whose Quantite is 0 makes the decimal division throw DivideByZeroException.
            Ratio = Quantite / (quantiteDeReference?.Quantite ?? (Quantite != 0 ? Quantite : 1));
        }

        #endregion
    }
}
