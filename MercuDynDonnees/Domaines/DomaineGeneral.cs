/*
 * Reads and writes cross-cutting MercuDyn data through the shared ContexteDb: global parameters,
 * connection logs, VELTAVIK persons, Mercudyn options and their user assignments, audit history,
 * home-page messages, and the in-process memory cache. Most access goes through Entity Framework
 * sets. Audit history is read with Dapper queries on ContexteDb.SqlConnexion, and person deletion
 * uses batch Delete calls. Apart from listing persons, the person methods check
 * IdentiteService.EstAdminSurMercu first and throw UnauthorizedAccessException before touching the
 * database. The other methods perform no such check.
 */
using IxneRo;
using IxneRo.Interface;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using EntityFramework.Extensions;
using System.Data;
using System.Data.Entity;
using TrackerEnabledDbContext.Common.Models;
using IxneRo.Exceptions;
using MercuDynDonnees.Vues;

namespace MercuDynDonnees.Domaines
{
    /// <summary>
    /// Classe de domaine des methode general pour tous le cycle de vie d'un tarif tarif
    /// </summary>
    public class DomaineGeneral : Domaine
    {
        /// <summary>
        /// Constructeur de domaine
        /// </summary>
        /// <param name="contexteDb">Contexte de base de données</param>
        /// <param name="identiteService">identite</param> 
        public DomaineGeneral(MercuDynContexte contexteDb, IIdentityService identiteService) : base(contexteDb, identiteService)
        {
        }

        #region Paramètres 

        /// <summary>
        /// With lectureSeule true the rows are loaded untracked, so later edits to them are not
        /// saved by SaveChanges. Pass false to get tracked entities. Every Parametre row is loaded
        /// and wrapped in one ParametrageGlobal.
        /// </summary>
        public ParametrageGlobal ObtenirParametres(bool lectureSeule = true)
        {
            IQueryable<Parametre> req = ContexteDb.Parametres.AsQueryable();

            if (lectureSeule)
            {
                req = req.AsNoTracking();
            }

            return new ParametrageGlobal(req.ToList());
        }

        public void SauverParametres(ParametrageGlobal parametres)
        {
            // Each parameter is treated as an upsert keyed on Cle. An existing key is attached and
            // marked Modified, so all of its columns are overwritten. A new key is inserted.
            foreach (var param in parametres.Parametres)
            {
                if (ContexteDb.Parametres.Any(e => e.Cle == param.Cle))
                {
                    ContexteDb.Parametres.Attach(param);
                    ContexteDb.Entry(param).State = System.Data.Entity.EntityState.Modified;
                }
                else
                {
                    ContexteDb.Parametres.Add(param);
                }
                // SaveChanges runs once per parameter, so if the third of five parameters fails,
                // the first two are already committed.
                ContexteDb.SaveChanges();
            }
        }


        #endregion

        public List<VueConnexion> ObtenirConnexions()
        {
            List<VueConnexion> result = new List<VueConnexion>();

            // Loads the whole connection log, newest first, with the related UtilisateurEntite,
            // and wraps each row in a VueConnexion.
            foreach (var l in ContexteDb.LogConnexions.Include(x => x.UtilisateurEntite).AsNoTracking().OrderByDescending(x => x.DateConnexion))
            {
                result.Add(new VueConnexion(l));
            }

            return result;
        }

        public VueConnexion ObtenirDerniereConnexion(int userId)
        {
            // Takes only the most recent log row for the user. FirstOrDefault yields null when the
            // user has none, and that null is passed on to VueConnexion.From.
            return VueConnexion.From(ContexteDb.LogConnexions.AsNoTracking().Where(x => x.UtilisateurId == userId).OrderByDescending(x => x.DateConnexion).FirstOrDefault());
        }


        public IQueryable<LogConnexionResume> ObtenirLogsResumes()
        {
            // One summary row is built per distinct message, user id, user name and company name.
            // Nb counts the rows in the group and DerniereConnexion is the latest date in it. For
            // example, three "Mercu" logs for user 5 collapse into one row with Nb 3. The query is
            // returned unexecuted, so it runs when the caller enumerates it.
            return ContexteDb.LogConnexions.AsNoTracking().GroupBy(x => new { x.Message, x.UtilisateurId, x.Utilisateur, x.UtilisateurEntite.RaisonSociale }).Select(
                g => new LogConnexionResume
                {
                    UtilisateurId = g.Key.UtilisateurId,
                    Message = g.Key.Message,
                    Nb = g.Count(),
                    Utilisateur = g.Key.Utilisateur,
                    RaisonSociale = g.Key.RaisonSociale,
                    DerniereConnexion = g.OrderByDescending(x => x.DateConnexion).FirstOrDefault().DateConnexion
                }).OrderBy(x => x.Utilisateur);
        }


