using System.Diagnostics;

namespace MercuDynDonnees.Vues
{
    /// <summary>
    /// A product family without its relations; mapped from Famille by AutoMapper
    /// (Infrastructure/MappingProfile).
    /// </summary>
    [DebuggerDisplay("{FamilleId} {Code} {Nom}")]
    public class VueFamille
    {
        public int FamilleId { get; set; }

        public string Code { get; set; }

        public string Nom { get; set; }
    }
}
