using System.Collections.Generic;

namespace MercuDynDonnees.Vues.Inventaire
{
    /// <summary>
    /// The purchase prices determined for a list of inventory products, one entry per product
    /// asked for.
    /// </summary>
    public class VueRetourMajPrix
    {
        public VueRetourMajPrix()
        {
            ListePrix = new List<RetourMajPrix>();
        }

        public List<RetourMajPrix> ListePrix { get; set; }
    }
}
