using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using IxneRo.Interface;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Utilisateur;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    /// <summary>
    /// One product of a saved selection, with its position in the selection. The composite key is
    /// (UtilisateurSelectionId, ProduitId), so UtilisateurSelectionId is the table's first column.
    /// </summary>
    [DataContract]
    [DebuggerDisplay("{UtilisateurSelectionId} {ProduitId} I:{Indice}")]
    public class ProduitSelectionne : IAvecIndice
    {
        [Obsolete("Pour EF/Dapper/WCF")]
        public ProduitSelectionne()
        {
        }

        public ProduitSelectionne(VueProduitSelectionne selection, string utilisateurSelectionId)
        {
            UtilisateurSelectionId = utilisateurSelectionId;
            ProduitId = selection.ProduitId;
            Indice = selection.Indice;
        }

        [Key]
        [Column(Order = 0)]
        [DataMember]
        public string UtilisateurSelectionId { get; set; }

        [Key]
        [Column(Order = 1)]
        [DataMember]
        public string ProduitId { get; set; }

        [DataMember]
        public int Indice { get; set; }

        /// <summary>
        /// Not sent with the selection; the server loads it when it is missing.
        /// </summary>
        [JsonIgnore]
        [ForeignKey("ProduitId")]
        public virtual ProduitAbstrait Produit { get; set; }

        [JsonIgnore]
        [ForeignKey("UtilisateurSelectionId")]
        public virtual UtilisateurSelection UtilisateurSelection { get; set; }

        /// <summary>
        /// Fills the INSERT template captured from EF: @0 selection, @1 product, @2 position.
        /// </summary>
        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery
                .RemplacerParametreEntier("@2", Indice)
                .RemplacerParametreChaine("@1", ProduitId)
                .RemplacerParametreChaine("@0", UtilisateurSelectionId) + Environment.NewLine;
        }

        /// <summary>
        /// One INSERT line per product of the user's selections.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            var strb = new StringBuilder();
            List<string> selectionIds = contexte.UtilisateurSelections.AsNoTracking()
                .Where(x => x.UtilisateurId == utilisateurId)
                .Select(x => x.Id)
                .ToList();
            var produits = contexte.ProduitSelectionnes.AsNoTracking()
                .Where(x => selectionIds.Contains(x.UtilisateurSelectionId))
                .OrderBy(x => x.UtilisateurSelectionId).ThenBy(x => x.Indice)
                .ToList();
            foreach (var produit in produits)
            {
                strb.Append(produit.RemplirSqlTemplateInsertion(sql));
            }

            return strb.ToString();
        }
    }
}
