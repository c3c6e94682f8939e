// Stand-in for the Dapper.Contrib package, which no registry serves: only the members MercuDyn calls.
// Update<T>: one UPDATE ... SET ... WHERE key = @key through Dapper, SQL Server syntax.
using System;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper.Contrib.Extensions
{
    public static class SqlMapperExtensions
    {
        /// <summary>
        /// Writes every writable simple property of the entity to its row, found by key.
        /// True when a row was updated.
        /// </summary>
        public static bool Update<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (entityToUpdate == null) throw new ArgumentNullException(nameof(entityToUpdate));

            var type = typeof(T);
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name)
                .Select(g => g.First())
                .ToList();

            // Keys come from [Key] alone in this stub; Dapper.Contrib also treats [ExplicitKey]
            // properties as keys.
            var keys = properties.Where(p => HasAttribute(p, "KeyAttribute")).ToList();
            if (keys.Count == 0)
            {
                keys = properties.Where(p => string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (keys.Count == 0)
            {
                // This stub throws InvalidOperationException when no key is found, where
                // Dapper.Contrib throws ArgumentException.
                throw new InvalidOperationException("Update<" + type.Name + ">: no [Key] property and no Id property.");
            }

            // This stub still writes [Computed] properties, while Dapper.Contrib leaves them out
            // of the SET list.
            var columns = properties
                .Where(p => !keys.Contains(p))
                .Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() != null)
                .Where(p => IsSimpleType(p.PropertyType))
                .Where(p => !IsWriteFalse(p))
                .ToList();
            if (columns.Count == 0)
            {
                throw new InvalidOperationException("Update<" + type.Name + ">: no property to write.");
            }

            var sql = "UPDATE " + TableNameOf(type)
                + " SET " + string.Join(", ", columns.Select(p => Quote(p.Name) + " = @" + p.Name))
                + " WHERE " + string.Join(" AND ", keys.Select(p => Quote(p.Name) + " = @" + p.Name));

            // Only the properties named in the SQL are read.
            var parameters = new DynamicParameters();
            foreach (var p in columns.Concat(keys))
            {
                parameters.Add(p.Name, p.GetValue(entityToUpdate));
            }

            return connection.Execute(sql, parameters, transaction, commandTimeout) > 0;
        }

        private static string TableNameOf(Type type)
        {
            // Any attribute named TableAttribute, e.g. System.ComponentModel.DataAnnotations.Schema.Table.
            var table = type.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "TableAttribute");
            var name = table?.GetType().GetProperty("Name")?.GetValue(table) as string;
            var schema = table?.GetType().GetProperty("Schema")?.GetValue(table) as string;
            if (string.IsNullOrEmpty(name)) return Quote(type.Name + "s");
            return string.IsNullOrEmpty(schema) ? Quote(name) : Quote(schema) + "." + Quote(name);
        }

        private static string Quote(string name)
        {
            if (name.StartsWith("[")) return name;
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static bool HasAttribute(PropertyInfo property, string attributeName)
        {
            return Attribute.GetCustomAttributes(property, true).Any(a => a.GetType().Name == attributeName);
        }

        private static bool IsWriteFalse(PropertyInfo property)
        {
            return Attribute.GetCustomAttributes(property, typeof(WriteAttribute), true).Cast<WriteAttribute>().Any(w => !w.Write);
        }

        private static bool IsSimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid)
                || type == typeof(byte[]);
        }
    }
}
