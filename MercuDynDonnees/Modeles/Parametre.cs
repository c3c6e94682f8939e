using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.Modeles
{
    /// <summary>
    /// One global setting of the application, stored as a key and a text value; ParametrageGlobal
    /// reads the whole table.
    /// </summary>
    [DebuggerDisplay("{Cle} = {Valeur}")]
    public class Parametre
    {
        [Key]
        public string Cle { get; set; }

        public string Valeur { get; set; }

        /// <summary>
        /// Fills the INSERT template captured from EF: @0 Cle, @1 Valeur.
        /// </summary>
        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery
                .RemplacerParametreChaine("@1", Valeur)
                .RemplacerParametreChaine("@0", Cle) + Environment.NewLine;
        }

        /// <summary>
        /// One INSERT line per setting, the whole table.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql)
        {
            var strb = new StringBuilder();
            foreach (var parametre in contexte.Parametres.AsNoTracking().OrderBy(x => x.Cle).ToList())
            {
                strb.Append(parametre.RemplirSqlTemplateInsertion(sql));
            }

            return strb.ToString();
        }
    }
}
