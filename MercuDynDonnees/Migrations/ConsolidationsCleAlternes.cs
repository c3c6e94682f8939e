/*
 * Up is empty, so applying this migration changes no schema.
 */
namespace MercuDynDonnees.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class ConsolidationsCleAlternes : DbMigration
    {
        public override void Up()
        {
        }
    }
}
