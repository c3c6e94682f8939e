/*
 * Base EF6 context that saves entities, audits those whose class carries [TrackChanges], and turns
 * validation failures into a readable exception. SaveChanges snapshots the tracked changes before
 * the save, fills in the keys of inserted rows after it, and queues one DonneesAudit per entity in
 * _auditsEnAttente. SauverLogDetails then writes the queue with Dapper on the context's own
 * connection. Callers can also queue audits with AjouterAuditPour, and SauverChangement turns the
 * process-wide GlobalTrackingConfig.Enabled flag off around a save so that no snapshot is taken.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Dapper;
using TrackerEnabledDbContext.Common.Configuration;
using TrackerEnabledDbContext.Common.Models;
using VELTAVIK_EF.Audit;
using VELTAVIK_EF.Exceptions;

namespace VELTAVIK_EF
{
    /// <summary>
    /// Contexte EF de base : accès direct à la connexion (Dapper), audit des entités [TrackChanges]
    /// dans AuditLogs / AuditLogDetails, et erreurs de validation levées en VeltavikExceptionValiditeEntite.
    /// </summary>
    public abstract class AGAPDbContexte : DbContext
    {
        /// <summary>
        /// Queue shared by AjouterAuditPour, SaveChanges and SauverLogDetails; it lasts as long as
        /// the context and is emptied only by SauverLogDetails.
        /// </summary>
        readonly List<DonneesAudit> _auditsEnAttente = new List<DonneesAudit>();

        protected AGAPDbContexte(string nomOuChaineConnexion)
            : base(nomOuChaineConnexion)
        {
            // Captured once here; the property has no setter, so later changes to the connection's
            // string are not seen.
            ConnexionString = Database.Connection.ConnectionString;
        }

        /// <summary>Chaîne de connexion complète, lue avant toute ouverture de la connexion.</summary>
        public string ConnexionString { get; }

        public DbSet<AuditLog> AuditLogs { get; set; }
        public DbSet<AuditLogDetail> AuditLogDetails { get; set; }

        /// <summary>La connexion du contexte, pour les requêtes Dapper.</summary>
        public DbConnection SqlConnexion => Database.Connection;

        /// <summary>Transaction ouverte sur SqlConnexion par l'appelant, passée aux requêtes Dapper.</summary>
        public DbTransaction currentTran;

        /// <summary>
        /// Gives ObtenirCle access to the ObjectStateManager, which holds the EntityKey of each
        /// entry.
        /// </summary>
        public ObjectContext ObjetContext => ((IObjectContextAdapter)this).ObjectContext;

        /// <summary>Nom de l'utilisateur inscrit dans l'audit.</summary>
        public string Username { get; set; }

        /// <summary>
        /// Sauve ; en historisation manuelle le suivi automatique est coupé le temps de la sauvegarde,
        /// l'audit venant alors des appels à AjouterAuditPour.
        /// </summary>
        public int SauverChangement(bool historisationManuelle)
        {
            // The flag is process-wide: when it is already off, saving needs no toggling.
            if (!historisationManuelle || !GlobalTrackingConfig.Enabled)
                return SaveChanges();

            // Reached only when the flag was on, so setting it back to true in the finally block
            // restores its earlier value even if the save throws.
            GlobalTrackingConfig.Enabled = false;
            try
            {
                return SaveChanges();
            }
            finally
            {
                GlobalTrackingConfig.Enabled = true;
            }
        }

        public override int SaveChanges()
        {
            // Entries must be read before base.SaveChanges, because the save makes them Unchanged
            // and resets their original values.
            var suivis = GlobalTrackingConfig.Enabled ? EntreesSuivies() : new List<DbEntityEntry>();
            // ToList runs ConstruireAudit now, while the old values still exist; a lazy Select
            // would run only after the save.
            var audits = suivis.Select(x => new { Entree = x, Audit = ConstruireAudit(x) }).ToList();
            int retour;
            try
            {
                retour = base.SaveChanges();
            }
            catch (DbEntityValidationException ex)
            {
                // Each error becomes "PropertyName : ErrorMessage", one per line, across every
                // invalid entity.
                var erreurs = ex.EntityValidationErrors.SelectMany(x => x.ValidationErrors).Select(x => x.PropertyName + " : " + x.ErrorMessage);
                throw new VeltavikExceptionValiditeEntite(string.Join(Environment.NewLine, erreurs), ex);
            }

            if (audits.Count > 0)
            {
                // Les clés des entités ajoutées ne sont connues qu'après la sauvegarde
                foreach (var a in audits)
                {
                    // An inserted row gets its real key only from the save, so its RecordId is
                    // read here; updated and deleted rows keep the key read before.
                    var audit = new DonneesAudit(a.Audit.EventType == EventType.Added ? ObtenirCle(a.Entree) : a.Audit.RecordId, a.Audit.TypeFullName, a.Audit.EventType);
                    audit.ModificationsChamps.AddRange(a.Audit.ModificationsChamps);
                    _auditsEnAttente.Add(audit);
                }
                SauverLogDetails();
            }

            return retour;
        }

        List<DbEntityEntry> EntreesSuivies()
        {
            ChangeTracker.DetectChanges();
            // GetObjectType maps EF proxy types to the entity class, so the attribute is found on
            // the class; inherited attributes count too.
            return ChangeTracker.Entries()
                .Where(x => x.State == EntityState.Added || x.State == EntityState.Modified || x.State == EntityState.Deleted)
                .Where(x => ObjectContext.GetObjectType(x.Entity.GetType()).GetCustomAttributes(typeof(TrackChangesAttribute), true).Any())
                .ToList();
        }

        DonneesAudit ConstruireAudit(DbEntityEntry entree)
        {
            var type = ObjectContext.GetObjectType(entree.Entity.GetType());
            var evenement = entree.State == EntityState.Added ? EventType.Added : entree.State == EntityState.Deleted ? EventType.Deleted : EventType.Modified;
            var audit = new DonneesAudit(evenement == EventType.Added ? null : ObtenirCle(entree), type.FullName, evenement);

            // A deleted entry's current values cannot be read in EF6, so its property names come
            // from the original values.
            var proprietes = (evenement == EventType.Deleted ? entree.OriginalValues : entree.CurrentValues).PropertyNames
                .Where(x => type.GetProperty(x)?.GetCustomAttributes(typeof(SkipTrackingAttribute), true).Any() != true);
            foreach (var nom in proprietes)
            {
                object ancienne = evenement == EventType.Added ? null : entree.OriginalValues[nom];
                object nouvelle = evenement == EventType.Deleted ? null : entree.CurrentValues[nom];
                // Unchanged values are dropped. For an added entity with Nom "A" and Prix null,
                // only Nom is recorded; for a deleted one, only the non-null old values are.
                if (!Equals(ancienne, nouvelle))
                    audit.ModificationsChamps.Add(new ChampModifie(nom, ancienne, nouvelle));
            }
            return audit;
        }

        string ObtenirCle(DbEntityEntry entree)
        {
            var cle = ObjetContext.ObjectStateManager.GetObjectStateEntry(entree.Entity).EntityKey;
            // A composite key is joined with commas, e.g. 12 and "FR" give "12,FR"; a temporary
            // key with no values gives null.
            return cle?.EntityKeyValues == null ? null : string.Join(",", cle.EntityKeyValues.Select(x => Convert.ToString(x.Value)));
        }

        public void AjouterAuditPour(EventType eventType, string typeFullName, string recordId, List<ChampModifie> champsModifies)
        {
            var audit = new DonneesAudit(recordId, typeFullName, eventType);
            audit.ModificationsChamps.AddRange(champsModifies);
            AjouterAuditPour(audit);
        }

        /// <summary>Met l'audit en attente ; il est écrit par SauverLogDetails ou à la prochaine sauvegarde suivie.</summary>
        public void AjouterAuditPour(DonneesAudit donneesAudit)
        {
            _auditsEnAttente.Add(donneesAudit);
        }

        /// <summary>
        /// Écrit les audits en attente dans AuditLogs / AuditLogDetails, dans la transaction en cours.
        /// </summary>
        public void SauverLogDetails()
        {
            // With an empty queue, nothing is sent to the database.
            if (_auditsEnAttente.Count == 0) return;

            // An explicit currentTran comes first; otherwise the inserts join the transaction EF
            // has open, if any.
            var transaction = currentTran ?? Database.CurrentTransaction?.UnderlyingTransaction;
            foreach (var audit in _auditsEnAttente)
            {
                // SCOPE_IDENTITY returns the id of the row just inserted, which links each detail
                // row to its AuditLogs row.
                int auditLogId = SqlConnexion.ExecuteScalar<int>(
                    "INSERT INTO AuditLogs (UserName, EventDateUTC, EventType, TypeFullName, RecordId) VALUES (@Username, @Date, @EventType, @TypeFullName, @RecordId); SELECT CAST(SCOPE_IDENTITY() AS int)",
                    new { Username, Date = DateTime.UtcNow, EventType = (int)audit.EventType, audit.TypeFullName, audit.RecordId }, transaction);

                // Values are stored as ToString() text, and a null value stays NULL.
                foreach (var champ in audit.ModificationsChamps)
                {
                    SqlConnexion.Execute(
                        "INSERT INTO AuditLogDetails (PropertyName, OriginalValue, NewValue, AuditLogId) VALUES (@PropertyName, @OriginalValue, @NewValue, @AuditLogId)",
                        new { PropertyName = champ.Item1, OriginalValue = champ.Item2?.ToString(), NewValue = champ.Item3?.ToString(), AuditLogId = auditLogId }, transaction);
                }
            }
            // The queue is cleared only after every insert has run, so if one throws, all its
            // audits stay queued.
            _auditsEnAttente.Clear();
        }

        /// <summary>Nom de la base (Initial Catalog) d'une chaîne de connexion SQL Server.</summary>
        public static string ObteniNomDbDeConnexionString(string connexionString)
        {
            // Only the Initial Catalog keyword is read; the string is parsed, not connected to.
            return new SqlConnectionStringBuilder(connexionString).InitialCatalog;
        }
    }
}
