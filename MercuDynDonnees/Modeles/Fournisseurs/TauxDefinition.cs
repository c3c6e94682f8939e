using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    /// <summary>
    /// Définition d'un taux (une mercuriale), identifiée par sa lettre. Each supplier has a value
    /// per letter (FournisseurTauxValeur) and each user works with one letter (Utilisateur.TauxId).
    /// </summary>
    [DebuggerDisplay("{TauxId}")]
    public class TauxDefinition
    {
        #region Constructeurs

        public TauxDefinition()
        {
        }

        public TauxDefinition(string tauxId)
        {
            TauxId = tauxId;
        }

        #endregion

        #region Propriétés

        /// <summary>
        /// Lettre du taux, en général de A à Z.
        /// </summary>
        [Key]
        public string TauxId { get; set; }

        #endregion

        #region Synchronisation

        /// <summary>
        /// One INSERT line per rate definition, from the template captured from EF (@0 is the
        /// letter).
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql)
        {
            var sb = new StringBuilder();
            foreach (var taux in contexte.Taux.AsNoTracking().OrderBy(x => x.TauxId).ToList())
            {
                sb.Append(sql.RemplacerParametreChaine("@0", taux.TauxId) + Environment.NewLine);
            }

            return sb.ToString();
        }

        #endregion
    }
}
