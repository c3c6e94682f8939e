using System.Collections.Generic;

namespace MercuDynDonnees.Vues.Inventaire
{
    /// <summary>
    /// The request body asking the server for the inventory purchase prices of these products
    /// (answered by a <see cref="VueRetourMajPrix"/>).
    /// </summary>
    public class VueMajPrix
    {
        public VueMajPrix()
        {
            Ids = new List<string>();
        }

        /// <summary> Ids des produits </summary>
        public List<string> Ids { get; set; }
    }
}
