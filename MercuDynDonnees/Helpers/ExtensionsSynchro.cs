/*
 * Builds SQL text by putting literal values in place of placeholder tokens: strings are quoted
 * with apostrophes doubled, dates are written in ISO form, numbers use the invariant culture,
 * booleans become 1 or 0, and null becomes the bare keyword null. Each Remplacer method handles
 * one placeholder through ReplaceFirst and returns the new text, so callers chain one call per
 * placeholder. When a column name is given and the value is null, zero or false,
 * EnleverChampInutile removes the placeholder and that bracketed column from their lists instead.
 */
using IxneRo;
using System;
using System.Globalization;

namespace MercuDynDonnees.Helpers
{
    public static class ExtensionsSynchro
    {

        /// <summary>
        /// A null valeur with optimiserSiNull set removes the field; without it, null still reaches
        /// ChaineSQL and is written as null.
        /// </summary>
        public static string RemplacerParametreChaine(this string sql, string parametre, string valeur, string optimiserSiNull = null)
        {
            if (optimiserSiNull != null && valeur == null)
            {
                return EnleverChampInutile(sql, parametre, optimiserSiNull);
            }

            string valeurSql = valeur.ChaineSQL();

            return sql.ReplaceFirst(parametre, valeurSql);
        }

        /// <summary>
        /// Example: l'eau becomes 'l''eau' with its quotes; null becomes the bare word null, so
        /// callers add no quotes themselves.
        /// </summary>
        public static string ChaineSQL(this string valeur)
        {
            string valeurSql = "null";
            if (valeur != null)
            {
                valeurSql = "'" + valeur.Replace("'", "''") + "'";
            }

            return valeurSql;
        }

        public static int VersBit(this bool valeur)
        {
            return valeur ? 1 : 0;
        }

        /// <summary>
        /// avecHeure picks the date and time joined by a T, or the date alone; the offset itself is
        /// not written.
        /// </summary>
        public static string ValeurFormateePour(this DateTimeOffset? valeur, bool avecHeure)
        {
            string valeurSql = "null";

            if (valeur != null)
            {
                if (avecHeure)
                {
                    valeurSql = "'" + ((DateTimeOffset)valeur).ToString("yyyy-MM-ddTHH:mm:ss") + "'";
                }
                else
                {
                    valeurSql = "'" + ((DateTimeOffset)valeur).ToString("yyyy-MM-dd") + "'";
                }
            }

            return valeurSql;
        }

        /// <summary>
        /// The invariant culture keeps a point as the decimal separator whatever the thread
        /// culture, so 12.5 is never written 12,5.
        /// </summary>
        public static string ValeurFormateePour(decimal? valeur)
        {
            string valeurSql = "null";

            if (valeur != null)
            {
                valeurSql = ((decimal)valeur).ToString(CultureInfo.InvariantCulture);
            }

            return valeurSql;
        }

        public static string ValeurFormateePour(double? valeur)
        {
            string valeurSql = "null";

            if (valeur != null)
            {
                valeurSql = ((double)valeur).ToString(CultureInfo.InvariantCulture);
            }

            return valeurSql;
        }


        public static string RemplacerParametreDate(this string sql, string parametre, DateTimeOffset? valeur, bool avecHeure)
        {
            string valeurSql = ValeurFormateePour(valeur, avecHeure);

            return sql.ReplaceFirst(parametre, valeurSql);
        }

        /// <summary>
        /// Null or 0 with a column name removes the field; otherwise null is written as null and
        /// any other value, 0 included, as its digits.
        /// </summary>
        public static string RemplacerParametreEntier(this string sql, string parametre, int? valeur, string champAOptimiserSiNullOu0 = null)
        {
            string valeurSql = "null";

            if (champAOptimiserSiNullOu0 != null && (valeur == null || valeur == 0))
            {
                return EnleverChampInutile(sql, parametre, champAOptimiserSiNullOu0);
            }

            if (valeur != null)
            {
                valeurSql = ((int)valeur).ToString();
            }

            return sql.ReplaceFirst(parametre, valeurSql);
        }
        private static string EnleverChampInutile(string sql, string parametre, string champAOptimiserSiNullOu0)
        {
            string sqlOptimise = sql.ReplaceFirst("," + parametre + ",", ",").Replace(",[" + champAOptimiserSiNullOu0 + "],", ",");

            if (sqlOptimise == sql)
                sqlOptimise = sql.ReplaceFirst("," + parametre + ")", ")").Replace(",[" + champAOptimiserSiNullOu0 + "])", ")");

            if (sqlOptimise == sql)
                sqlOptimise = sql.ReplaceFirst("(" + parametre + ",", "(").Replace("([" + champAOptimiserSiNullOu0 + "],", "(");

            return sqlOptimise;
        }
        public static string RemplacerParametreDecimal(this string sql, string parametre, decimal? valeur)
        {
            string valeurSql = ValeurFormateePour(valeur);

            return sql.ReplaceFirst(parametre, valeurSql);
        }

        public static string RemplacerParametreDouble(this string sql, string parametre, double? valeur)
        {
            string valeurSql = ValeurFormateePour(valeur);

            return sql.ReplaceFirst(parametre, valeurSql);
        }

        /// <summary>
        /// False with a column name removes the field; otherwise true writes 1 and false writes 0.
        /// </summary>
        public static string RemplacerParametreBool(this string sql, string parametre, bool valeur, string champOptimiseSiFaux = null)
        {
            if (champOptimiseSiFaux != null && valeur == false)
            {
                return EnleverChampInutile(sql, parametre, champOptimiseSiFaux);
            }

            return sql.ReplaceFirst(parametre, valeur ? "1" : "0");
        }

        public static string ValeurFormateePour(bool valeur)
        {
            return valeur ? "1" : "0";
        }
    }
}
