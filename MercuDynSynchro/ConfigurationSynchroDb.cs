/*
 * Sets up Entity Framework migrations for the synchronization context, with automatic schema
 * changes and a custom SqlClient SQL generator.
 */
using MercuDynDonnees.Modeles.Infrastructure;
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace MercuDyn_Synchro
{
    internal sealed class ConfigurationSynchroDb : DbMigrationsConfiguration<MercuDynSynchroContexte>
    {
        public bool BaseVide { get; set; }
        public ConfigurationSynchroDb()
        {
            AutomaticMigrationsEnabled = true;
            SetSqlGenerator("System.Data.SqlClient", new EntityTableSqlGenerator());
        }

        /// <summary>
        /// Entity Framework calls this after migrating; it adds no seed data.
        /// </summary>
        protected override void Seed(MercuDynSynchroContexte context)
        {
            
        }
    }
}
