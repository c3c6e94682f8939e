/*
 * Configures Entity Framework code-first migrations for MercureDynContext so that only the
 * explicit migration classes are applied, and Seed adds no data.
 */
namespace MercuDynDonnees.Migrations
{
    using System.Data.Entity;
    using System.Data.Entity.Migrations;

    internal sealed class Configuration : DbMigrationsConfiguration<MercuDynDonnees.MercuDynDB.Databases.MercureDynContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
            AutomaticMigrationDataLossAllowed = false;
            // The migration history table records rows under this key, so changing it makes
            // earlier migrations look unapplied.
            ContextKey = "MercuDynDonnees.MercuDynDB.Databases.MercureDynContext";
        }

        protected override void Seed(MercuDynDonnees.MercuDynDB.Databases.MercureDynContext context)
        {
        }
    }
}
