using MercuDynDonnees.GenerationDocuments.Parametres;

namespace MercuDynDonnees.GenerationDocuments.Easilys
{
    /// <summary>
    /// Paramètres d'export des matrices génériques easilys
    /// </summary>
    public class ParametresMatricesEasilys : ParametresCommuns
    {
        /// <summary>
        /// Constructors pass straight through to ParametresCommuns.
        /// </summary>
        public ParametresMatricesEasilys(bool sortieEnPDF, bool sortieXlsx, string cheminDocument)
            : base(sortieEnPDF, sortieXlsx, cheminDocument)
        {
           
        }

        public ParametresMatricesEasilys(string cheminDocument)
            : base(cheminDocument)
        {
           
        }

        /// <summary>
        /// Si on ne veut que les matrices référentiel, mais pas les matrices génériques mercu-easilys
        /// </summary>
        public bool NePasFaireGenerique { get; set; }
    }
}
