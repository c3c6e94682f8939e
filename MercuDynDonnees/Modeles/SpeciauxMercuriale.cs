using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Fournisseurs;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles
{
    /// <summary>
    /// Affectation d'un document spécial à une mercuriale (un taux) : les utilisateurs de ce taux
    /// voient le document. Clé composée du document puis du taux.
    /// </summary>
    [DebuggerDisplay("{SpeciauxId} {TauxId}")]
    public class SpeciauxMercuriale
    {
        public SpeciauxMercuriale()
        {
        }

        public SpeciauxMercuriale(string tauxId, int speciauxId) : this()
        {
            TauxId = tauxId;
            SpeciauxId = speciauxId;
        }

        [Key]
        [Column(Order = 0)]
        [ForeignKey("Speciaux")]
        public int SpeciauxId { get; set; }

        [JsonIgnore]
        [ForeignKey("SpeciauxId")]
        public virtual Speciaux Speciaux { get; set; }

        [Key]
        [Column(Order = 1)]
        [ForeignKey("Taux")]
        public string TauxId { get; set; }

        [JsonIgnore]
        [ForeignKey("TauxId")]
        public virtual TauxDefinition Taux { get; set; }

        /// <summary>
        /// One INSERT per assignment of the documents that <see cref="Modeles.Speciaux.GenererRequetesInsertion"/>
        /// exports, so that every row finds its document.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte)
        {
            var sb = new StringBuilder();
            var speciauxIds = Modeles.Speciaux.ObtenirSpeciauxASynchroniser(contexte).Select(x => x.SpeciauxId).ToList();

            foreach (var affectation in contexte.TauxSpeciaux.AsNoTracking().Where(x => speciauxIds.Contains(x.SpeciauxId)).ToList())
            {
                sb.AppendLine("INSERT INTO [dbo].[SpeciauxMercuriales]([SpeciauxId],[TauxId]) VALUES ("
                              + affectation.SpeciauxId + "," + affectation.TauxId.ChaineSQL() + ");");
            }

            return sb.ToString();
        }
    }
}
