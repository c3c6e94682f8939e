/*
 * Shares name, code and revision conditions between families and ranges. FicheTechniqueObligatoire
 * carries DefaultValue(true).
 */
using System.ComponentModel;

namespace MercuDynDonnees.Modeles.Familles
{
    public interface ICommunFamilleGamme
    {
        string Nom { get; set; }
        string Code { get; set; }
        string ConditionsRevisions { get; set; }
        [DefaultValue(true)]
        bool FicheTechniqueObligatoire { get; set; }
    }
}
