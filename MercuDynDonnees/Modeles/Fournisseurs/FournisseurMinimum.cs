using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using MercuDynDonnees.Modeles.Infrastructure;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    /// <summary>
    /// The fields every supplier has, columns of the Fournisseurs table (<see cref="FournisseurAbstrait"/>
    /// derives from it). On its own it is the short supplier of the lists (mercuriale, order
    /// details): id, names, active flag and carriage-free threshold. Business errors are kept in
    /// ErreurValidationMetier (<see cref="ObjetGestionErreur"/>).
    /// </summary>
    [DebuggerDisplay("{FournisseurId} {RaisonSociale}")]
    public class FournisseurMinimum : ObjetGestionErreur
    {
        #region Constructeurs

        public FournisseurMinimum()
        {
        }

        /// <summary>
        /// Copies the short fields of any supplier. A null source leaves every field at its
        /// default value.
        /// </summary>
        public FournisseurMinimum(FournisseurMinimum source) : this()
        {
            if (source == null)
            {
                return;
            }

            FournisseurId = source.FournisseurId;
            Actif = source.Actif;
            FrancoPort = source.FrancoPort;
            RaisonSociale = source.RaisonSociale;
            NomCourt = source.NomCourt;
        }

        #endregion

        #region Propriétés

        /// <summary>
        /// Identity key of the Fournisseurs table.
        /// </summary>
        [Key]
        public int FournisseurId { get; set; }

        [DefaultValue(1)]
        public bool Actif { get; set; }

        /// <summary>
        /// Montant HT à partir duquel le port est gratuit.
        /// </summary>
        public decimal FrancoPort { get; set; }

        public string RaisonSociale { get; set; }

        public string NomCourt { get; set; }

        #endregion
    }
}
