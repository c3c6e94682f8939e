/*
 * Column defaults are set on each column model before the base SQL Server generator writes its
 * statement, so they end up in the CREATE TABLE, ADD COLUMN or ALTER COLUMN it emits. An explicit
 * SqlDefaultValue or DefaultValue annotation wins. Otherwise the column's table-column annotation
 * picks a fixed SQL default. Only for a newly created table, an update trigger is then written as
 * a separate statement after the table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.SqlServer;

namespace MercuDynDonnees.Modeles.Infrastructure
{
    /// <summary>
    /// Générateur SQL des migrations pour SQL Server : traduit les annotations de colonnes posées par
    /// MercuDynContexte (DefaultValue / SqlDefaultValue et ServiceTableColumn des MyEntityData) en
    /// valeurs par défaut des colonnes, et donne aux tables qui ont une colonne UpdatedAt le
    /// déclencheur qui la tient à jour à chaque UPDATE.
    /// </summary>
    public class EntityTableSqlGenerator : SqlServerMigrationSqlGenerator
    {
        protected override void Generate(CreateTableOperation createTableOperation)
        {
            // Defaults must be set before base.Generate, because it reads DefaultValueSql while
            // writing the column list.
            foreach (var colonne in createTableOperation.Columns)
                ReglerValeurParDefaut(colonne);
            base.Generate(createTableOperation);
            // The trigger is only produced here, so an UpdatedAt column added later through
            // AddColumnOperation gets a default but no trigger.
            GenererDeclencheurMiseAJour(createTableOperation);
        }

        /// <summary>
        /// UpdatedAt est posée par la table à chaque UPDATE (MyEntityData), ce qu'EF n'écrit jamais :
        /// un déclencheur la remet à l'heure sur les lignes modifiées.
        /// </summary>
        void GenererDeclencheurMiseAJour(CreateTableOperation table)
        {
            var colonne = table.Columns.FirstOrDefault(x =>
                ValeurAnnotation(x.Annotations, TableColumnAttribute.TableColumnAnnotation) == nameof(TableColumnType.UpdatedAt));
            // Without a primary key the updated rows cannot be joined back to inserted, so no
            // trigger is written.
            if (colonne == null || table.PrimaryKey == null)
                return;

            // For example, "dbo.Produits" gives schema "dbo" and trigger TR_Produits_UpdatedAt. A
            // name without a dot gives -1, so Substring(0) keeps the whole name and the schema
            // falls back to dbo.
            var point = table.Name.LastIndexOf('.');
            var schema = point < 0 ? "dbo" : table.Name.Substring(0, point);
            // A composite key gives one condition per column, such as t.[A] = i.[A] AND t.[B] =
            // i.[B].
            var cle = string.Join(" AND ", table.PrimaryKey.Columns.Select(x => $"t.{Quote(x)} = i.{Quote(x)}"));
            using (var writer = Writer())
            {
                writer.WriteLine($"CREATE TRIGGER {Quote(schema)}.{Quote("TR_" + table.Name.Substring(point + 1) + "_" + colonne.Name)} ON {Name(table.Name)} AFTER UPDATE AS");
                writer.WriteLine("BEGIN");
                writer.WriteLine("    SET NOCOUNT ON;");
                writer.WriteLine($"    UPDATE t SET t.{Quote(colonne.Name)} = SYSUTCDATETIME() FROM {Name(table.Name)} t INNER JOIN inserted i ON {cle};");
                writer.WriteLine("END");
                Statement(writer);
            }
        }

        protected override void Generate(AddColumnOperation addColumnOperation)
        {
            ReglerValeurParDefaut(addColumnOperation.Column);
            base.Generate(addColumnOperation);
        }

        protected override void Generate(AlterColumnOperation alterColumnOperation)
        {
            ReglerValeurParDefaut(alterColumnOperation.Column);
            base.Generate(alterColumnOperation);
        }

        static void ReglerValeurParDefaut(ColumnModel colonne)
        {
            // SqlDefaultValue is read first, so it wins when both annotations exist, and either
            // one skips the annotation-based defaults below.
            var valeur = ValeurAnnotation(colonne.Annotations, "SqlDefaultValue") ?? ValeurAnnotation(colonne.Annotations, "DefaultValue");
            if (valeur != null)
            {
                colonne.DefaultValueSql = valeur;
                return;
            }

            switch (ValeurAnnotation(colonne.Annotations, TableColumnAttribute.TableColumnAnnotation))
            {
                case nameof(TableColumnType.Id):
                    // Only string ids get NEWID(); other id types get no default here.
                    if (colonne.Type == System.Data.Entity.Core.Metadata.Edm.PrimitiveTypeKind.String)
                        colonne.DefaultValueSql = "NEWID()";
                    break;
                case nameof(TableColumnType.CreatedAt):
                case nameof(TableColumnType.UpdatedAt):
                    colonne.DefaultValueSql = "SYSUTCDATETIME()";
                    break;
                case nameof(TableColumnType.Deleted):
                    colonne.DefaultValueSql = "0";
                    break;
            }
        }

        static string ValeurAnnotation(IDictionary<string, AnnotationValues> annotations, string nom)
        {
            AnnotationValues valeurs;
            // A null dictionary, a missing key or a null NewValue all give null.
            return annotations != null && annotations.TryGetValue(nom, out valeurs) ? valeurs.NewValue?.ToString() : null;
        }
    }
}
