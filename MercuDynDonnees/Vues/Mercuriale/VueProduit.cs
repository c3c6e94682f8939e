using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Runtime.Serialization;
using MercuDynDonnees.Modeles.Produit;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// A product of any kind (catalogue, client or local) as the service lists it for a user:
    /// the fields of <see cref="ProduitMinimum"/>, mapped by AutoMapper
    /// (Infrastructure/MappingProfile), which sets <see cref="ProduitMinimum.TypeProduit"/> to
    /// "Produit", "ProduitClient" or "ProduitLocal". Not mapped to a table.
    /// </summary>
    [NotMapped]
    [DataContract]
    [DebuggerDisplay("{Id} {Designation} {UC} {TypeProduit}")]
    public class VueProduit : ProduitMinimum
    {
    }
}