        #region VELTAVIK
        /// <summary>
        /// Retourne les personnes de la base de donnée
        /// </summary>
        /// <param name="actifSeulement">Si True alors envoi seulement les personnes actives</param>
        /// <returns></returns>
        public IEnumerable<Personne> ObtenirListeVELTAVIKPersonnes(bool actifSeulement)
        {
            // AsEnumerable makes the Actif filter and the sort by Nom run in memory over every
            // loaded person. Unlike the other person methods, this one has no admin check.
            IEnumerable<Personne> req = ContexteDb.Personnes.AsEnumerable();

            if (actifSeulement)
            {
                req = req.Where(x => x.Actif);
            }

            return req.OrderBy(x => x.Nom);
        }

        /// <summary>
        /// Permet d'obtenir les personnes actives
        /// </summary>
        /// <param name="actif"></param>
        /// <returns></returns>
        public IEnumerable<Personne> ObtenirListeVELTAVIKPersonnesActifs(bool actif = true)
        {
            if (!IdentiteService.EstAdminSurMercu) { throw new UnauthorizedAccessException(); }

            // Passing false returns only inactive persons, not all of them. The result is a
            // deferred, tracked query.
            return ContexteDb.Personnes.Where(p => p.Actif == actif);
        }

        /// <summary>
        /// Permet d'obtenir une personne
        /// </summary>
        /// <param name="Id">Id de la personne</param>
        /// <returns></returns>
        public Personne ObtenirPersonne(int Id)
        {
            if (!IdentiteService.EstAdminSurMercu) { throw new UnauthorizedAccessException(); }

            // Find returns an already tracked instance if one exists, otherwise it queries. It
            // returns null for an unknown id.
            return ContexteDb.Personnes.Find(Id);
        }

        /// <summary>
        /// Permet d'ajouter une nouveau personne de VELTAVIK dans la base de donnée
        /// </summary>
        /// <param name="personne"></param>
        /// <returns></returns>
        public int AjouterVELTAVIKPersonne(Personne personne)
        {
            if (!IdentiteService.EstAdminSurMercu) { throw new UnauthorizedAccessException(); }

            ContexteDb.Personnes.Add(personne);

            // The Id is read only after SaveChanges, so it reflects the key stored with the new
            // row.
            ContexteDb.SaveChanges();

            return personne.Id;
        }

