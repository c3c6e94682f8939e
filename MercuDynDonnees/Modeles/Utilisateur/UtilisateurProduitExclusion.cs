using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Linq;
using System.Text;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    /// <summary>
    /// A product a user has excluded; the composite key is (UtilisateurId, ProduitId) in that
    /// column order. A user's whole list is replaced at once, and a user also inherits the
    /// exclusions of its principal user.
    /// </summary>
    [DebuggerDisplay("U:{UtilisateurId} P:{ProduitId}")]
    public class UtilisateurProduitExclusion
    {
        [Obsolete("Pour EF")]
        public UtilisateurProduitExclusion()
        {
        }

        public UtilisateurProduitExclusion(int utilisateurId, string produitId)
        {
            UtilisateurId = utilisateurId;
            ProduitId = produitId;
        }

        [Key]
        [Column(Order = 0)]
        public int UtilisateurId { get; set; }

        [Key]
        [Column(Order = 1)]
        public string ProduitId { get; set; }

        /// <summary>
        /// One INSERT line per product, all for the given user; a product listed twice (for the
        /// user and for its principal) is written once. Quotes in the ids are doubled.
        /// </summary>
        public static string GenererRequetesInsertion(List<string> produitIds, int utilisateurId)
        {
            var builder = new StringBuilder();
            foreach (var produitId in produitIds.Where(x => x != null).Distinct())
            {
                builder.AppendLine($"INSERT INTO [UtilisateurProduitExclusions] ([UtilisateurId],[ProduitId]) VALUES({utilisateurId},{produitId.ChaineSQL()})");
            }

            return builder.ToString();
        }
    }
}
