using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Infrastructure.Pluralization;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using MercuDynDonnees.Helpers;

namespace MercuDyn_Synchro.EntityJustWorks
{
    /// <summary>
    /// Écrit en SQL des lignes d'entités qui n'ont pas de modèle de requête capturé, pour le script de
    /// synchronisation (DomaineSynchro.GenererFournisseurs).
    /// </summary>
    public static class SQLScript
    {
        /// <summary>
        /// Un INSERT par élément, sur la table de l'entité ([Table], sinon le nom au pluriel comme le
        /// fait Entity Framework), avec une colonne par propriété publique, sauf les propriétés
        /// <paramref name="proprietesExclues"/> (les navigations) et les [NotMapped]. Les INSERT sont
        /// séparés par des retours à la ligne.
        /// </summary>
        /// <exception cref="NotSupportedException">une propriété gardée n'est pas une colonne (navigation, collection).</exception>
        public static string InsertInto<T>(IEnumerable<string> proprietesExclues, IEnumerable<T> elements)
        {
            var exclues = new HashSet<string>(proprietesExclues ?? Enumerable.Empty<string>());
            var proprietes = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Where(p => !exclues.Contains(p.Name) && p.GetCustomAttribute<NotMappedAttribute>() == null)
                .ToList();
            var nonScalaire = proprietes.FirstOrDefault(p => !EstScalaire(p.PropertyType));
            if (nonScalaire != null)
                throw new NotSupportedException(
                    $"{typeof(T).Name}.{nonScalaire.Name} ({nonScalaire.PropertyType.Name}) n'est pas une colonne : excluez cette propriété.");

            string debut = "INSERT INTO " + NomTable(typeof(T)) + " ("
                           + string.Join(",", proprietes.Select(p => "[" + p.Name + "]")) + ") VALUES (";

            var sb = new StringBuilder();
            foreach (T element in elements)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);
                sb.Append(debut)
                  .Append(string.Join(",", proprietes.Select(p => ValeurSql(p.GetValue(element)))))
                  .Append(");");
            }
            return sb.ToString();
        }

        private static string NomTable(Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>();
            string nom = table?.Name ?? new EnglishPluralizationService().Pluralize(type.Name);
            return "[" + (table?.Schema ?? "dbo") + "].[" + nom + "]";
        }

        private static bool EstScalaire(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                   || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid);
        }

        private static string ValeurSql(object valeur)
        {
            switch (valeur)
            {
                case null: return "null";
                case string s: return s.ChaineSQL();
                case bool b: return ExtensionsSynchro.ValeurFormateePour(b);
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case DateTimeOffset d: return ((DateTimeOffset?)d).ValeurFormateePour(true);
                case DateTime d: return "'" + d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case Guid g: return "'" + g + "'";
                case char c: return c.ToString().ChaineSQL();
                default: return Convert.ToString(valeur, CultureInfo.InvariantCulture);
            }
        }
    }
}
