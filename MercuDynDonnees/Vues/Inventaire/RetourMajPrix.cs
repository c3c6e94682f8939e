using System.Diagnostics;

namespace MercuDynDonnees.Vues.Inventaire
{
    /// <summary>
    /// The purchase price determined for one inventory product; null when none could be found.
    /// </summary>
    [DebuggerDisplay("{ProduitId} {PrixAchat}")]
    public class RetourMajPrix
    {
        public RetourMajPrix()
        {
        }

        public RetourMajPrix(string produitId, decimal? prixAchat)
        {
            ProduitId = produitId;
            PrixAchat = prixAchat;
        }

        public string ProduitId { get; set; }

        public decimal? PrixAchat { get; set; }
    }
}
