using System.Collections.Generic;
using System.Linq;

namespace MercuDynDonnees.GenerationDocuments
{
    /// <summary>
    /// Outcome of building an export document: the reasons it was abandoned, if any.
    /// </summary>
    public class ResultatExportation
    {
        public ResultatExportation()
        {
            Erreurs = new List<string>();
        }

        public List<string> Erreurs { get; set; }

        /// <summary> Vrai s'il n'y a pas eu d'erreur </summary>
        public bool EstOk => !Erreurs.Any();
    }
}
