using System.Diagnostics;

namespace MercuDynDonnees.Vues
{
    /// <summary>
    /// Counts of the rows a bulk save of tariffs or proposals added, changed and deleted.
    /// </summary>
    [DebuggerDisplay("+{Ajouts} ~{Modifications} -{Suppressions}")]
    public class ResultatOperation
    {
        public int Ajouts { get; set; }

        public int Modifications { get; set; }

        public int Suppressions { get; set; }

        /// <summary> Nombre total de lignes traitées </summary>
        public int Compte => Ajouts + Modifications + Suppressions;
    }
}
