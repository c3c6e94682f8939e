/*
 * Sets up Entity Framework migrations for the main data context, applying schema changes
 * automatically through a custom SQL generator.
 */
using System.Data.Entity;
using System.Data.Entity.Migrations;
using MercuDynDonnees.Modeles.Infrastructure;

namespace MercuDyn_Synchro
{
    public sealed class ConfigurationMigLocale : DbMigrationsConfiguration<MercuDynDonnees.MercuDynContexte>
    {
        public ConfigurationMigLocale()
        {
            AutomaticMigrationsEnabled = true;
            // The generator is registered for the SqlClient provider only.
            SetSqlGenerator("System.Data.SqlClient", new EntityTableSqlGenerator());
        }
    }
}
