/*
 * Configures Entity Framework migrations for MercuDynContexte and seeds reference data after they
 * run. Seed first hands the database to an initializer. It then adds a local supplier, options, an
 * application tier, user–establishment links and order states, each only when a check finds it
 * missing, so repeated runs leave existing rows alone.
 */
using System.Data.Entity.Migrations;
using System.Linq;
using IxneRo.Exceptions;
using IxneRo.Identite;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.IntegrationTiers;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Migrations
{
    using System.Data.Entity;

    internal sealed class ConfigurationMercuDynDB : DbMigrationsConfiguration<MercuDynContexte>
    {
        /// <summary>
        /// Passed to the database initializer at the start of Seed. Whoever creates this
        /// configuration sets the value.
        /// </summary>
        public bool BaseVide { get; set; }


        public ConfigurationMercuDynDB()
        {
            // Schema changes come only from explicit migration classes.
            AutomaticMigrationsEnabled = false;
            // SQL for the SQL Server provider is produced by EntityTableSqlGenerator instead of
            // the default generator.
            SetSqlGenerator(System.Data.Entity.SqlServer.SqlProviderServices.ProviderInvariantName, new EntityTableSqlGenerator());
            // In seconds, so each migration or seeding command may run for up to three minutes.
            CommandTimeout = 180;
        }

        protected override void Seed(MercuDynContexte context)
        {
            CreateOrMigrateDatabaseInitializer<MercuDynContexte, ConfigurationMercuDynDB>.InitialiserDb(context, BaseVide);
            // The domain calls below go through AccesDonnees on this same context and act as
            // identity 1.
            var accesDonnees = new AccesDonnees(new MockServiceIdentite(1), context, null);

            #region -- Fournisseurs Locaux -- //

            // The lookup throws NonTrouveException when no supplier has the short name MARTIN, and
            // only that path creates the supplier.
            try {
                accesDonnees.DomaineFournisseur.ObtenirFournisseurLocalParNomCourt("MARTIN");
            }
            catch (NonTrouveException) {
                var fournisseurLocal = new FournisseurLocal(30, "Paul Martin", "MARTIN");
                var fournisseurLocalId = accesDonnees.DomaineFournisseur.CreerFournisseurLocal(fournisseurLocal);
                var depotFournisseur = new DepotFournisseur("11", "Paul Martin", fournisseurLocalId);
                // The depot and the family references both use the id returned by
                // CreerFournisseurLocal, so creating the supplier must come first.
                accesDonnees.DomaineFournisseur.AjouterDepot(depotFournisseur);

                // Families are loaded into memory before filtering, and only those coded BOF or
                // EPI are referenced.
                var listeFamilleId = accesDonnees.DomaineMercuriale.ObtenirFamilles().ToList().Where(x=> x.Code == "BOF" || x.Code == "EPI").Select(x => x.FamilleId).ToList();
                accesDonnees.DomaineFournisseur.RemplacerReferencementFamillesPar(listeFamilleId, fournisseurLocalId);
            }
            #endregion --

            #region -- Option -- //

            // Inactive options count too, so the whole set is added only when the table has no
            // options at all.
            if (!accesDonnees.DomaineGeneral.ObtenirOptionMercudyn(avecInactif: true).Any())
            {
                accesDonnees.DomaineGeneral.AjouterOption("HODIS", "Intégration HODIS");
                accesDonnees.DomaineGeneral.AjouterOption("HorsMarche", "Gestion Hors Marché");
                accesDonnees.DomaineGeneral.AjouterOption("FourLoc", "Fournisseurs Locaux");
                accesDonnees.DomaineGeneral.AjouterOption("GenOnly", "Produits Génériques Uniquement");
                accesDonnees.DomaineGeneral.AjouterOption("SelSsCpt", "Sélections Pour Sous-Comptes");
                accesDonnees.DomaineGeneral.AjouterOption("ValCmdF", "Validaton Commande Par Fournisseurs");
            }

            #endregion -- 

            #region -- Tiers Applicatif -- //

            // Checks the context directly, so the tier is added only when the table is empty.
            if (!context.TiersApplicatifs.Any())
            {
                accesDonnees.DomaineIntegration.AjouterTierApplicatif("HODIS", "Hodis de Berger-Levrault");
            }

            #endregion -- 

            #region -- EtablissementParUtilisateur -- //

            // Backfills one link per existing establishment to its owning user, only when no link
            // exists yet. Changes are saved after each row.
            if (!context.EtablissementParUtilisateurs.Any()) {
                foreach (Etablissement etablissement in context.Etablissements.OrderBy(x => x.UtilisateurId).ToList()) {
                    var etablissementParUtilisateur = new EtablissementParUtilisateur(etablissement.EtablissementId, etablissement.UtilisateurId);
                    context.EtablissementParUtilisateurs.Add(etablissementParUtilisateur);
                    context.SaveChanges();
                }
            }
            #endregion --

            #region -- EtatCommande -- //

            // Both order states are added and saved together, and any existing row skips the
            // block.
            if (!context.EtatsCommandes.Any()) {
                EtatCommande etatCommande = new EtatCommande(ConstantesEtatsCommandes.PourHodis, "A transférer vers Hodis");
                context.EtatsCommandes.Add(etatCommande);
                etatCommande = new EtatCommande(ConstantesEtatsCommandes.HodisFait, "Transféré vers Hodis");
                context.EtatsCommandes.Add(etatCommande);
                context.SaveChanges();
            }

            #endregion --
        }


    }
}
