/*
 * Manages application users and supplier users through an Entity Framework context and an identity
 * service. The identity service both holds logins and grants rights. Most public methods first
 * check the caller's rights on IdentiteService and throw UnauthorizedAccessException when they
 * fail. The caller must be able to manage users, or, for the read methods, be the user concerned.
 * Creation goes identity first, then the database row keyed by the identity id, and removes the
 * identity if the row fails. The full load builds the user through GetUtilisateur and tests each
 * establishment's supplier data against the suppliers able to deliver it; when any data is stale
 * it refreshes it and loads the user again.
 */
using IxneRo.Exceptions;
using IxneRo.Interface;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineUtilisateur : Domaine
    {
        /// <summary>
        /// Built on the first access to Value, over the same context this domain holds, so it
        /// shares that context's change tracking.
        /// </summary>
        private readonly Lazy<TiersAppRepository> _tiersAppRepository;
        public DomaineUtilisateur(MercuDynContexte contexteDb, IIdentityService identiteService)
            : base(contexteDb, identiteService)
        {
            _tiersAppRepository = new Lazy<TiersAppRepository>(() => new TiersAppRepository(ContexteDb));
        }


        public List<UtilisateurIdentiteMercudyn> ObtenirListeUtilisateursAvecIdentite()
        {
            if (!IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
            // Rows are read without tracking, with both establishment collections loaded eagerly
            // and sorted by company name, so edits to the returned objects are not saved through
            // this context.
            var users = ContexteDb.Utilisateurs.AsNoTracking()
                                                .Include(x => x.Etablissements)
                                                .Include(x => x.EtablissementsParUtilisateur)
                                                .OrderBy(x => x.RaisonSociale).ToList();
            var vue = new List<UtilisateurIdentiteMercudyn>();
            foreach (var u in users)
            {
                // Each row is paired with the identity service in its own view object, keeping the
                // order of the query.
                var vuUser = new UtilisateurIdentiteMercudyn(IdentiteService, u);
                vue.Add(vuUser);
            }
            return vue;
        }


        public UtilisateurIdentiteMercudyn ObtenirUtilisateurAvecIdentite(int userId)
        {
            if (!IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
            // Single throws when no user, or more than one, has this id; unlike the list method,
            // this entity is tracked.
            var user = ContexteDb.Utilisateurs.Single(x => x.UtilisateurId == userId);
            var vue = new UtilisateurIdentiteMercudyn(IdentiteService, user);
            return vue;
        }


        public void ModifierIdentite(int id, string userName, string password, string email, List<string> roles, int? nouveauParentId)
        {
            if (!IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
            // -1 stands for "no parent requested"; otherwise this holds the requested parent id,
            // used below as the new owner of establishments.
            int ancienParentId = nouveauParentId ?? -1;
            //pas d'appel à méthode avec transaction pour avoir la transaction entre l'appel de cet appel ultérieurs !
            using (var dbContextTransaction = ContexteDb.Database.BeginTransaction())
            {
                // The service returns the parent id it ended with, or null when there is none.
                var parentIdModifie = IdentiteService.ModifierIdentite(id, userName, password, email, roles, nouveauParentId);
                // Example: nouveauParentId 12 and the service returns 7; 7 != 12 and 12 != -1, so
                // every establishment owned by id is reassigned to 12. When no parent is
                // requested, this block never runs, whatever the service returns.
                if ((parentIdModifie ?? -1) != nouveauParentId && ancienParentId != -1)
                {
                    var listeEtablissements = ContexteDb.Etablissements
                        .Where(x => x.UtilisateurId == id);
                    foreach (var etab in listeEtablissements)
                    {
                        etab.UtilisateurId = ancienParentId;
                    }
                    // The save happens inside the open transaction, so the reassignment is kept
                    // only once Commit is reached.
                    ContexteDb.SaveChanges();
                }
                dbContextTransaction.Commit();
            }
        }

        /// <summary>
        /// Crée un utilisateur avec login/mot de passe
        /// </summary>
        public int CreerUtilisateurAvecIdentite(string userName, string password, string email, List<string> roles, int? parentId, Utilisateur userACreer)
        {
            if (!IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
            // -1 is turned into null before reaching the identity service, so callers may use
            // either value to mean "no parent".
            if (parentId == -1)
                parentId = null;
            var utilisateurId = IdentiteService.CreerIdentite(userName, password, email, roles, parentId);
            // The identity id becomes the row key; it must be at least 1 and unused, otherwise
            // CreerUtilisateur throws and the catch below removes the identity.
            userACreer.UtilisateurId = utilisateurId;
            try
            {
                CreerUtilisateur(userACreer);
            }
            catch
            {
                // The identity lives in the identity service, out of this context's transactions.
                IdentiteService.SupprimerIdentite(utilisateurId);
                // A bare throw rethrows the original exception with its stack trace after the
                // cleanup.
                throw;
            }
            return utilisateurId;
        }


        public Utilisateur ObtenirUtilisateurComplet(int id, bool deconnecte)
        {
            // Callers may load their own user; loading any other user needs user-management
            // rights.
            if (IdentiteService.IdentityUserId != id && !IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();

            // The options are fetched once and reused for both loads of the user below.
            var options = ObtenirOptionsAffectesA(id);
            var u = GetUtilisateur(id, deconnecte, options);

            var bMAJFournisseurRequise = false;
            // Each establishment gets its local suppliers; when loaded attached (deconnecte
            // false), it then goes through up to four checks. The first check that fires sets the
            // flag.
            foreach (var etab in u.Etablissements)
            {
				// Chargement des FournisseursLocaux (nécessaire pour ListeFournisseursLivrantEtablissement)
				etab.FournisseursLocaux = ContexteDb.FournisseursLocauxAffectes.Where(x => x.EtablissementId == etab.EtablissementId).Include(x => x.Fournisseur.Familles).ToList();
				
				if (!deconnecte)
                {
                    // The distinct ids below are the suppliers, standard or local, able to deliver
                    // this establishment; every check compares against them.
                    var localList = FournisseurRep.ListeFournisseursLivrantEtablissement(etab, u, TypeFournisseur.Standard | TypeFournisseur.Local, true);
                    var distinctIDFLivrant = localList.Select(x => x.FournisseurId).Distinct().ToList();

                    // 1er scenario dans lequel on antai une maj des fournisseurs
                    // Cas d'un fournisseur désactivé choisit ou lié à un profil fournisseur mais toujours saisi dans la liste des fournisseurs choisits
                    // Le pb est que la liste des fournisseurs données par l'ihm n'est plus cohérente puisqu'elle dépend de la liste des fournisseurs choisits
                    if (!bMAJFournisseurRequise)
                    {
                        // Example: suppliers 3 and 5 can deliver, but InfoFournisseurs holds only
                        // 3, so 5 is missing and the flag is set; the break leaves the
                        // establishment loop at once.
                        if (distinctIDFLivrant.Any(idf => !etab.InfoFournisseurs.Any(x => x.FournisseurId == idf)))
                        {
                            bMAJFournisseurRequise = true;
                            break;
                        }
                        // This continue goes to the next establishment, so department 99 skips
                        // scenario 2 and also the database checks of scenarios 3 and 4.
                        if (etab.DepartementReference == 99)
                            continue;
                        // 2eme scenario dans lequel on antai une maj des fournisseurs
                        // Cas d'un fournisseur avec un depot unique non rempli automatiquement
                        var listInfoFManquante = etab.InfoFournisseurs.Where(x => !x.DepotFournisseurId.HasValue).ToList();
                        if (listInfoFManquante.Any())
                        {
                            foreach (var nonRegle in listInfoFManquante)
                            {
                                var f = localList.SingleOrDefault(x => x.FournisseurId == nonRegle.FournisseurId);
                                // Only a supplier with exactly one delivering depot counts. The
                                // break here leaves only the inner loop; the flag then makes every
                                // later establishment skip the checks.
                                if (f != null && f.ObtenirDepotsLivrant(etab).Count == 1)
                                {
                                    bMAJFournisseurRequise = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!bMAJFournisseurRequise)
                    {
                        // 3eme scenario dans lequel on antai une maj des fournisseurs
                        // Cas d'un choix fournisseur qui n'est plus présent dans la liste des fournisseurs disponible à l'établissement
                        if (ContexteDb.EtablissementChoixFournisseurs.Any(x => x.EtablissementId == etab.EtablissementId && !distinctIDFLivrant.Contains(x.FournisseurId)))
                        {
                            bMAJFournisseurRequise = true;
                            break;
                        }
                        // 4eme scenario dans lequel on antai une maj des fournisseurs
                        // Cas d'un établissement qui possède des fournisseurs locaux qui ne sont plus disponibles
                        if (ContexteDb.EtablissementInfoFournisseurs.Any(x => x.EtablissementId == etab.EtablissementId && !distinctIDFLivrant.Contains(x.FournisseurId)))
                        {
                            bMAJFournisseurRequise = true;
                            break;
                        }
                    }
                }
            }

            // Every establishment is refreshed, not only the one that fired. The user is then
            // loaded again with the same options, so the caller sees the refreshed rows.
            if (bMAJFournisseurRequise)
            {
                foreach (var etab in u.Etablissements)
					MiseAjourDonnéesLiesFournisseurs(u, etab);
				u = GetUtilisateur(id, deconnecte, options);
            }

			// Personnes is set after any reload, so the value survives in both paths.
			u.Personnes = ObtenirPersonnesPour(id, true);
            return u;
        }


        public UtilisateurFournisseur ObtenirUtilisateurFournisseur(int id, bool lectureSeule)
        {
            if (IdentiteService.IdentityUserId != id && !IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
            var u = GetUtilisateurFournisseur(id, lectureSeule);
            // The Fournisseurs collection is replaced by the result of
            // ObtenirFournisseursGeresPar.
            u.Fournisseurs = ObtenirFournisseursGeresPar(id, true, false);
            return u;
        }


        public Utilisateur ObtenirUtilisateurSimple(int utilisateurId, bool lectureSeule)
        {
            // Besides the user itself and user managers, the caller's principal user may also read
            // this row.
            if (IdentiteService.IdentityUserId != utilisateurId && IdentiteService.UtilisateurPrincipalId != utilisateurId && !IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
            IQueryable<Utilisateur> users = ContexteDb.Utilisateurs.AsQueryable();
            if (lectureSeule)
                users = users.AsNoTracking();
            // Returns null when no user has the id; with lectureSeule the entity is not tracked.
            return users.FirstOrDefault(x => x.UtilisateurId == utilisateurId);
        }

        public bool EstValideUtilisateur(int id)
        {
			// Reads the row without tracking and hands the answer to EstToujoursValide on the row
			// found.
			return ContexteDb.Utilisateurs.AsQueryable().AsNoTracking().FirstOrDefault(x => x.UtilisateurId == id).EstToujoursValide();
        }

		public bool EstValideUtilisateurFournisseur(int id)
		{
			// The ?. and the == true comparison turn a missing row into false instead of an
			// exception.
			return ContexteDb.UtilisateursFournisseurs.AsQueryable().AsNoTracking().FirstOrDefault(x => x.UtilisateurId == id)?.EstToujoursValide() == true;
		}

		public UtilisateurFournisseur ObtenirUtilisateurFournisseurSimple(int utilisateurId, bool lectureSeule)
        {
            if (IdentiteService.IdentityUserId != utilisateurId && IdentiteService.UtilisateurPrincipalId != utilisateurId && !IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
            IQueryable<UtilisateurFournisseur> users = ContexteDb.UtilisateursFournisseurs.AsQueryable();
            if (lectureSeule)
                users = users.AsNoTracking();
            return users.FirstOrDefault(x => x.UtilisateurId == utilisateurId);
        }

        /// <summary>
        /// Shared builder for the full load: attaches options, inherits exclusions from the
        /// caller's parent user, loads establishments and drops inactive or excluded suppliers from
        /// them.
        /// </summary>
        private Utilisateur GetUtilisateur(int id, bool deconnecte, IReadOnlyList<OptionMercudyn> options)
        {
            IQueryable<Utilisateur> users = ContexteDb.Utilisateurs.AsQueryable();
            if (deconnecte)
                users = users.AsNoTracking();
            // First throws when no user has the id.
            var user = users.First(x => x.UtilisateurId == id);

            user.Options = options;

            // With null options, or when the user has the option to ignore parent exclusions,
            // nothing is inherited.
            if (options != null && !user.AOPtionIgnoreExclusionsParent)
            {
                // The parent comes from the current identity in IdentiteService, not from the
                // loaded user; with no parent, an empty list is used.
                foreach (var userExclu in (IdentiteService.IdentityParentUserId == null) ? new List<int>() : ObtenirUtilisateurSimple(IdentiteService.IdentityParentUserId.Value, true).ListeExcluFamille)
                    user.AjouterExcluFamille(userExclu);
                foreach (var userExclu in (IdentiteService.IdentityParentUserId == null) ? new List<int>() : ObtenirUtilisateurSimple(IdentiteService.IdentityParentUserId.Value, true).ListeExcluFournisseur)
                    user.AjouterExcluFournisseur(userExclu);
            }
            var idEtabs = UtilisateurRep.ObtenirListeIdEtablissementPour(user.UtilisateurId, false);
            IQueryable<Etablissement> etabs = ContexteDb.Etablissements.Where(x => idEtabs.Contains(x.EtablissementId)).Include(a => a.InfoFournisseurs).Include(a => a.ChoixFournisseurs);
            if (deconnecte)
                etabs = etabs.AsNoTracking();
            user.Etablissements = etabs.ToList();
            // Inactive supplier ids are read once and applied to every establishment.
            var listeInactif = ContexteDb.Fournisseurs.Where(x => x.Actif == false).Select(x => x.FournisseurId).ToList();

            foreach (Etablissement etab in user.Etablissements)
            {
                // Each establishment points back to this same user instance.
                etab.Utilisateur = user;
                if (listeInactif.Any())
                    etab.InfoFournisseurs.RemoveAll(x => listeInactif.Contains(x.FournisseurId));

                if (user.ListeExcluFournisseur.Any())
                {
                    etab.InfoFournisseurs.RemoveAll(x => user.ListeExcluFournisseur.Contains(x.FournisseurId));
                    etab.ChoixFournisseurs.RemoveAll(x => user.ListeExcluFournisseur.Contains(x.FournisseurId));
                }
            }
            return user;
        }
        private UtilisateurFournisseur GetUtilisateurFournisseur(int id, bool lectureSeule)
        {
            IQueryable<UtilisateurFournisseur> users = ContexteDb.UtilisateursFournisseurs.AsQueryable();
            if (lectureSeule)
                users = users.AsNoTracking();
            // Single throws when no supplier user has this id.
            return users.Single(x => x.UtilisateurId == id);
        }


        /// <summary>
        /// Méthode rajoutée afin d'améliorer la création d'utilisateur en déportant les paramètres fixes
        /// </summary>
        /// <param name="utilisateurId"></param>
        /// <param name="dateDebut"></param>
        /// <param name="dateFin"></param>
        /// <param name="tauxId"></param>
        /// <param name="raisonSociale"></param>
        public void CreerUtilisateur(int utilisateurId, DateTime dateDebut, DateTime dateFin, string tauxId, string raisonSociale)
        {
            // Wraps the fixed fields in an Utilisateur and runs it through the same checked
            // creation as the overload below.
            var newUser = new Utilisateur(utilisateurId)
            {
                DateDebut = dateDebut,
                DateFin = dateFin,
                TauxId = tauxId,
                RaisonSociale = raisonSociale
            };
            CreerUtilisateur(newUser);
        }

        public void CreerUtilisateurFournisseur(int utilisateurId, DateTime dateDebut, DateTime dateFin, string nom, string prenom, string fonction)
        {
            // The same pattern for supplier users: fixed fields are wrapped in an
            // UtilisateurFournisseur and passed to its creation method.
            var newUser = new UtilisateurFournisseur(utilisateurId)
            {
                DateDebut = dateDebut,
                DateFin = dateFin,
                Nom = nom,
                Prenom = prenom,
                Fonction = fonction
            };
            CreerUtilisateurFournisseur(newUser);
        }

        public void CreerUtilisateur(Utilisateur newUser)
        {
            // Rights, id range and uniqueness are checked in that order before the insert, which
            // is saved at once.
            if (!IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
            // Ids below 1 are rejected; for example, a default 0 throws
            // ArgumentOutOfRangeException.
            if (newUser.UtilisateurId < 1)
                throw new ArgumentOutOfRangeException(string.Format("Id {0} invalide pour création !",newUser.UtilisateurId));
            if (ContexteDb.Utilisateurs.Any(x => x.UtilisateurId == newUser.UtilisateurId))
                throw new DuplicateNameException(string.Format("CreerUtilisateur : L'Id {0} existe déjà !",newUser.UtilisateurId));
            ContexteDb.Utilisateurs.Add(newUser);
            ContexteDb.SaveChanges();
        }


        public void MettreAJourRaisonSociale(Utilisateur utilisateur, string raisonSociale)
        {
            // The stored row is loaded tracked; rights are checked against it, not against the
            // object passed in.
            Utilisateur userToUpdate = ContexteDb.Utilisateurs.FirstOrDefault(x => x.UtilisateurId == utilisateur.UtilisateurId);
            if (userToUpdate == null)
                {
                    throw new NonTrouveException();
                }
            if(!EstAutorisePourAdminOuProprietaire(userToUpdate)
                && !IdentiteService.PeutGererUserSurMercu)
            {throw new UnauthorizedAccessException();}

            userToUpdate.RaisonSociale = raisonSociale;

            // Marking the entry Modified makes SaveChanges write every column of the row, not only
            // RaisonSociale.
            ContexteDb.Entry(userToUpdate).State = EntityState.Modified;
            ContexteDb.SaveChanges();
        }

        public void MettreAJourUtilisateur(Utilisateur user)
        {
            // Rights are checked on the passed object before the zero-id guard below.
            if (!EstAutorisePourAdminOuProprietaire(user) && !IdentiteService.PeutGererUserSurMercu)
                throw new UnauthorizedAccessException();
			if (user.UtilisateurId == 0)
				throw new InvalidOperationException("UtilisateurId ne doit pas être égal a 0");
            // Attach followed by Modified writes every scalar value of the passed object as given.
            // Attach throws if the context already tracks another instance with the same key.
            ContexteDb.Utilisateurs.Attach(user);
            ContexteDb.Entry(user).State = EntityState.Modified;
            ContexteDb.SaveChanges();
        }

    }
}
