/*
 * Contract for an order summary per supplier, with its pre-tax total and line count.
 */
namespace MercuDynDonnees.Interfaces
{
  public interface IDetailCommandeParFournisseur:IObjetSynchro
  {
    int FournisseurId { get; set; }
    decimal TotalHDT { get; set; }
    int NbLignes { get; set; }
    void MettreNonUtilise();
  }
}
