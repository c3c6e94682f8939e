/*
 * Holds the options for an export template: a flag for showing the supplier identifier, with the
 * output format flags and document path passed on to the base parameter class.
 */
namespace MercuDynDonnees.GenerationDocuments
{
    public class ParametresTrameExport : Parametres.ParametresCommuns
    {

        public bool IdFournisseurAffiche { get; set; }

        /// <summary>
        /// When omitted, both output flags are false.
        /// </summary>
        public ParametresTrameExport(bool idFournisseurAffiche, bool sortieEnPdf = false, bool sortieXlsx = false)
            : base(sortieEnPdf, sortieXlsx)
        {
            IdFournisseurAffiche = idFournisseurAffiche;
        }

        public ParametresTrameExport(bool idFournisseurAffiche, bool sortieEnPdf, bool sortieXlsx, string cheminDocument)
            : base(sortieEnPdf, sortieXlsx, cheminDocument)
        {
            IdFournisseurAffiche = idFournisseurAffiche;
        }

        /// <summary>
        /// Uses the base constructor that takes only a path, so the output format flags come from
        /// that base.
        /// </summary>
        public ParametresTrameExport(bool idFournisseurAffiche, string cheminDocument)
            : base(cheminDocument)
        {
            IdFournisseurAffiche = idFournisseurAffiche;
        }
    }
}
