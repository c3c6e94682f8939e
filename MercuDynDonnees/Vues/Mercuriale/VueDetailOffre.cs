using System;
using System.Diagnostics;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// The detail of one supplier offer (a tarif) as the offer dialog shows and edits it. The
    /// edited fields go back to the tarif through Tarif.MettreAjourTarifHorsMarche or
    /// FournisseurRepository.ModifierOffrePourHorsMarcheOuLocal.
    /// </summary>
    [DebuggerDisplay("{TarifId} {FournisseurId}:{NomFournisseur} {Reference} {Designation} {PrixAchat}")]
    public class VueDetailOffre
    {
        [Obsolete("Pour Serialization")]
        public VueDetailOffre()
        {
        }

        /// <summary>
        /// The offer of a tarif, possibly a new one (no id yet); the supplier's name is left to
        /// the caller.
        /// </summary>
        public VueDetailOffre(Tarif tarif)
        {
            TarifId = tarif.Id;
            FournisseurId = tarif.FournisseurId;
            Reference = tarif.Reference;
            Marque = tarif.Marque;
            Designation = tarif.Designation;
            PrixAchat = tarif.PrixAchat;
            PCB = tarif.PCB;
            PrixUnitaire = tarif.PrixAchat;
        }

        /// <summary>
        /// The offer of a stored tarif, loaded with its supplier and the supplier's rates.
        /// </summary>
        /// <param name="tarif">The tarif.</param>
        /// <param name="cheminWebFicheTechnique">Web path of the tarif's technical sheet, null when
        /// there is none.</param>
        /// <param name="utilisateur">The user, whose rate gives <see cref="PrixUnitaire"/>.</param>
        public VueDetailOffre(Tarif tarif, string cheminWebFicheTechnique, MercuDynDonnees.Modeles.Utilisateur.Utilisateur utilisateur)
            : this(tarif)
        {
            NomFournisseur = tarif.Fournisseur?.NomCourt;
            CheminWebFicheTechnique = cheminWebFicheTechnique;
            PrixUnitaire = TarifHelper.ObtenirPrix(tarif, utilisateur?.TauxId);
        }

        /// <summary>
        /// Empty for a tarif not saved yet.
        /// </summary>
        public string TarifId { get; set; }
        public int FournisseurId { get; set; }

        /// <summary>
        /// Short name of the supplier, as in the columns of the price list.
        /// </summary>
        public string NomFournisseur { get; set; }
        public string Reference { get; set; }
        public string Marque { get; set; }

        /// <summary>
        /// Designation of the product in the supplier's tarif.
        /// </summary>
        public string Designation { get; set; }
        public decimal PrixAchat { get; set; }
        public decimal PCB { get; set; }

        /// <summary>
        /// Price per unit for the user, after the supplier's rate for that user.
        /// </summary>
        public decimal PrixUnitaire { get; set; }
        public string CheminWebFicheTechnique { get; set; }
    }
}
