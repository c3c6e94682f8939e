using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text;
using MercuDynDonnees.Helpers;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    /// <summary>
    /// Gives a user access to a site, whether the user owns it or not; the composite key is
    /// (EtablissementId, UtilisateurId) in that column order. The user side is
    /// Utilisateur.EtablissementsParUtilisateur; the site has no list of these rows.
    /// </summary>
    [DebuggerDisplay("E:{EtablissementId} U:{UtilisateurId}")]
    public class EtablissementParUtilisateur
    {
        [Obsolete("Pour EF")]
        public EtablissementParUtilisateur()
        {
        }

        public EtablissementParUtilisateur(int etablissementId, int utilisateurId)
        {
            EtablissementId = etablissementId;
            UtilisateurId = utilisateurId;
        }

        [Key]
        [Column(Order = 0)]
        public int EtablissementId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int UtilisateurId { get; set; }

        /// <summary>
        /// Required; configured in MercuDynContexte without cascade delete.
        /// </summary>
        [JsonIgnore]
        [ForeignKey("EtablissementId")]
        public virtual Etablissement Etablissement { get; set; }

        /// <summary>
        /// Fills the INSERT template captured from EF: @0 is the site, @1 the user.
        /// </summary>
        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery
                .RemplacerParametreEntier("@1", UtilisateurId)
                .RemplacerParametreEntier("@0", EtablissementId) + Environment.NewLine;
        }

        /// <summary>
        /// One INSERT line per access of the user to a site the user owns: only those sites are
        /// in the synchronisation script, so other rows would point at missing sites.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            var strb = new StringBuilder();
            var liens = contexte.EtablissementParUtilisateurs.AsNoTracking()
                .Where(x => x.UtilisateurId == utilisateurId && x.Etablissement.UtilisateurId == utilisateurId)
                .ToList();
            foreach (var lien in liens)
            {
                strb.Append(lien.RemplirSqlTemplateInsertion(sql));
            }

            return strb.ToString();
        }
    }
}
