namespace MercuDynDonnees.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    
    [System.CodeDom.Compiler.GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class Initial : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            CreateTable(
                "dbo.Equipements",
                c => new
                    {
                        ResourceID = c.Int(nullable: false, identity: true),
                        Source = c.Int(nullable: false),
                        PropertyID = c.Int(nullable: false),
                        ResourceName = c.String(maxLength: 30),
                        Organization = c.String(maxLength: 30),
                        BusinessLine = c.String(maxLength: 40),
                        LocationID = c.Int(),
                        OccurrenceGroupName = c.String(maxLength: 255),
                        OccurrenceName = c.String(maxLength: 30),
                        OccurrencePeriodName = c.String(maxLength: 30),
                        CalendarFirstTime = c.DateTime(nullable: false),
                        CalendarLastTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.ResourceID);
            
            CreateTable(
                "dbo.Locations",
                c => new
                    {
                        LocationID = c.Int(nullable: false, identity: true),
                        Description = c.String(maxLength: 255),
                        Address1 = c.String(maxLength: 30),
                        Address2 = c.String(maxLength: 30),
                        Address3 = c.String(maxLength: 30),
                        Address4 = c.String(maxLength: 30),
                        AddressState = c.String(maxLength: 255),
                        AddressPostalCode = c.String(maxLength: 10),
                        AddressCountry = c.String(maxLength: 30),
                    })
                .PrimaryKey(t => t.LocationID);
            
            CreateTable(
                "dbo.Options",
                c => new
                    {
                        OptionID = c.Int(nullable: false, identity: true),
                        TextID = c.String(nullable: false, maxLength: 50),
                        Title = c.String(nullable: false, maxLength: 50),
                        Description = c.String(maxLength: 255),
                        Code = c.Int(nullable: false),
                        Value = c.String(maxLength: 50),
                    })
                .PrimaryKey(t => t.OptionID);
            
            CreateTable(
                "dbo.Properties",
                c => new
                    {
                        PropertyID = c.Int(nullable: false, identity: true),
                        OriginalResourceId = c.Int(nullable: false),
                        Description = c.String(nullable: false, maxLength: 50),
                        PropertyName = c.String(maxLength: 80),
                        SubPropertyName = c.String(maxLength: 80),
                        SubSubPropertyName = c.String(maxLength: 80),
                        PlantClass = c.String(nullable: false, maxLength: 5),
                        CostCenterNumber = c.String(maxLength: 80),
                        CostCenterName = c.String(maxLength: 50),
                        RevenuCenterNumber = c.String(maxLength: 50),
                        RevenuCenterName = c.String(maxLength: 50),
                        MemberOfPool = c.Boolean(nullable: false, defaultValueSql: "1"),
                        PoolName = c.String(maxLength: 255),
                        SitesRetenus = c.Int(nullable: false),
                        Notes = c.String(),
                    })
                .PrimaryKey(t => t.PropertyID);
            
            CreateTable(
                "dbo.Ressources",
                c => new
                    {
                        ResourceID = c.Int(nullable: false, identity: true),
                        OriginalId = c.Int(nullable: false),
                        UseEquipmentID = c.Int(nullable: false),
                        UseEquipmentOR = c.Int(nullable: false),
                        SuspectReason = c.Int(nullable: false, defaultValueSql: "1"),
                        Suspect = c.Boolean(nullable: false, defaultValueSql: "1"),
                        ResourceName = c.String(maxLength: 255),
                        ResType = c.Int(nullable: false),
                        OriginalName = c.String(maxLength: 255),
                        Organization = c.String(maxLength: 50),
                        AltOrganization = c.String(maxLength: 50),
                        AltEquipment = c.String(maxLength: 50),
                    })
                .PrimaryKey(t => t.ResourceID);
            
            CreateTable(
                "dbo.RessourceTypes",
                c => new
                    {
                        ResType = c.Int(nullable: false),
                        Label = c.String(nullable: false, maxLength: 1),
                        Suspect = c.Decimal(nullable: false, precision: 18, scale: 3),
                        Groupe = c.String(nullable: false, maxLength: 1),
                        IsReservoirService = c.Boolean(nullable: false, defaultValueSql: "0"),
                    })
                .PrimaryKey(t => t.ResType);
            
            CreateTable(
                "dbo.RessType",
                c => new
                    {
                        ResType = c.Int(nullable: false),
                        Label = c.String(nullable: false, maxLength: 1),
                    })
                .PrimaryKey(t => t.ResType);
            
            CreateTable(
                "dbo.Sites",
                c => new
                    {
                        SiteID = c.Int(nullable: false, identity: true),
                        SiteName = c.String(nullable: false, maxLength: 50),
                        Value = c.String(maxLength: 50),
                        Address1 = c.String(maxLength: 30),
                        Address2 = c.String(maxLength: 30),
                        Address3 = c.String(maxLength: 30),
                        Address4 = c.String(maxLength: 30),
                        State = c.String(maxLength: 255),
                        PostalCode = c.String(maxLength: 17),
                        Country = c.String(maxLength: 30),
                        CatID = c.Int(),
                        PlantCategory = c.String(maxLength: 50),
                        PlaceName = c.String(maxLength: 50),
                    })
                .PrimaryKey(t => t.SiteID);
            
            CreateTable(
                "dbo.UseEquipmentTypes",
                c => new
                    {
                        TypeID = c.Int(nullable: false, identity: true),
                        Code = c.Int(nullable: false),
                        OriginalName = c.String(nullable: false, maxLength: 255),
                    })
                .PrimaryKey(t => t.TypeID);
            
            CreateTable(
                "dbo.UseEquipments",
                c => new
                    {
                        UseEquipmentID = c.Int(nullable: false, identity: true),
                        OriginalId = c.Int(nullable: false),
                        OriginalName = c.String(nullable: false, maxLength: 255),
                        DisplayName = c.String(maxLength: 255),
                        Suspect = c.Boolean(nullable: false, defaultValueSql: "1"),
                        GroupID = c.Int(nullable: false),
                        GroupName = c.String(nullable: false, maxLength: 1),
                        GroupOR = c.String(nullable: false, maxLength: 1),
                    })
                .PrimaryKey(t => t.UseEquipmentID);
            
            CreateTable(
                "dbo.UseEquipmentTypes_UseEquipments",
                c => new
                    {
                        UseEquipmentType_TypeID = c.Int(nullable: false),
                        UseEquipment_UseEquipmentID = c.Int(nullable: false),
                    })
                .PrimaryKey(t => new { t.UseEquipmentType_TypeID, t.UseEquipment_UseEquipmentID })
                .ForeignKey("dbo.UseEquipmentTypes", t => t.UseEquipmentType_TypeID, cascadeDelete: true)
                .ForeignKey("dbo.UseEquipments", t => t.UseEquipment_UseEquipmentID, cascadeDelete: true)
                .Index(t => t.UseEquipmentType_TypeID)
                .Index(t => t.UseEquipment_UseEquipmentID);
            
            CreateTable(
                "dbo.VariableCalendarEvents",
                c => new
                    {
                        VariableCalendarEventID = c.Int(nullable: false, identity: true),
                        ResourceID = c.Int(nullable: false),
                        CalendarFirstTime = c.DateTime(nullable: false),
                        CalendarLastTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.VariableCalendarEventID);
            
            CreateTable(
                "dbo.EquipementTelemesures",
                c => new
                    {
                        EquipementTelemesureID = c.Int(nullable: false, identity: true),
                        OccurenceSiteID = c.Int(nullable: false),
                        LeqModulationID = c.Int(nullable: false),
                        Minutes = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.EquipementTelemesureID)
                .Index(t => t.OccurenceSiteID);
            
            CreateTable(
                "dbo.OccurenceSites",
                c => new
                    {
                        OccurenceSiteID = c.Int(nullable: false, identity: true),
                        OccurencePeriodID = c.Int(nullable: false),
                        IndexOccurence = c.Int(nullable: false),
                        IndexOccurenceGroup = c.Int(nullable: false),
                        SinOccurence = c.Decimal(nullable: false, precision: 18, scale: 2),
                        CosOccurence = c.Decimal(nullable: false, precision: 18, scale: 2),
                        ResourceSitID = c.Int(nullable: false),
                        ResType = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.OccurenceSiteID);
            
            AddForeignKey("dbo.EquipementTelemesures", "OccurenceSiteID", "dbo.OccurenceSites", "OccurenceSiteID", cascadeDelete: true);
            
            CreateTable(
                "dbo.ListeReservoirServices",
                c => new
                    {
                        Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.ListeExcludedResources",
                c => new
                    {
                        Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.UseEquipmentTypes_UseEquipments", "UseEquipment_UseEquipmentID", "dbo.UseEquipments");
            DropForeignKey("dbo.UseEquipmentTypes_UseEquipments", "UseEquipmentType_TypeID", "dbo.UseEquipmentTypes");
            DropForeignKey("dbo.EquipementTelemesures", "OccurenceSiteID", "dbo.OccurenceSites");
            DropIndex("dbo.UseEquipmentTypes_UseEquipments", new[] { "UseEquipment_UseEquipmentID" });
            DropIndex("dbo.UseEquipmentTypes_UseEquipments", new[] { "UseEquipmentType_TypeID" });
            DropIndex("dbo.EquipementTelemesures", new[] { "OccurenceSiteID" });
            DropTable("dbo.ListeExcludedResources");
            DropTable("dbo.ListeReservoirServices");
            DropTable("dbo.OccurenceSites");
            DropTable("dbo.EquipementTelemesures");
            DropTable("dbo.VariableCalendarEvents");
            DropTable("dbo.UseEquipmentTypes_UseEquipments");
            DropTable("dbo.UseEquipments");
            DropTable("dbo.UseEquipmentTypes");
            DropTable("dbo.Sites");
            DropTable("dbo.RessType");
            DropTable("dbo.RessourceTypes");
            DropTable("dbo.Ressources");
            DropTable("dbo.Properties");
            DropTable("dbo.Options");
            DropTable("dbo.Locations");
            DropTable("dbo.Equipements");
        }
    }
}
