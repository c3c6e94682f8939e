/*
 * Carries one analysis result row that names a supplier, a family and a product with free text;
 * ResultatEvoTarif adds the tariffs found at two dates and the percentage change between them.
 */
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;

namespace MercuDynDonnees.Modeles.Analyses
{
  public class ResultatAnalyse
  {
     public FournisseurAbstrait Fournisseur { get; set; }
     public Famille Famille { get; set; }
     public ProduitAbstrait Produit { get; set; }
     public string Texte { get; set; }
  }

  [System.Diagnostics.DebuggerDisplay("{TarifDate1} - {TarifDate2} - {PourcentageEvolution}%")]
  public class ResultatEvoTarif : ResultatAnalyse
  {
     public Tarif TarifDate1 { get; set; }
     public Tarif TarifDate2 { get; set; }
     /// <summary>
     /// Nullable, so a row can carry its tariffs with no percentage set.
     /// </summary>
     public double? PourcentageEvolution { get; set; }
  }
}
