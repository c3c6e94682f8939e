using System.Collections.Generic;
using System.Diagnostics;
using MercuDynDonnees.Modeles.Familles;

namespace MercuDynDonnees.Vues
{
    /// <summary>
    /// One active depot of an active supplier in the depot lists, with the families its supplier
    /// covers.
    /// </summary>
    [DebuggerDisplay("{DepotFournisseurId} {RaisonSocialeFourn} / {RaisonSocialeDepot} {Departements}")]
    public class DepotView
    {
        public DepotView()
        {
            Familles = new List<Famille>();
        }

        /// <summary> Identifiant du dépôt </summary>
        public int DepotFournisseurId { get; set; }

        /// <summary> Raison sociale du fournisseur </summary>
        public string RaisonSocialeFourn { get; set; }

        /// <summary> Raison sociale du dépôt </summary>
        public string RaisonSocialeDepot { get; set; }

        /// <summary> Départements livrés ("France entière" pour 99) </summary>
        public string Departements { get; set; }

        public string CodePostal { get; set; }

        public string Ville { get; set; }

        public string Tel { get; set; }

        /// <summary> Familles référencées par le fournisseur, dans l'ordre des indices </summary>
        public List<Famille> Familles { get; set; }
    }
}
