/*
 * Records whether one supplier is enabled for a product family in an establishment. It can be
 * built from the stored choice entity or from raw ids, and it provides a composite key and a
 * shallow copy.
 */
using System.ComponentModel;
using System.Diagnostics;
using MercuDynDonnees.Modeles.Utilisateur;
using Newtonsoft.Json;

namespace MercuDynDonnees.Vues.Utilisateur
{
    [DebuggerDisplay("{FournisseurId}:{FournisseurNom} {Actif}")]
    public class VueChoixFournisseur
    {

        /// <summary>
        /// New choices start out active.
        /// </summary>
        public VueChoixFournisseur()
        {
            Actif = true;
        }

        public VueChoixFournisseur(EtablissementChoixFournisseur rf)
        {
            Actif = rf.Actif;
            FournisseurId = rf.FournisseurId;
            FamilleId = rf.FamilleId;
            EtablissementId = rf.EtablissementId;
            // The supplier name is copied only when the related supplier is loaded; otherwise it
            // stays null.
            if (rf.Fournisseur != null)
            {
                FournisseurNom = rf.Fournisseur.NomCourt;
            }
        }

        public VueChoixFournisseur(int etablissementId, int familleId, int fournisseurId, bool actif)
        {
            Actif = actif;
            FournisseurId = fournisseurId;
            FamilleId = familleId;
            EtablissementId = etablissementId;
        }
        public int EtablissementId { get; set; }
        public int FamilleId { get; set; }
        public int FournisseurId { get; set; }
        public string FournisseurNom { get; set; }
        [DefaultValue(1)]
        public bool Actif { get; set; }
        [JsonIgnore]
        public VueChoixFournisseurParFamille Famille { get; set; }
        /// <summary>
        /// Excluded from JSON. Identifies a choice by establishment, family and supplier, joined by
        /// dashes; for example ids 3, 12 and 45 give "3-12-45".
        /// </summary>
        [JsonIgnore]
        public string CleCompose => $"{EtablissementId}-{FamilleId}-{FournisseurId}";

        /// <summary>
        /// Copies the fields only, so the copy points to the same Famille object.
        /// </summary>
        public VueChoixFournisseur ShallowCopy()
        {
            return (VueChoixFournisseur)MemberwiseClone();
        }
    }
}
