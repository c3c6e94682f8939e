using System.Collections.Generic;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.SqlServer;

namespace MercuDynDonnees.Modeles.Infrastructure
{
    /// <summary>
    /// Générateur SQL des migrations pour SQL Server : traduit les annotations de colonnes posées par
    /// MercuDynContexte (DefaultValue / SqlDefaultValue et ServiceTableColumn des MyEntityData) en
    /// valeurs par défaut des colonnes.
    /// </summary>
    public class EntityTableSqlGenerator : SqlServerMigrationSqlGenerator
    {
        protected override void Generate(CreateTableOperation createTableOperation)
        {
            foreach (var colonne in createTableOperation.Columns)
                ReglerValeurParDefaut(colonne);
            base.Generate(createTableOperation);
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
            var valeur = ValeurAnnotation(colonne.Annotations, "SqlDefaultValue") ?? ValeurAnnotation(colonne.Annotations, "DefaultValue");
            if (valeur != null)
            {
                colonne.DefaultValueSql = valeur;
                return;
            }

            switch (ValeurAnnotation(colonne.Annotations, TableColumnAttribute.TableColumnAnnotation))
            {
                case nameof(TableColumnType.Id):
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
            return annotations != null && annotations.TryGetValue(nom, out valeurs) ? valeurs.NewValue?.ToString() : null;
        }
    }
}
