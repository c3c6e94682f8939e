/*
 * Adds a required TransactionId string column of up to 256 characters to dbo.RecueilsCPGS, and
 * Down drops it again.
 */
namespace MercuDynDonnees.Migrations
{
    using System;
    using System.Data.Entity.Infrastructure.Annotations;
    using System.Data.Entity.Migrations;
    
    public partial class RecueilCPGSTransactionId : DbMigration
    {
        public override void Down()
        {
            // Dropping the column discards every stored TransactionId value.
            DropColumn("dbo.RecueilsCPGS", "TransactionId");
        }
        
        public override void Up()
        {
            AddColumn("dbo.RecueilsCPGS", "TransactionId", c => c.String(nullable: false, maxLength: 256));
        }
    }
}
