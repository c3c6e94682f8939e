/*
 * Contract for an order line: the product, an optional supplier, the quantities and a read-only
 * pre-tax total.
 */
using IxneRo.Interface;

namespace MercuDynDonnees.Interfaces
{
  public interface ILigneCommande : IAvecIndice
  {
    decimal TotalHDT { get; }
    string Id { get; set; }
    int? FournisseurId { get; set; }
    decimal QuantitePCB { get; set; }
    decimal QuantiteDemandee { get; set; }
    string ProduitId { get; set; }
  }
}
