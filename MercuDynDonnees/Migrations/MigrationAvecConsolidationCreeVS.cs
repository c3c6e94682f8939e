/*
 * Marks five dbo tables for temporal handling through SqlServerTemporalHelpers: Annonceurs,
 * AnnonceursGroupes, RecueilsCampagnes, RecueilsPublics and Consolidations. For each table,
 * IsTemporalTable is checked first, and EnableTemporalProcedures runs only when it returns false.
 * Every call names outSysPeriodStart and outSysPeriodEnd as the period columns.
 */
namespace MercuDynDonnees.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class MigrationAvecConsolidationCreeVS : DbMigration
    {
        /// <summary>
        /// Down is empty, so rolling back this migration leaves in place whatever Up changed.
        /// </summary>
        public override void Down()
        {
        }
        
        public override void Up()
        {
            // This guard skips any table already reported as temporal, so a table is enabled at
            // most once per run. The retention arguments pass no value, so no retention setting is
            // given.
            if (!SqlServerTemporalHelpers.IsTemporalTable(null, "Annonceurs")) {
                SqlServerTemporalHelpers.EnableTemporalProcedures(schemaName: "dbo", tableName: "Annonceurs", periodStartColumnName: "outSysPeriodStart", periodEndColumnName: "outSysPeriodEnd", retentionPeriodInDays: default(int?), retentionMode: null);
            }
            if (!SqlServerTemporalHelpers.IsTemporalTable(null, "AnnonceursGroupes")) {
                SqlServerTemporalHelpers.EnableTemporalProcedures(schemaName: "dbo", tableName: "AnnonceursGroupes", periodStartColumnName: "outSysPeriodStart", periodEndColumnName: "outSysPeriodEnd", retentionPeriodInDays: default(int?), retentionMode: null);
            }
            if (!SqlServerTemporalHelpers.IsTemporalTable(null, "RecueilsCampagnes")) {
                SqlServerTemporalHelpers.EnableTemporalProcedures(schemaName: "dbo", tableName: "RecueilsCampagnes", periodStartColumnName: "outSysPeriodStart", periodEndColumnName: "outSysPeriodEnd", retentionPeriodInDays: default(int?), retentionMode: null);
            }
            if (!SqlServerTemporalHelpers.IsTemporalTable(null, "RecueilsPublics")) {
                SqlServerTemporalHelpers.EnableTemporalProcedures(schemaName: "dbo", tableName: "RecueilsPublics", periodStartColumnName: "outSysPeriodStart", periodEndColumnName: "outSysPeriodEnd", retentionPeriodInDays: default(int?), retentionMode: null);
            }

            // Consolidations goes through the same check and enable step as the four tables above,
            // with the same period column names.
            if (!SqlServerTemporalHelpers.IsTemporalTable(null, "Consolidations")) {
                SqlServerTemporalHelpers.EnableTemporalProcedures(schemaName: "dbo", tableName: "Consolidations", periodStartColumnName: "outSysPeriodStart", periodEndColumnName: "outSysPeriodEnd", retentionPeriodInDays: default(int?), retentionMode: null);
            }
        }
    }
}
