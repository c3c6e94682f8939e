/*
 * Local producer with its postal details and the depot links it supplies.
 */
using System.Collections.Generic;

namespace MercuDynDonnees.Modeles.Producteurs
{
    public class ProducteurLocal
    {
        public ProducteurLocal()
        {
            // The link list starts empty, so callers can add to it without a null check.
            DepotsFournisseurs = new List<ProducteurFournitDepot>();
        }
        
        public int Id { get; set; }
        
        public string RaisonSociale { get; set; }

        public string Adresse { get; set; }

        public string CodePostal { get; set; }

        public string Ville { get; set; }

        public List<ProducteurFournitDepot> DepotsFournisseurs { get; set; }
    }
}
