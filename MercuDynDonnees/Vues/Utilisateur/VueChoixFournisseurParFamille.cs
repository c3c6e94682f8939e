/*
 * Groups supplier choices under one product family by id and name. The list is not created here.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace MercuDynDonnees.Vues.Utilisateur
{
    [DebuggerDisplay("{FamilleId }:{FamilleNom}")]
    public class VueChoixFournisseurParFamille
    {
        public int FamilleId { get; set; }
        public string FamilleNom { get; set; }
        public List<VueChoixFournisseur> ChoixFournisseurs { get; set; }
    }
}
