// Stand-in for the EntityFramework.Extended package, which no registry serves: only the member MercuDyn calls.
// Delete(): deletes the rows a query selects at once, without SaveChanges. The keys of the
// matching rows are read first (the query runs as Entity Framework translates it, so OfType and
// navigation filters work), then parametrised DELETE statements remove them by primary key from
// the table(s) the EF mapping names, in one transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace EntityFramework.Extensions
{
    public static class BatchExtensions
    {
        // SQL Server accepts at most 2100 parameters in one command.
        private const int MaxParameters = 1000;

        /// <summary>
        /// Deletes from the database every entity the query selects and returns the number of rows
        /// deleted. Entities already loaded in the context are left as they are.
        /// </summary>
        public static int Delete<T>(this IQueryable<T> source) where T : class
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            var context = ObjectContextOf(source);
            var workspace = context.MetadataWorkspace;
            workspace.LoadFromAssembly(typeof(T).Assembly);

            var entityType = ConceptualTypeOf(workspace, typeof(T));
            var keyNames = entityType.KeyMembers.Select(m => m.Name).ToList();
            var tables = TablesOf(workspace, entityType, keyNames);
            var keys = LoadKeys(source, keyNames);
            if (keys.Count == 0) return 0;

            var connection = (EntityConnection)context.Connection;
            var ownTransaction = connection.CurrentTransaction == null && System.Transactions.Transaction.Current == null;
            var opened = false;
            EntityTransaction transaction = null;
            try
            {
                if (ownTransaction)
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                        opened = true;
                    }
                    transaction = connection.BeginTransaction();
                }

                var deleted = 0;
                foreach (var table in tables)
                {
                    // Rows of the base table are counted: one per entity.
                    deleted = 0;
                    var perBatch = Math.Max(1, MaxParameters / keyNames.Count);
                    for (var start = 0; start < keys.Count; start += perBatch)
                    {
                        var batch = keys.GetRange(start, Math.Min(perBatch, keys.Count - start));
                        deleted += context.ExecuteStoreCommand(DeleteSql(table, batch.Count), batch.SelectMany(k => k).ToArray());
                    }
                }

                transaction?.Commit();
                return deleted;
            }
            finally
            {
                transaction?.Dispose();
                if (opened) connection.Close();
            }
        }

        /// <summary>The ObjectContext behind a DbSet, a DbQuery or an ObjectQuery.</summary>
        private static ObjectContext ObjectContextOf<T>(IQueryable<T> source)
        {
            if (source is ObjectQuery objectQuery) return objectQuery.Context;

            // A DbQuery<T> keeps its ObjectQuery in its internal InternalQuery.
            object internalQuery = null;
            for (var type = source.GetType(); type != null && internalQuery == null; type = type.BaseType)
            {
                var property = type.GetProperty("InternalQuery", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                internalQuery = property?.GetValue(source);
            }
            var inner = internalQuery?.GetType()
                .GetProperty("ObjectQuery", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(internalQuery) as ObjectQuery;
            if (inner == null)
            {
                throw new NotSupportedException("Delete() needs an Entity Framework query (DbSet, DbQuery or ObjectQuery), not " + source.GetType().Name + ".");
            }
            return inner.Context;
        }

        private static EntityType ConceptualTypeOf(MetadataWorkspace workspace, Type clrType)
        {
            var objectItems = (ObjectItemCollection)workspace.GetItemCollection(DataSpace.OSpace);
            var objectType = workspace.GetItems<EntityType>(DataSpace.OSpace).FirstOrDefault(e => objectItems.GetClrType(e) == clrType);
            if (objectType == null) throw new NotSupportedException("Delete(): " + clrType.FullName + " is not an entity of the model.");
            return (EntityType)workspace.GetEdmSpaceType(objectType);
        }

        /// <summary>
        /// The tables that hold the entity type and its key columns, the most derived type's table
        /// first (one table with table-per-hierarchy; several with table-per-type).
        /// </summary>
        private static List<Table> TablesOf(MetadataWorkspace workspace, EntityType entityType, List<string> keyNames)
        {
            var lineage = new List<EntityTypeBase>();
            for (var type = entityType; type != null; type = type.BaseType as EntityType) lineage.Add(type);

            var found = new List<Table>();
            var containerMapping = workspace.GetItems<EntityContainerMapping>(DataSpace.CSSpace).Single();
            foreach (var setMapping in containerMapping.EntitySetMappings)
            {
                foreach (var typeMapping in setMapping.EntityTypeMappings)
                {
                    var depth = typeMapping.EntityTypes.Concat(typeMapping.IsOfEntityTypes)
                        .Select(t => lineage.IndexOf(t)).Where(i => i >= 0).DefaultIfEmpty(-1).Min();
                    if (depth < 0) continue;

                    foreach (var fragment in typeMapping.Fragments)
                    {
                        var scalars = fragment.PropertyMappings.OfType<ScalarPropertyMapping>().ToList();
                        var columns = keyNames.Select(k => scalars.FirstOrDefault(m => m.Property.Name == k)?.Column.Name).ToList();
                        if (columns.Any(c => c == null)) continue;

                        var set = fragment.StoreEntitySet;
                        var name = Quote(set.Schema ?? "dbo") + "." + Quote(set.Table ?? set.Name);
                        found.Add(new Table { Name = name, KeyColumns = columns, Depth = depth });
                    }
                }
            }

            var tables = found.OrderBy(t => t.Depth).GroupBy(t => t.Name).Select(g => g.First()).ToList();
            if (tables.Count == 0) throw new NotSupportedException("Delete(): no table found for " + entityType.FullName + ".");
            return tables;
        }

        /// <summary>The key values of every row the query selects, in the order of keyNames.</summary>
        private static List<object[]> LoadKeys<T>(IQueryable<T> source, List<string> keyNames) where T : class
        {
            var keyProperties = keyNames.Select(n => typeof(T).GetProperty(n, BindingFlags.Public | BindingFlags.Instance)).ToList();
            if (keyProperties.Count == 1)
            {
                // One key: only that column is read, through source.Select(x => x.Key).
                var x = Expression.Parameter(typeof(T), "x");
                var selector = Expression.Lambda(Expression.Property(x, keyProperties[0]), x);
                var select = Expression.Call(typeof(Queryable), "Select", new[] { typeof(T), keyProperties[0].PropertyType },
                    source.Expression, Expression.Quote(selector));
                IEnumerable values = source.Provider.CreateQuery(select);
                return values.Cast<object>().Select(v => new[] { v }).ToList();
            }

            // Composite key: the entities are read without tracking and their keys taken.
            return source.AsNoTracking().AsEnumerable()
                .Select(e => keyProperties.Select(p => p.GetValue(e)).ToArray())
                .ToList();
        }

        /// <summary>DELETE FROM table WHERE key IN ({0}, {1}, ...) or, for a composite key, WHERE (k1 = {0} AND k2 = {1}) OR ...</summary>
        private static string DeleteSql(Table table, int rows)
        {
            var sql = new StringBuilder("DELETE FROM ").Append(table.Name).Append(" WHERE ");
            var n = table.KeyColumns.Count;
            if (n == 1)
            {
                sql.Append(Quote(table.KeyColumns[0])).Append(" IN (");
                sql.Append(string.Join(", ", Enumerable.Range(0, rows).Select(i => "{" + i + "}")));
                return sql.Append(")").ToString();
            }

            var conditions = Enumerable.Range(0, rows).Select(r =>
                "(" + string.Join(" AND ", table.KeyColumns.Select((c, i) => Quote(c) + " = {" + (r * n + i) + "}")) + ")");
            return sql.Append(string.Join(" OR ", conditions)).ToString();
        }

        private static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        private sealed class Table
        {
            public string Name;
            public List<string> KeyColumns;
            public int Depth;
        }
    }
}
