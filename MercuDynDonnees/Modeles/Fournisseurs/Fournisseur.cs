using System;
using System.Diagnostics;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    /// <summary>
    /// Fournisseur référencé (standard), commun à tous les clients ; discriminator 'Fournisseur'
    /// in the Fournisseurs table.
    /// </summary>
    [DebuggerDisplay("{FournisseurId} {RaisonSociale}")]
    public class Fournisseur : FournisseurAbstrait
    {
        #region Constructeurs

        [Obsolete("Uniquement pour EF et la sérialisation")]
        public Fournisseur()
        {
        }

        /// <summary>
        /// The carriage-free threshold starts at 0.
        /// </summary>
        public Fournisseur(string raisonSociale, string nomCourt) : base(0, raisonSociale, nomCourt)
        {
        }

        #endregion

        #region Propriétés

        /// <summary>
        /// Code du fournisseur chez Easilys, null tant qu'il n'est pas connu.
        /// </summary>
        public string IdExterneEasilys { get; set; }

        #endregion
    }
}
