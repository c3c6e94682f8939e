using System.Diagnostics;

namespace MercuDynDonnees.Vues.Fournisseur
{
    /// <summary>
    /// The editable fields of a supplier depot (DepotFournisseur), sent to change them.
    /// </summary>
    [DebuggerDisplay("{Id} {RaisonSociale} {Departements} {Actif}")]
    public class VueDepot
    {
        /// <summary> DepotFournisseurId du dépôt modifié </summary>
        public int Id { get; set; }

        public bool Actif { get; set; }

        public string RaisonSociale { get; set; }

        public string Adresse1 { get; set; }

        public string Adresse2 { get; set; }

        public string Adresse3 { get; set; }

        public string CodePostal { get; set; }

        public string Ville { get; set; }

        public string Contact { get; set; }

        public string Tel { get; set; }

        public string Email { get; set; }

        public string Siret { get; set; }

        /// <summary> Agréments sanitaires </summary>
        public string Agrements { get; set; }

        /// <summary> Départements livrés, séparés par des virgules ("99" : France entière) </summary>
        public string Departements { get; set; }
    }
}
