/*
 * Defines the Entity Framework context for the MercuDyn database: one DbSet per entity set, plus
 * model rules that give date columns the SQL "date" type, fix decimal precision, turn off
 * cascading deletes on some required links and copy DefaultValue and TableColumn attributes into
 * column annotations. SauverChangement saves changes and, when audit data is given, turns the
 * static GlobalTrackingConfig flag off during SaveChanges and then records its own audit entries.
 * Static helpers look for sqlpackage.exe in fixed install folders and start it to import a .bacpac
 * file into a new database named after the connection string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using VELTAVIK_EF;
using VELTAVIK_EF.Audit;
using MercuDynDonnees.Migrations;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Inventaire;
using MercuDynDonnees.Modeles.IntegrationTiers;
using MercuDynDonnees.Modeles.Producteurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using TrackerEnabledDbContext.Common.Configuration;

namespace MercuDynDonnees
{
  /// <summary>Contexte de la base de données Web MercuDyn.</summary>
  public class MercuDynContexte : AGAPDbContexte, IDbSetCommun
  {
    #region Propriétés, Ctors

    /// <summary>Constructeur.</summary>
    public MercuDynContexte()
      : base("ConnexionMercuDyn") { }

    /// <summary>
    /// Passes the given connection string or name straight to the base context, whereas the
    /// parameterless constructor always uses the entry named "ConnexionMercuDyn".
    /// </summary>
    public MercuDynContexte(string connexionString)
      : base(connexionString) { }

    /// <summary>
    /// Each property here gives access to one entity set, mapped by Entity Framework conventions
    /// unless OnModelCreating below sets a column type, precision or relationship for it.
    /// </summary>
    public DbSet<ProduitFicheTech>                        FichesTechniques               { get; set; }
    public DbSet<Commande>                                Commandes                      { get; set; }
    public DbSet<DepotFournisseur>                        DepotFournisseurs              { get; set; }
    public DbSet<Etablissement>                           Etablissements                 { get; set; }
    public DbSet<Famille>                                 Familles                       { get; set; }
    public DbSet<Gamme>                                   Gammes                         { get; set; }
    public DbSet<ProduitGamme>                            ProduitGammes                  { get; set; }
    public DbSet<FournisseurLocalAffecteA>                FournisseursLocauxAffectes     { get; set; }
    public DbSet<FournisseurRefSurFamille>                FournisseurRefSurFamilles      { get; set; }
    public DbSet<FournisseurAbstrait>                     Fournisseurs                   { get; set; }
    public DbSet<Industriel>                              Industriels                    { get; set; }
    public DbSet<FournisseurTauxValeur>                   FournisseurTauxValeurs         { get; set; }
    public DbSet<ProduitExclusPourDepot>                  ProduitsExclusPourDepots       { get; set; }
    public DbSet<Inventaire>                              Inventaires                    { get; set; }
    public DbSet<InventaireLigne>                         InventaireLignes               { get; set; }
    public DbSet<LogConnexion>                            LogConnexions                  { get; set; }
    public DbSet<EtablissementChoixFournisseur>           EtablissementChoixFournisseurs { get; set; }
    public DbSet<EtablissementInfoFournisseur>            EtablissementInfoFournisseurs  { get; set; }
    public DbSet<ProduitAbstrait>                         Produits                       { get; set; }
    public DbSet<Produit>                                 ProduitsReferences             { get; set; }
    public DbSet<ProduitLocal>                            ProduitsLocaux                 { get; set; }
    public DbSet<ProduitClient>                           ProduitsHorsMarche             { get; set; }
    public DbSet<Tarif>                                   Tarifs                         { get; set; }
    public DbSet<TauxDefinition>                          Taux                           { get; set; }
    public DbSet<Utilisateur>                             Utilisateurs                   { get; set; }
    public DbSet<UtilisateurProduitExclusion>             UtilisateurProduitExclusions   { get; set; }
    public DbSet<CommandeDetailFournisseur>               CommandeDetailFournisseurs     { get; set; }
    public DbSet<CommandeLigne>                           CommandeLignes                 { get; set; }
    public DbSet<UtilisateurSelection>                    UtilisateurSelections          { get; set; }
    public DbSet<ProduitSelectionne>                      ProduitSelectionnes            { get; set; }
    public DbSet<OptionMercudyn>                          OptionsMercudyn                { get; set; }
    public DbSet<OptionAffecteA>                          OptionsAffectations            { get; set; }
    public DbSet<Parametre>                               Parametres                     { get; set; }
    public DbSet<Personne>                                Personnes                      { get; set; }
    public DbSet<EtablissementParUtilisateur>             EtablissementParUtilisateurs   { get; set; }
    public DbSet<PersonneAffectation>                     PersonneAffectations           { get; set; }
    public DbSet<TiersApplicatif>                         TiersApplicatifs               { get; set; }
    public DbSet<TiersFournisseur>                        TiersFournisseurs              { get; set; }
    public DbSet<TiersProduit>                            TiersProduits                  { get; set; }
    public DbSet<EtatCommande>                            EtatsCommandes                 { get; set; }
    public DbSet<EtatParCommande>                         EtatsParCommande               { get; set; }
    public DbSet<Ingredient>                              Ingredients                    { get; set; }
    public DbSet<Speciaux>                                Speciaux                       { get; set; }
    public DbSet<SpeciauxMercuriale>                      TauxSpeciaux                   { get; set; }
    public DbSet<UtilisateurFournisseur>                  UtilisateursFournisseurs       { get; set; }
    public DbSet<FournisseurGerePar>                      FournisseursGeresPar           { get; set; }
    public DbSet<FournisseurImage>                        FournisseursImages             { get; set; }
    public DbSet<PropositionTarif>                        PropositionsTarifs             { get; set; }
    public DbSet<InformationAccueil>                      InformationsAccueils           { get; set; }
    public DbSet<ProducteurLocal>                         ProducteursLocaux              { get; set; }

    /// <summary>
    /// Always false in this class; being virtual, a derived context can override it.
    /// </summary>
    public virtual bool EstDeconnecte { get { return false; } }

    /// <summary>
    /// Only code in this assembly can set it; it stays false until set.
    /// </summary>
    public bool NePasUtiliserMemoryCache { get; internal set; }
    #endregion

    /// <summary>
    /// Registers, for every MercuDynContexte in the process, an initializer tied to the
    /// ConfigurationMercuDynDB migrations and given baseVide; Entity Framework runs the initializer
    /// when a context of this type is first used, so this call must come before that.
    /// </summary>
    public static void ReglageInitial(bool baseVide)
    {
      Database.SetInitializer(new CreateOrMigrateDatabaseInitializer<MercuDynContexte, ConfigurationMercuDynDB>(baseVide));
    }

    protected override void OnModelCreating(DbModelBuilder builder)
    {
      //Pour que les nouvelles colonnes aient les valeurs des attributs DefaultValue.
      var attributeToColumnAnnotationConvention =
        new AttributeToColumnAnnotationConvention<DefaultValueAttribute, string>("SqlDefaultValue",
          (p, attributes) => attributes.SingleOrDefault().Value.ToString());
      builder.Conventions.Add(attributeToColumnAnnotationConvention);

      // A "date" column stores no time of day, so any time part of DateDebut is lost on save and
      // comes back as midnight.
      builder.Entity<Tarif>()
      .Property(f => f.DateDebut)
      .HasColumnType("date");

      builder.Entity<Tarif>()
      .Property(f => f.DateFin)
      .HasColumnType("date");

      // Precision 18 with scale 9 leaves 9 digits before the decimal point and 9 after, so a price
      // like 1.23456789012 keeps only 1.234567890.
      builder.Entity<Tarif>()
         .Property(x => x.PrixAchat)
         .HasPrecision(18, 9);

      // Scale 3 leaves 15 integer digits and 3 decimals, so 12.3456 is stored with only three
      // decimals.
      builder.Entity<Tarif>()
           .Property(x => x.PCB)
           .HasPrecision(18, 3);

      builder.Entity<PropositionTarif>()
        .Property(x => x.PrixBase100)
        .HasPrecision(18, 9);

      builder.Entity<PropositionTarif>()
            .Property(x => x.PCB)
            .HasPrecision(18, 3);

      builder.Entity<PropositionTarif>()
      .Property(f => f.DateActivationTarif)
      .HasColumnType("date");

      builder.Entity<Commande>()
          .Property(x => x.Total)
          .HasPrecision(18, 3);

      builder.Entity<Inventaire>()
          .Property(x => x.Total)
          .HasPrecision(18, 3);

      builder.Entity<InventaireLigne>()
          .Property(x => x.PrixAchat)
          .HasPrecision(18, 9);

      builder.Entity<CommandeLigne>()
          .Property(x => x.PU)
          .HasPrecision(18, 9);

      builder.Entity<CommandeLigne>()
          .Property(x => x.PCB)
          .HasPrecision(18, 3);

      builder.Entity<CommandeDetailFournisseur>()
          .Property(x => x.TotalHDT)
          .HasPrecision(18, 3);

      builder.Entity<FournisseurTauxValeur>()
          .Property(x => x.Taux)
          .HasPrecision(18, 3);

      // The relationship stays required but has no collection on the other side, and deleting the
      // referenced Fournisseur does not delete these rows; the database refuses the delete while
      // rows still point to it.
      builder.Entity<EtablissementChoixFournisseur>().HasRequired(x => x.Fournisseur).WithMany().WillCascadeOnDelete(false);

      builder.Entity<ProduitExclusPourDepot>().HasRequired(x => x.Depot).WithMany().WillCascadeOnDelete(false);

      builder.Entity<EtablissementParUtilisateur>().HasRequired(x => x.Etablissement).WithMany().WillCascadeOnDelete(false);

      builder.Entity<InventaireLigne>().HasRequired(x => x.Inventaire).WithMany().WillCascadeOnDelete(false);

      builder.Entity<EtablissementInfoFournisseur>().HasRequired(x => x.Fournisseur).WithMany().WillCascadeOnDelete(false);

      builder.Entity<TiersProduit>().HasRequired(x => x.Utilisateur).WithMany().WillCascadeOnDelete(false);

      builder.Entity<TiersFournisseur>().HasRequired(x => x.Utilisateur).WithMany().WillCascadeOnDelete(false);

      //Pour que les colonnes aient le type de l'attribut TableColumn
      var attributeToColumnAnnotationConvention2 =
          new AttributeToColumnAnnotationConvention<TableColumnAttribute, string>("ServiceTableColumn",
            (property, attributes) => attributes.Single().ColumnType.ToString());
      builder.Conventions.Add(attributeToColumnAnnotationConvention2);

      builder.Entity<Speciaux>()
      .Property(f => f.DateDebut)
      .HasColumnType("date");

      builder.Entity<Speciaux>()
      .Property(f => f.DateFin)
      .HasColumnType("date");

      // Unlike the convention above, this writes an annotation named "DefaultValue" with the
      // integer 0 and also makes EstTop non-nullable.
      builder.Entity<Produit>()
             .Property(c => c.EstTop)
             .HasColumnAnnotation("DefaultValue", 0)
             .IsRequired();

      builder.Entity<Produit>()
      .Property(f => f.DateDebut)
      .HasColumnType("date");

      builder.Entity<Produit>()
      .Property(f => f.DateFin)
      .HasColumnType("date");

      builder.Entity<ProduitAbstrait>()
      .Property(f => f.DateDebut)
      .HasColumnType("date");

      builder.Entity<ProduitAbstrait>()
      .Property(f => f.DateFin)
      .HasColumnType("date");

      builder.Entity<CommandeDetailFournisseur>()
      .Property(f => f.DateLivraisonSouhaitee)
      .HasColumnType("date");

      builder.Entity<Utilisateur>()
      .Property(p => p.DateDebut)
      .HasColumnType("date");

      builder.Entity<Utilisateur>()
      .Property(p => p.DateFin)
      .HasColumnType("date");

      builder.Entity<UtilisateurFournisseur>()
      .Property(p => p.DateDebut)
      .HasColumnType("date");

      builder.Entity<UtilisateurFournisseur>()
      .Property(p => p.DateFin)
      .HasColumnType("date");

      builder.Entity<InformationAccueil>()
      .Property(p => p.DateDebut)
      .HasColumnType("date");

      builder.Entity<InformationAccueil>()
      .Property(p => p.DateFin)
      .HasColumnType("date");

      // Called after the local settings, so any base configuration of the same properties is
      // applied after them.
      base.OnModelCreating(builder);
    }

    /// <summary>Sauve et ajoute les informations sur les changements dans AGAP-Audit.</summary>
    /// <param name="donneesAudit">Les données pour les AGAP-Audit.</param>
    /// <returns>nb lignes affectées.</returns>
    public int SauverChangement(DonneesAudit donneesAudit)
    {
      // Holds the row count from whichever SaveChanges branch runs.
      int retourne;
      // Custom auditing is used only when audit data is supplied and tracking is currently on;
      // otherwise the save goes through with the tracker left as it is.
      if (donneesAudit != null && GlobalTrackingConfig.Enabled)
      {
        // The flag is static, so while it is off, no context in the process records tracker
        // audits, not only this one.
        GlobalTrackingConfig.Enabled = false;
        try
        {
          // Saving with tracking off keeps the tracker from writing its own audit entries for the
          // changes that AjouterAuditPour records next.
          retourne                     = SaveChanges();
        }
        finally
        {
          // Always runs, even if SaveChanges throws; writing true gives back the earlier value,
          // since this branch is entered only when the flag was true.
          GlobalTrackingConfig.Enabled = true;
        }
        // Reached only after a successful save; if SaveChanges throws, the exception propagates
        // and no audit is added.
        AjouterAuditPour(donneesAudit);
      }
      else
      {
        retourne = SaveChanges();
      }

      return retourne;
    }

    public static bool CreerBdDAPartirDeBacPac(string fichierBacPac, string cnxString, int timeoutms = 60000)
    {
      // The target database name comes from the connection string and fills the {1} placeholder
      // below.
      string nomDB = ObteniNomDbDeConnexionString(cnxString);

      var pSqlPackage = GetSqlPackage();
      if(string.IsNullOrWhiteSpace(pSqlPackage))
      {
        // With no sqlpackage.exe in any searched folder, the import is not attempted at all.
        throw new FileNotFoundException("SQLPackage.exe non trouvé");
      }

      // {0} and {1} are string.Format placeholders filled later, so every text added to this
      // template must have its braces doubled.
      const string parm = @"/a:import ""/sf:{0}""" +
                          " /tdn:{1} ";

      var parametres = new StringBuilder(parm);
      // A case-insensitive match on "MSSQLLocalDB" anywhere in the connection string selects the
      // local instance and passes no user or password.
      if(cnxString.ToLower().Contains("MSSQLLocalDB".ToLower()))
      {
        parametres.Append(@"/tsn:(localDb)\MSSQLLocalDB");
      }
      else
      {
        // The generic builder knows no synonyms and its indexer throws when a key is missing, so
        // this branch needs the keys uid, pwd and server (any letter case) to be present.
        var cs = new DbConnectionStringBuilder { ConnectionString = cnxString };
        string uid = cs["uid"].ToString();
        string pwd = cs["pwd"].ToString();

        string ds = cs["server"].ToString();
        // Values are escaped before entering the format string, so a quote or brace in a password
        // neither ends the argument nor breaks string.Format.
        parametres.AppendFormat("\"/tsn:{0}\" \"/tu:{1}\" \"/tp:{2}\" ", ProtegerArgument(ds), ProtegerArgument(uid), ProtegerArgument(pwd));
      }

      // string.Format turns each doubled brace back into a single one and puts in the bacpac path
      // and database name.
      var processInfo = new ProcessStartInfo(pSqlPackage, string.Format(parametres.ToString(), fichierBacPac,nomDB));
      var process = Process.Start(processInfo);
      if (!process.WaitForExit(timeoutms))    // Give time for creation
        return false;
      // Returns true only when sqlpackage exits within the timeout with code 0; a timeout returns
      // false without reading the exit code.
      return process.ExitCode == 0;
    }

    /// <summary>
    /// Null becomes empty, quotes get a backslash and braces are doubled for the later
    /// string.Format: a{b"c becomes a{{b\"c, which Format then turns into a{b\"c.
    /// </summary>
    private static string ProtegerArgument(string valeur)
    {
      return (valeur ?? string.Empty).Replace("\"", "\\\"").Replace("{", "{{").Replace("}", "}}");
    }

    public static string GetSqlPackage()
    {
      // The x86 Program Files folder is searched first, with the listed paths tried in order:
      // Visual Studio 2019 before 2017 and, within each, DAC 150 before 140 before 130.
      var root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
      var prog = ChercherSqlPackage(new List<string>{
        @"Microsoft Visual Studio\2019\Professional\Common7\IDE\Extensions\Microsoft\SQLDB\DAC\150\sqlpackage.exe",
        @"Microsoft Visual Studio\2019\Professional\Common7\IDE\Extensions\Microsoft\SQLDB\DAC\140\sqlpackage.exe",
        @"Microsoft Visual Studio\2019\Professional\Common7\IDE\Extensions\Microsoft\SQLDB\DAC\130\sqlpackage.exe",
        @"Microsoft Visual Studio\2017\Professional\Common7\IDE\Extensions\Microsoft\SQLDB\DAC\150\sqlpackage.exe",
        @"Microsoft Visual Studio\2017\Professional\Common7\IDE\Extensions\Microsoft\SQLDB\DAC\140\sqlpackage.exe",
        @"Microsoft Visual Studio\2017\Professional\Common7\IDE\Extensions\Microsoft\SQLDB\DAC\130\sqlpackage.exe"
      }, root);

      if (string.IsNullOrWhiteSpace(prog))
      {
        // Falls back to the 64-bit Program Files folder from ProgramW6432; if that variable is
        // unset, root is null and Path.Combine throws ArgumentNullException.
        root = Environment.GetEnvironmentVariable("ProgramW6432");
        prog = ChercherSqlPackage(new List<string>
        {
          @"Microsoft SQL Server\150\DAC\bin\sqlPackage.exe"
        }, root);
      }
      // Null when no candidate exists in either location.
      return prog;
    }

    /// <summary>
    /// Joins the base folder with each relative path and returns the first file that exists; an
    /// empty list or no match gives null.
    /// </summary>
    private static string ChercherSqlPackage(List<string> chemins, string chemin)
    {
      string file = null;
      foreach (var chemin1 in chemins)
      {
        file = Path.Combine(chemin, chemin1);
        if (File.Exists(file)) break;
        // Reset so that, if the loop ends without a match, the last path tried is not returned.
        file = null;
      }
      return file;
    }
  }
}
