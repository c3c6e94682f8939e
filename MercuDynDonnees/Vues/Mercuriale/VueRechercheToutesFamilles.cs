using System.Diagnostics;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// One active product for the search across all families: its designation and its family.
    /// Filled by a LINQ projection, so it keeps a parameterless constructor and setters.
    /// </summary>
    [DebuggerDisplay("{IdFamille}:{NomFamille} {DesignationProduit}")]
    public class VueRechercheToutesFamilles
    {
        public string DesignationProduit { get; set; }
        public string NomFamille { get; set; }
        public int IdFamille { get; set; }
    }
}
