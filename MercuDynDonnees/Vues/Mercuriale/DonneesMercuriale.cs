using System.Data;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// A price list as the client receives it, with the table its grid shows, built once by
    /// <see cref="MercurialeHelper.ConvertirVueVersDataTable"/>.
    /// </summary>
    public class DonneesMercuriale
    {
        /// <param name="vueMercuriale">The price list; null gives no table.</param>
        /// <param name="sansFournisseurs">True to leave the supplier columns and the best price out
        /// of the table.</param>
        public DonneesMercuriale(VueMercuriale vueMercuriale, bool sansFournisseurs)
        {
            VueMercuriale = vueMercuriale;
            if (vueMercuriale != null)
            {
                DataMercuriale = MercurialeHelper.ConvertirVueVersDataTable(vueMercuriale, sansFournisseurs);
            }
        }

        public VueMercuriale VueMercuriale { get; }

        /// <summary>
        /// One row per line of the price list, with Id/ParentId for the category tree.
        /// </summary>
        public DataTable DataMercuriale { get; }
    }
}
