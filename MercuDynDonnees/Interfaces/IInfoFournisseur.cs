/*
 * Links a supplier to an establishment and an optional depot. The navigation objects are marked as
 * possibly null, so check them before use.
 */
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Properties;

namespace MercuDynDonnees.Interfaces
{
  public interface IInfoFournisseur
  {
    int FournisseurId { get; set; }
    int EtablissementId { get; set; }
    int? DepotFournisseurId { get; set; }
    [CanBeNull]
    FournisseurAbstrait Fournisseur { get; set; }
    [CanBeNull]
    DepotFournisseur DepotFournisseur { get; set; }
    [CanBeNull]
    Etablissement Etablissement { get; set; }
  }
}
