using System.Data.Entity;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees
{
  /// <summary>
  /// Somme des DBSets
  /// </summary>
  public interface IDbSetCommun
  {
    /// <summary>
    /// Référence au tableau des fournisseurs
    /// </summary>
    DbSet<FournisseurAbstrait> Fournisseurs { get; set; }    
  }
}
