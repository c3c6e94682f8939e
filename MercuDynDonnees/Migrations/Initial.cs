/*
 * Defines an Entity Framework code-first migration that builds the initial database schema. Up
 * creates eighteen tables, and Down drops the same eighteen in exactly the reverse order. Every
 * table's only key is an int identity Id. Columns such as IdOuvrage, IdReseau or IdTypeMesure are
 * plain non-nullable ints with no foreign keys or indexes declared, so the database never checks
 * that the row they point to exists. The migrations framework runs Up when applying this migration
 * and Down when rolling it back, so a table added to Up needs a matching DropTable in Down.
 */
namespace MercuDynDonnees.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    
    public sealed partial class Initial : DbMigration, IMigrationMetadata
    {
        /// <summary>
        /// Each anonymous-type property becomes a column of the same name, and each call ends with
        /// PrimaryKey on Id. No call refers to another table, so the order of the CreateTable calls
        /// does not affect whether Up succeeds.
        /// </summary>
        public override void Up()
        {
            // Fonctionnalité, Appareil and Privilège are required int columns. The accented table
            // and column names must be written exactly as here in any query that uses them.
            CreateTable(
                "dbo.Accès",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Fonctionnalité = c.Int(nullable: false),
                        Appareil = c.Int(nullable: false),
                        Privilège = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Nom is required and capped at 20 characters. Debit has neither a length nor
            // nullable: false, so it is the one unbounded, nullable text column in this table.
            // storeType "date" keeps only the day of JourDebut and JourFin and drops any time
            // part.
            CreateTable(
                "dbo.Debits",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Nom = c.String(nullable: false, maxLength: 20),
                        Debit = c.String(),
                        JourDebut = c.DateTime(nullable: false, storeType: "date"),
                        JourFin = c.DateTime(nullable: false, storeType: "date"),
                        Commentaire = c.String(maxLength: 128),
                        CreePar = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Debit, DebitAutorise and DebitPreleve are required strings of at most 50 characters.
            // The values are therefore held as text, and any sum or numeric ordering needs a
            // conversion first.
            CreateTable(
                "dbo.DebitsRaisonnes",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Date = c.DateTime(nullable: false, storeType: "date"),
                        IdOuvrage = c.Int(nullable: false),
                        IdUsager = c.Int(nullable: false),
                        Debit = c.String(nullable: false, maxLength: 50),
                        DebitAutorise = c.String(nullable: false, maxLength: 50),
                        DebitPreleve = c.String(nullable: false, maxLength: 50),
                        JourDebut = c.DateTime(nullable: false, storeType: "date"),
                        JourFin = c.DateTime(nullable: false, storeType: "date"),
                        Commentaire = c.String(maxLength: 128),
                        CreePar = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Each row ties a dated value to an import through IdImport and to an ouvrage through
            // IdOuvrage. Y, N, H and Val are required 50-character strings, and the eleven int
            // columns after them are all required.
            CreateTable(
                "dbo.Mesures",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IdImport = c.Int(nullable: false),
                        IdOuvrage = c.Int(nullable: false),
                        Date = c.DateTime(nullable: false, storeType: "date"),
                        Y = c.String(nullable: false, maxLength: 50),
                        N = c.String(nullable: false, maxLength: 50),
                        H = c.String(nullable: false, maxLength: 50),
                        Val = c.String(nullable: false, maxLength: 50),
                        InfoOutil = c.Int(nullable: false),
                        InfoVerif = c.Int(nullable: false),
                        InfoCollaboration = c.Int(nullable: false),
                        InfoDomaine = c.Int(nullable: false),
                        Statut = c.Int(nullable: false),
                        Provenance = c.Int(nullable: false),
                        NumLoi = c.Int(nullable: false),
                        EtatDebordement = c.Int(nullable: false),
                        PourcentageOuverture = c.Int(nullable: false),
                        LimDou = c.Int(nullable: false),
                        LimRes = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // This is the widest table, and every column is non-nullable, including Comment and
            // DateRemplissageMaximum, so each insert must supply them all. The coordinate columns
            // are six separate required strings rather than numbers.
            CreateTable(
                "dbo.Ouvrages",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Code = c.String(nullable: false, maxLength: 50),
                        Nom = c.String(nullable: false, maxLength: 50),
                        CoordonneesXl2 = c.String(nullable: false, maxLength: 50),
                        CoordonneesYl2 = c.String(nullable: false, maxLength: 50),
                        CoordonneesXkm = c.String(nullable: false, maxLength: 50),
                        CoordonneesYkm = c.String(nullable: false, maxLength: 50),
                        CoordonneesXgr = c.String(nullable: false, maxLength: 50),
                        CoordonneesYgr = c.String(nullable: false, maxLength: 50),
                        IdTypeMesure = c.Int(nullable: false),
                        ProfilAmont = c.Int(nullable: false),
                        Gestion = c.Int(nullable: false),
                        Mobilite = c.Int(nullable: false),
                        FctHydraulique = c.Int(nullable: false),
                        TypeAvalAmont = c.Int(nullable: false),
                        Sinuosite = c.Int(nullable: false),
                        QualiteEcoulement = c.Int(nullable: false),
                        Eclusiers = c.Int(nullable: false),
                        Comment = c.String(nullable: false, maxLength: 50),
                        StatutStockage = c.Int(nullable: false),
                        StatutUtilisation = c.Int(nullable: false),
                        StatutConstruction = c.Int(nullable: false),
                        StatutHydrologie = c.Int(nullable: false),
                        TypeImplantation = c.Int(nullable: false),
                        MoyenAcces = c.Int(nullable: false),
                        CrueMax = c.Int(nullable: false),
                        VolAnnuel = c.String(nullable: false, maxLength: 50),
                        RealisationCrue = c.String(nullable: false, maxLength: 50),
                        Conversion = c.Int(nullable: false),
                        RemplissageMinimum = c.String(nullable: false, maxLength: 50),
                        RemplissageMaximum = c.String(nullable: false, maxLength: 50),
                        DateRemplissageMaximum = c.DateTime(nullable: false, storeType: "date"),
                    })
                .PrimaryKey(t => t.Id);
            
            // Only Id is keyed, so nothing in the schema stops the same IdSource, IdOuvrage and
            // Code combination from being stored twice.
            CreateTable(
                "dbo.CodesReseau",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IdSource = c.Int(nullable: false),
                        IdOuvrage = c.Int(nullable: false),
                        Code = c.String(nullable: false, maxLength: 50),
                        IdTypeMesure = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // DonneesPubliques is an int column rather than a boolean, so the database accepts any
            // integer here, not only 0 and 1.
            CreateTable(
                "dbo.Sources",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Nom = c.String(nullable: false, maxLength: 50),
                        DonneesPubliques = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Unite is limited to 10 characters and Description to 256. Both are required, so the
            // database rejects a row where either is null.
            CreateTable(
                "dbo.TypesDeMesure",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Nom = c.String(nullable: false, maxLength: 50),
                        Unite = c.String(nullable: false, maxLength: 10),
                        Publique = c.Int(nullable: false),
                        Description = c.String(nullable: false, maxLength: 256),
                    })
                .PrimaryKey(t => t.Id);
            
            // DroitEntreeRestriction and DroitPublierRestriction share their names with columns in
            // dbo.Restrictions, but the two tables have no declared link. IdReseauDestinataire is
            // an unconstrained int.
            CreateTable(
                "dbo.DroitsAlerte",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Description = c.String(nullable: false, maxLength: 128),
                        DroitEntreeRestriction = c.Int(nullable: false),
                        DroitPublierRestriction = c.Int(nullable: false),
                        DroitEtiage = c.Int(nullable: false),
                        IdReseauDestinataire = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // DateCommit is the only date column in the schema declared without storeType "date",
            // so it keeps the time of day. Note is this table's only optional column.
            CreateTable(
                "dbo.Historique",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        DateCommit = c.DateTime(nullable: false),
                        Operation = c.String(nullable: false, maxLength: 50),
                        Note = c.String(maxLength: 128),
                        Valide = c.Int(nullable: false),
                        Par = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Seuil is a 50-character string and TypeSeuil an int. A threshold is therefore stored
            // as text beside its kind, with no numeric check on the value.
            CreateTable(
                "dbo.Reseaux",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Nom = c.String(nullable: false, maxLength: 50),
                        IdTypeMesure = c.Int(nullable: false),
                        Seuil = c.String(nullable: false, maxLength: 50),
                        TypeSeuil = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Info accepts at most 8 characters, the shortest length limit in this schema, and a
            // longer value fails on insert.
            CreateTable(
                "dbo.Usagers",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Nom = c.String(nullable: false, maxLength: 50),
                        Info = c.String(nullable: false, maxLength: 8),
                    })
                .PrimaryKey(t => t.Id);
            
            // Date uses storeType "date", so a restriction is recorded to the day. Seuil is text,
            // as in dbo.Reseaux.
            CreateTable(
                "dbo.Restrictions",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IdReseau = c.Int(nullable: false),
                        DroitEntreeRestriction = c.Int(nullable: false),
                        Seuil = c.String(nullable: false, maxLength: 50),
                        Date = c.DateTime(nullable: false, storeType: "date"),
                        DroitPublierRestriction = c.Int(nullable: false),
                        DescriptionNiveauRestriction = c.String(nullable: false, maxLength: 50),
                        ReseauxOrigines = c.String(nullable: false, maxLength: 50),
                    })
                .PrimaryKey(t => t.Id);
            
            // Every row holds both Valeur with Statut and ValeurAlerte with StatutAlerte. All four
            // are required, so both pairs must be supplied on every insert.
            CreateTable(
                "dbo.TransfertsSource",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IdImport = c.Int(nullable: false),
                        IdSource = c.Int(nullable: false),
                        IdOuvrage = c.Int(nullable: false),
                        IdCodeReseau = c.Int(nullable: false),
                        IdTypeMesure = c.Int(nullable: false),
                        Date = c.DateTime(nullable: false, storeType: "date"),
                        Valeur = c.String(nullable: false, maxLength: 50),
                        Statut = c.Int(nullable: false),
                        ValeurAlerte = c.String(nullable: false, maxLength: 50),
                        StatutAlerte = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // This has the same shape as dbo.TransfertsSource, with IdReseau in place of IdSource
            // and without the network-code and alert columns.
            CreateTable(
                "dbo.TransfertsReseau",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IdImport = c.Int(nullable: false),
                        IdReseau = c.Int(nullable: false),
                        IdOuvrage = c.Int(nullable: false),
                        IdTypeMesure = c.Int(nullable: false),
                        Date = c.DateTime(nullable: false, storeType: "date"),
                        Valeur = c.String(nullable: false, maxLength: 50),
                    })
                .PrimaryKey(t => t.Id);
            
            // MercuDyn, Debit and Admin are declared without nullable: false, so each can hold
            // null as well as true or false. UserName is capped at 32 characters, and no unique
            // constraint is declared for it.
            CreateTable(
                "dbo.Utilisateurs",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        UserName = c.String(nullable: false, maxLength: 32),
                        Password = c.String(nullable: false, maxLength: 128),
                        FirstName = c.String(maxLength: 24),
                        LastName = c.String(maxLength: 24),
                        MercuDyn = c.Boolean(),
                        Debit = c.Boolean(),
                        Admin = c.Boolean(),
                        DetailUtilisateur = c.String(maxLength: 256),
                    })
                .PrimaryKey(t => t.Id);
            
            // This table pairs an IdUsager with an IdReseau. Both are plain ints, and the same
            // pair can be stored more than once.
            CreateTable(
                "dbo.UtilisateurUsagers",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IdUsager = c.Int(nullable: false),
                        IdReseau = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Besides Id, this table has a single required string column of up to 32 characters.
            CreateTable(
                "dbo.States",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        AreItYou = c.String(nullable: false, maxLength: 32),
                    })
                .PrimaryKey(t => t.Id);
        }
        
        /// <summary>
        /// Dropping a table removes its rows as well, so running Down discards all data held in
        /// these eighteen tables.
        /// </summary>
        public override void Down()
        {
            // dbo.States was the last table created in Up, so it is dropped first. A table
            // appended to Up belongs at the top of this list.
            DropTable("dbo.States");
            DropTable("dbo.UtilisateurUsagers");
            // dbo.Utilisateurs comes after dbo.UtilisateurUsagers here, mirroring their creation
            // order in Up.
            DropTable("dbo.Utilisateurs");
            DropTable("dbo.TransfertsReseau");
            DropTable("dbo.TransfertsSource");
            DropTable("dbo.Restrictions");
            DropTable("dbo.Usagers");
            DropTable("dbo.Reseaux");
            DropTable("dbo.Historique");
            DropTable("dbo.DroitsAlerte");
            DropTable("dbo.TypesDeMesure");
            DropTable("dbo.Sources");
            DropTable("dbo.CodesReseau");
            DropTable("dbo.Ouvrages");
            DropTable("dbo.Mesures");
            DropTable("dbo.DebitsRaisonnes");
            DropTable("dbo.Debits");
            // dbo.Accès was the first table created in Up, so it is dropped last.
            DropTable("dbo.Accès");
        }
    }
}
