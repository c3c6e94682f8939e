using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Infrastructure;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    /// <summary>
    /// A user's saved selection of products, usually within one family. Its Id, CreatedAt,
    /// UpdatedAt and Deleted columns come from MyEntityData; a deleted selection is only flagged
    /// in disconnected mode.
    /// </summary>
    [DataContract]
    [DebuggerDisplay("{Id} {Nom} F:{FamilleId} U:{UtilisateurId}")]
    public class UtilisateurSelection : MyEntityData
    {
        [Obsolete("Pour EF/Dapper/WCF")]
        public UtilisateurSelection()
        {
        }

        /// <summary>
        /// The id is built from the creation time and the user, for example "2401011200000012-7".
        /// </summary>
        public UtilisateurSelection(int? familleId, int utilisateurId, string nom)
        {
            FamilleId = familleId;
            UtilisateurId = utilisateurId;
            Nom = nom;
            Id = GenererId();
        }

        [DataMember]
        public string Nom { get; set; }

        /// <summary>
        /// Null for a selection that is not tied to a family.
        /// </summary>
        [DataMember]
        public int? FamilleId { get; set; }

        /// <summary>
        /// Null for a selection with no owner, which only an administrator may handle.
        /// </summary>
        [DataMember]
        public int? UtilisateurId { get; set; }

        /// <summary>
        /// Created empty so that rows read through Dapper can be added to at once.
        /// </summary>
        [DataMember]
        public virtual List<ProduitSelectionne> ProduitsSelectionnes { get; set; } = new List<ProduitSelectionne>();

        private string GenererId()
        {
            return string.Format(@"{0:yyMMddHHmmssff}-{1}", DateTimeOffset.Now, UtilisateurId);
        }

        /// <summary>
        /// Fills the INSERT template captured from EF: @0 Id, @1 Nom, @2 FamilleId,
        /// @3 UtilisateurId, @4 Deleted (CreatedAt, UpdatedAt and Version are set by the table).
        /// </summary>
        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery
                .RemplacerParametreBool("@4", Deleted)
                .RemplacerParametreEntier("@3", UtilisateurId)
                .RemplacerParametreEntier("@2", FamilleId)
                .RemplacerParametreChaine("@1", Nom)
                .RemplacerParametreChaine("@0", Id) + Environment.NewLine;
        }

        /// <summary>
        /// One INSERT line per selection of the user, deleted ones included.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            var strb = new StringBuilder();
            var selections = contexte.UtilisateurSelections.AsNoTracking().Where(x => x.UtilisateurId == utilisateurId).ToList();
            foreach (var selection in selections)
            {
                strb.Append(selection.RemplirSqlTemplateInsertion(sql));
            }

            return strb.ToString();
        }
    }
}
