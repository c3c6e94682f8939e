/*
 * Holds the inputs of an analysis: supplier and family id filters, which start empty, and two
 * optional dates, the first of which the constructor can set.
 */
using System.Collections.Generic;


namespace MercuDynDonnees.Modeles.Analyses
{
  public class ParametrageAnalyse
  {
    public List<int> FournisseursIds = new List<int>();
    public List<int> FamillesIds = new List<int>();

    public ParametrageAnalyse()
    {
    }

    public ParametrageAnalyse(System.DateTime date1)
    {
      this.Date1 = date1;
    }

    public System.DateTime? Date1 { get; set; }
    public System.DateTime? Date2 { get; set; }
  }
}
