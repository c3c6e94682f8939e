/*
 * Request to attach a third-party application's code to a product, optionally for one supplier.
 * The full constructor sets all four values, and the empty one leaves them null.
 */
namespace MercuDynDonnees.Vues.Utilisateur
{
    public class VueAffecterProduitTiersCode
    {
        public VueAffecterProduitTiersCode()
        {
        }

        public VueAffecterProduitTiersCode(string productId, string tiersApp, string codeTiers, int? fournisseurId)
        {
            ProductId = productId;
            TiersApp = tiersApp;
            CodeTiers = codeTiers;
            FournisseurId = fournisseurId;
        }

        public string ProductId { get; set; }
        public string TiersApp { get; set; }
        public string CodeTiers { get; set; }
        public int? FournisseurId { get; set; }
    }
}
