// Stand-in for the BulkWriter package, which no registry serves. MercuDyn imports
// BulkWriter.DbHelpers without using anything from it; this helper keeps the namespace declared
// and holds the name and type rules that BulkWriter<T> uses.
using System;
using System.Linq;
using System.Reflection;

namespace BulkWriter.DbHelpers
{
    public static class SqlNames
    {
        /// <summary>The table of a type: the Name (and Schema) of its [Table] attribute, else the type name.</summary>
        public static string TableNameOf(Type type)
        {
            var table = FindAttribute(type.GetCustomAttributes(true), "TableAttribute");
            var name = table == null ? null : ReadString(table, "Name");
            var schema = table == null ? null : ReadString(table, "Schema");
            if (string.IsNullOrEmpty(name)) name = type.Name;
            return string.IsNullOrEmpty(schema) ? Quote(name) : Quote(schema) + "." + Quote(name);
        }

        /// <summary>The column of a property: the Name of its [Column] attribute, else the property name.</summary>
        public static string ColumnNameOf(PropertyInfo property)
        {
            var column = FindAttribute(Attribute.GetCustomAttributes(property, true), "ColumnAttribute");
            var name = column == null ? null : ReadString(column, "Name");
            return string.IsNullOrEmpty(name) ? property.Name : name;
        }

        /// <summary>Quotes a name for SQL Server, unless it is quoted already.</summary>
        public static string Quote(string name)
        {
            if (name.StartsWith("[")) return name;
            return "[" + name.Replace("]", "]]") + "]";
        }

        public static bool HasAttribute(MemberInfo member, string attributeName)
        {
            return FindAttribute(Attribute.GetCustomAttributes(member, true), attributeName) != null;
        }

        /// <summary>True for the types that fit in one column.</summary>
        public static bool IsSimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
                || type == typeof(Guid) || type == typeof(byte[]);
        }

        private static object FindAttribute(object[] attributes, string attributeName)
        {
            return attributes.FirstOrDefault(a => a.GetType().Name == attributeName);
        }

        private static string ReadString(object attribute, string propertyName)
        {
            return attribute.GetType().GetProperty(propertyName)?.GetValue(attribute) as string;
        }
    }
}