        /// <summary>
        /// Permet de modifier les données d'un personne
        /// </summary>
        /// <param name="personne"></param>
        public void ModifierVELTAVIKPersonne(Personne personne)
        {
            if (!IdentiteService.EstAdminSurMercu) { throw new UnauthorizedAccessException(); }

            // Attaching and marking the entity Modified writes every property of the passed
            // object, with no prior load or existence check. EF6 throws on Attach if another
            // instance with the same key is already tracked.
            ContexteDb.Personnes.Attach(personne);

            ContexteDb.Entry(personne).State = System.Data.Entity.EntityState.Modified;

            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Permet de supprimer une personne
        /// </summary>
        /// <param name="id"></param>
        public void SupprimerVELTAVIKPersonne(int id)
        {
            if (!IdentiteService.EstAdminSurMercu) { throw new UnauthorizedAccessException(); }

            // Assignments are deleted before the person so that no affectation rows still point at
            // it. These batch deletes run as SQL immediately, without SaveChanges. An unknown id
            // simply deletes nothing.
            ContexteDb.PersonneAffectations.Where(x => x.PersonneId == id).Delete();

            ContexteDb.Personnes.Where(x => x.Id == id).Delete();
        }

        #endregion

        /// <summary>
        /// Obtient la liste des options
        /// </summary>
        /// <param name="avecInactif">Indique si la liste doit contenir les options inactives</param>
        /// <returns></returns>
        public IReadOnlyList<OptionMercudyn> ObtenirOptionMercudyn(bool avecInactif)
        {
            // The Actif filter is applied only when inactive options are not wanted. The result is
            // untracked and sorted by Designation.
            var requete = ContexteDb.OptionsMercudyn.AsNoTracking().AsQueryable();

            if (!avecInactif)
                requete = requete.Where(x => x.Actif);

            return requete.OrderBy(x => x.Designation).ToList();
        }

        /// <summary>
        /// Permet d'obtenir une liste des options Mercudyn 
        /// </summary>
        /// <param name="idUtilisateur"> id de l'utilisateur pour qui on veux les options</param>
        /// <returns></returns>
        public IReadOnlyList<OptionMercudyn> ObtenirOptionsAffecteesA(int idUtilisateur)
        {
            // These are the user's assignment rows, which are combined below with active options
            // only.
            var affectations = ContexteDb.OptionsAffectations.AsNoTracking()
                .AsQueryable()
                .Where(x => x.UtilisateurId == idUtilisateur);
            var option = ContexteDb.OptionsMercudyn.AsQueryable()
                .Where(x => x.Actif);

            // The join keeps an option only if it is both assigned to the user and active. A user
            // with no assignments gets an empty list, and a duplicated assignment yields the
            // option twice.
            var result = from a in affectations
                         join o in option
                         on a.OptionMercudyn.Id equals o.Id
                         select new
                         {
                             OptionsAffectees = a,
                             Options = o
                         };

            return result.Select(x => x.Options).ToList();
        }


        /// <summary>
        /// Permet d'ajouter une Option 
        /// </summary> 
        /// <param name="optionid">Option</param>
        /// <param name="designation">Designation</param>
        public void AjouterOption(string optionid, string designation)
        {
            // The caller supplies the string key itself. Actif is not set here, so the option
            // keeps whatever default OptionMercudyn gives it.
            var newOptionMercudyn = new OptionMercudyn
            {
                Designation = designation,
                Id = optionid
            };
            ContexteDb.OptionsMercudyn.Add(newOptionMercudyn);
            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Change l'état d'une option
        /// </summary>
        /// <param name="id">L'option qui change d'état</param>
        /// <param name="etat">true si actif, false si inactif</param>
        public void ChangerEtatOption(string id, bool etat)
        {
            // SingleOrDefault throws if more than one option matches the id. The option is loaded
            // tracked, so setting Actif and calling SaveChanges updates the row.
            var option = ContexteDb.OptionsMercudyn.SingleOrDefault(x => x.Id == id);

            if(option == null)
            {
                throw new NonTrouveException("Option "+id+" non trouvée");
            }

            option.Actif = etat;

            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Permet d'obtenir le dernier historique pour une Entite et un type de recherche
        /// </summary>
        /// <param name="typeFullName"></param>
        /// <param name="eventType"></param>
        /// <param name="recordId"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        public AuditLog ObtenirDernierHistoriquePour(string typeFullName, EventType eventType, string recordId, string userName)
        {
            // Only the user name is checked for null. The other filters are passed to SQL as they
            // are.
            if (userName == null) throw new ArgumentNullException("UserName ne doit pas être null");

            // Dapper binds the anonymous object's properties to the @ parameters. Ordering by
            // EventDateUTC descending with top 1 selects the most recent matching entry.
            var result = ContexteDb.SqlConnexion.QueryFirstOrDefault<AuditLog>("SELECT top 1 * FROM AuditLogs where UserName=@userName and EventType=@eventType and RecordId=@recordId and TypeFullName=@TypeFullName order by EventDateUTc desc", new
            {
                userName,
                eventType,
                typeFullName,
                recordId
            });

            if (result != null)
            {
                // Details are fetched in a second query only when an audit entry was found.
                // Otherwise null is returned.
                var details = ContexteDb.SqlConnexion.Query<AuditLogDetail>("SELECT * From AuditLogDetails where AuditLogId=@AuditLogId", new { result.AuditLogId });
                result.LogDetails = details.ToList();
            }

            return result;
        }

        /// <summary>
        /// Obtient l'historique d'un tarif
        /// </summary>
        /// <param name="tarifId">Identifant du tarif</param>
        /// <returns></returns>
        public List<AuditLog> ObtenirHistoriquesDuTarif(string tarifId)
        {
            var typeFull = typeof(MercuDynDonnees.Modeles.Tarifs.Tarif).FullName;
            // The two result sets are returned in this order, and the Read calls below must
            // consume them in the same order: audit entries first, then details.
            var sql = "SELECT * from AuditLogs where TypeFullName=@typeFull and RecordId=@RecordId order by EventDateUTC DESC; SELECT adl.* FROM AuditLogDetails adl left join AuditLogs ad on adl.AuditLogId=ad.AuditLogID and ad.TypeFullName=@typeFull and ad.RecordId=@RecordId ORDER BY adl.AuditLogId,adl.PropertyName";

            var result = ContexteDb.SqlConnexion.QueryMultiple(sql, new { typeFull, RecordId=tarifId});

            var audits = result.Read<AuditLog>().ToList();
            var auditDetails = result.Read<AuditLogDetail>().ToList();

            foreach(var audit in audits)
            {
                // Details are matched to their entry in memory by AuditLogId. An entry with no
                // details ends up with an empty list rather than null.
                audit.LogDetails = auditDetails.Where(x => x.AuditLogId == audit.AuditLogId).ToList();
            }

            return audits;
        }

        
        /// <summary>
        /// Permet d'obtenir les informations affichées sur l'accueil
        /// </summary>
        /// <param name="actifOnly"></param>
        /// <returns></returns>
        public List<InformationAccueil> ObtenirInformationsAccueil(bool actifOnly = true)
        {
            if (actifOnly)
            {
                // Both bounds are inclusive: an entry whose DateFin equals the current moment is
                // still returned. The time is captured once so that the query compares against a
                // single value.
                var now = DateTimeOffset.Now;
                return ContexteDb.InformationsAccueils.Where(x => x.DateDebut <= now && x.DateFin >= now).ToList();
            }
            return ContexteDb.InformationsAccueils.ToList();
        }

        /// <summary>
        /// Permet d'obtenir une information particulière
        /// </summary>
        /// <param name="informationId"></param>
        /// <returns></returns>
        public InformationAccueil ObtenirInformationAccueil(int informationId)
        {
            // Returns null when no information has this id.
            return ContexteDb.InformationsAccueils.SingleOrDefault(x => x.Id == informationId);
        }

        /// <summary>
        /// Ajoute ou met à jour une information d'accueil
        /// </summary>
        /// <param name="informationAccueil"></param>
        public int AjouterOuMajInformationAccueil(InformationAccueil informationAccueil)
        {
            // The passed object is inserted only when its Id is not found, and DateCreation is
            // stamped then. Otherwise just Couleur, dates, Message and Titre are copied onto the
            // tracked row, leaving DateCreation unchanged.
            InformationAccueil information = ContexteDb.InformationsAccueils.SingleOrDefault(x => x.Id == informationAccueil.Id);
            bool creation = false;
            if (information == null)
            {
                // Ajout
                creation = true;
                information = informationAccueil;
                information.DateCreation = DateTimeOffset.Now;
            }
            else
            {
                information.Couleur = informationAccueil.Couleur;
                information.DateDebut = informationAccueil.DateDebut;
                information.DateFin = informationAccueil.DateFin;
                information.Message = informationAccueil.Message;
                information.Titre = informationAccueil.Titre;
            }

            if (creation)
            {
                ContexteDb.InformationsAccueils.Add(information);
            }
            ContexteDb.SaveChanges();

            // For an insert, the Id is read after SaveChanges so that it reflects the stored row.
            return information.Id;
        }

        /// <summary>
        /// Vide le cache
        /// </summary>
        public void ViderCache()
        {

            // The keys are copied into a list first so that the cache is not modified while it is
            // being enumerated. Only MemoryCache.Default is cleared.
            foreach (var item in System.Runtime.Caching.MemoryCache.Default.Select(kvp => kvp.Key).ToList())
            {
                System.Runtime.Caching.MemoryCache.Default.Remove(item);
            }
        }

        /// <summary>
        /// Permet de logger la connexion à VELTAVIK
        /// </summary>
        /// <param name="source">Mercu ou LienGrandCompte</param>
        public void LoggerConnexion(string source)
        {
            // The message is cut to its first 50 characters. A null source throws
            // NullReferenceException here.
            if (source.Length > 50) source = source.Substring(0, 50);

            // The user id and the user name both come from the current identity. The entry is
            // saved immediately with the current local time.
            LogConnexion logConnexion = new LogConnexion
            {
                UtilisateurId = IdentiteService.IdentityUserId,
                Utilisateur = IdentiteService.ObtenirIdentityPourUserCourant().UserName,
                Message = source,
                Machine = "Non renseigné",
                IP = "Non renseigné",
                DateConnexion = System.DateTimeOffset.Now,
                DateVersion = "Non renseigné"
            };
            ContexteDb.LogConnexions.Add(logConnexion);
            ContexteDb.SaveChanges();
        }
    }
}
