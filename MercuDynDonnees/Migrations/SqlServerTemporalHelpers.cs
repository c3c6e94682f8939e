using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;

namespace MercuDynDonnees.Migrations
{
    /// <summary>
    /// Tables temporelles SQL Server (versionnement système) : test et activation sur une table existante
    /// </summary>
    public static class SqlServerTemporalHelpers
    {
        /// <summary>Sans connexion donnée, la base ConnexionMercuDyn est utilisée.</summary>
        public static bool IsTemporalTable(DbConnection connexion, string nomTable)
        {
            using (var cnx = new SqlConnection(connexion?.ConnectionString ?? ConfigurationManager.ConnectionStrings["ConnexionMercuDyn"].ConnectionString))
            using (var commande = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name = @nomTable AND temporal_type = 2", cnx))
            {
                commande.Parameters.AddWithValue("@nomTable", nomTable);
                cnx.Open();
                return (int)commande.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// Ajoute la période système (colonnes de début et de fin) et active le versionnement dans la table
        /// d'historique [schéma].[table_History], avec une rétention en jours si elle est donnée.
        /// </summary>
        public static void EnableTemporalProcedures(string schemaName, string tableName, string periodStartColumnName, string periodEndColumnName, int? retentionPeriodInDays, string retentionMode)
        {
            string table = $"[{schemaName}].[{tableName}]";
            string retention = retentionPeriodInDays.HasValue ? $", HISTORY_RETENTION_PERIOD = {retentionPeriodInDays.Value} {retentionMode ?? "DAYS"}" : "";
            string sql =
                $"ALTER TABLE {table} ADD [{periodStartColumnName}] datetime2 GENERATED ALWAYS AS ROW START HIDDEN NOT NULL DEFAULT SYSUTCDATETIME(), " +
                $"[{periodEndColumnName}] datetime2 GENERATED ALWAYS AS ROW END HIDDEN NOT NULL DEFAULT CONVERT(datetime2, '9999-12-31 23:59:59.9999999'), " +
                $"PERIOD FOR SYSTEM_TIME ([{periodStartColumnName}], [{periodEndColumnName}]); " +
                $"ALTER TABLE {table} SET (SYSTEM_VERSIONING = ON (HISTORY_TABLE = [{schemaName}].[{tableName}_History]{retention}));";

            using (var cnx = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnexionMercuDyn"].ConnectionString))
            using (var commande = new SqlCommand(sql, cnx))
            {
                cnx.Open();
                commande.ExecuteNonQuery();
            }
        }
    }
}
