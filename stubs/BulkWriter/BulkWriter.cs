// Stand-in for the BulkWriter package, which no registry serves: only the members MercuDyn calls.
// Bulk insert of objects into the table named by their [Table] attribute, through SqlBulkCopy.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using BulkWriter.DbHelpers;

namespace BulkWriter
{
    public class BulkWriter<T> : IDisposable
    {
        /// <summary>
        /// Items are buffered in a DataTable and sent in batches of this size, each through its own
        /// SqlBulkCopy; the BulkWriter package streams them through a data reader into one bulk
        /// copy instead.
        /// </summary>
        private const int RowsPerBatch = 10000;

        private readonly string _connectionString;
        private readonly string _tableName;
        private readonly List<Column> _columns;

        public BulkWriter(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString)) throw new ArgumentNullException(nameof(connectionString));
            _connectionString = connectionString;
            _tableName = SqlNames.TableNameOf(typeof(T));
            _columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Where(p => SqlNames.IsSimpleType(p.PropertyType))
                .Where(p => !SqlNames.HasAttribute(p, "NotMappedAttribute"))
                .GroupBy(p => p.Name)
                .Select(g => g.First())
                .Select(p => new Column(p))
                .ToList();
        }

        /// <summary>Inserts every item as one row; the rows are sent in batches of 10 000.</summary>
        public void WriteToDatabase(IEnumerable<T> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));

            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                var table = NewTable();
                foreach (var item in items)
                {
                    var row = table.NewRow();
                    foreach (var column in _columns)
                    {
                        row[column.Name] = column.ValueOf(item);
                    }
                    table.Rows.Add(row);

                    if (table.Rows.Count >= RowsPerBatch)
                    {
                        Send(connection, table);
                        table = NewTable();
                    }
                }
                if (table.Rows.Count > 0)
                {
                    Send(connection, table);
                }
            }
        }

        private DataTable NewTable()
        {
            var table = new DataTable();
            foreach (var column in _columns)
            {
                table.Columns.Add(new DataColumn(column.Name, column.DataType) { AllowDBNull = true });
            }
            return table;
        }

        private void Send(SqlConnection connection, DataTable table)
        {
            using (var bulkCopy = new SqlBulkCopy(connection))
            {
                bulkCopy.DestinationTableName = _tableName;
                bulkCopy.BulkCopyTimeout = 0;
                foreach (var column in _columns)
                {
                    bulkCopy.ColumnMappings.Add(column.Name, column.Name);
                }
                bulkCopy.WriteToServer(table);
            }
        }

        public void Dispose()
        {
            // Each WriteToDatabase opens and closes its own connection: nothing is held here.
        }

        /// <summary>One property written to the column of the same name (or the name its [Column] gives).</summary>
        private sealed class Column
        {
            private readonly PropertyInfo _property;

            public Column(PropertyInfo property)
            {
                _property = property;
                Name = SqlNames.ColumnNameOf(property);
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                DataType = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            }

            public string Name { get; }

            public Type DataType { get; }

            public object ValueOf(object item)
            {
                var value = _property.GetValue(item);
                if (value == null) return DBNull.Value;
                if (value is Enum) return Convert.ChangeType(value, DataType);
                return value;
            }
        }
    }
}
