/*
 * Up is empty, so applying this migration changes no schema.
 */
namespace MercuDynDonnees.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class AnnonceurModifPrefix : DbMigration
    {
        public override void Up()
        {
        }
    }
}
