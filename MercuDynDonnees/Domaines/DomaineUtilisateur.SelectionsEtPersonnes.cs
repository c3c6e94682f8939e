/*
 * Reads a user's product selections, keeps the people and suppliers assigned to a user in step
 * with a requested list, creates and lists supplier users, and copies a selection into an
 * establishment's inventory. Nearly every method first passes an access test, either
 * EstAutorisePourAdminOuProprietaire or IdentiteService.PeutGererUserSurMercu, and throws
 * UnauthorizedAccessException when it fails. The two bulk assignment methods read the current
 * links, delete the ones missing from the new list, then add each requested id through a
 * single-link method that skips links already stored. Supplier-user creation makes the identity
 * first and removes it again if the database insert fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using AutoMapper;
using MercuDynDonnees;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Vues.Utilisateur;
using EntityFramework.Extensions;

namespace MercuDynDonnees.Domaines
{
    public partial class DomaineUtilisateur : Domaine
    {

        /// <summary>
        /// Returns the selection with its selected products and each product loaded, as a detached
        /// view.
        /// </summary>
        public VueSelection ObtenirSelectionAvecProduits(string selectionId)
        {
            // First throws InvalidOperationException when no selection has this id, and this load
            // runs before the rights check below.
            var selection = ContexteDb.UtilisateurSelections.Where(x => x.Id == selectionId)
                .AsNoTracking()
                .Include(x => x.ProduitsSelectionnes)
                .Include(y => y.ProduitsSelectionnes.Select(z => z.Produit))
                .First();

            // The rights check runs with lectureSeule set to true, so read access is what is asked
            // for here.
            ProduitRep.VerifierDroitASelection(selectionId, IdentiteService.IdentityParentUserId, VerifieAutorisationSelection, true);
            return new VueSelection(selection);
        }

        public List<VueSelection> ObtenirSelections(int familleId)
        {

            var upId = IdentiteService.UtilisateurPrincipalId;
            var uId = IdentiteService.IdentityUserId;
            // Lists the selections of one family that belong to either the identity user or the
            // principal user, skipping soft-deleted rows, sorted by name, as light views holding
            // only id, name and owner.
            return ContexteDb.UtilisateurSelections
                            .Where(x => x.FamilleId == familleId  && (x.UtilisateurId == uId || x.UtilisateurId==upId) && x.Deleted == false)
                            .AsNoTracking()
                            .OrderBy(x => x.Nom)
                            .Select(x => new VueSelection()
                            {
                                SelectionId = x.Id,
                                Nom = x.Nom,
                                UtilisateurId = x.UtilisateurId.Value

                            }).ToList();
        }

        public List<VueSelection> ObtenirSelectionsPour(int utilisateurId)
        {
            // Selections are stored under the parent account, so a child user's id is replaced by
            // its parent's. For example, user 12 with parent 5 gets the selections of 5, and a
            // user with no parent gets its own.
            var uId = ObtenirUtilisateurAvecIdentite(utilisateurId).UserParentId ?? utilisateurId;
            return ContexteDb.UtilisateurSelections
                            .Where(x => x.UtilisateurId == uId && x.Deleted == false)
                            .AsNoTracking()
                            .OrderBy(x => x.Nom)
                            .Select(x => new VueSelection()
                            {
                                SelectionId = x.Id,
                                Nom = x.Nom,
                                UtilisateurId = x.UtilisateurId.Value

                            }).ToList();
        }

        public UtilisateurSelection ObtenirSelectionSansProduits(string selectionId, bool lectureSeule)
        {
            // Loads nothing but the selection row and goes through the same rights check, with the
            // caller choosing read-only or write access.
            return ProduitRep.VerifierDroitASelection(selectionId, IdentiteService.IdentityParentUserId, VerifieAutorisationSelection, lectureSeule);
        }

        /// <summary>
        /// Makes the stored person links of the user equal personneIds. For example, current links
        /// {1,2,3} and a request of {2,4} delete 1 and 3, leave 2 alone and add 4. An empty list
        /// removes every link.
        /// </summary>
        public void AffecterPersonnes(List<int> personneIds, Modeles.Utilisateur.Utilisateur utilisateur)
        {
            // suppression des affectations de personnes n'existant plus
            var personnesAffectees = ObtenirPersonnesPour(utilisateur.UtilisateurId, false);

            // Inactive people are read too (actifSeulement false), so their links are removed as
            // well when they are not in the list.
            foreach (
                int personneId in
                    personnesAffectees.Where(x => !personneIds.Contains(x.Id)).Select(x => x.Id).ToList())
            {
                SupprimerAffectationPersonne(personneId, utilisateur);
            }
            // ajout des nouvelles personnes
            foreach (var personneId in personneIds)
            {
                // Repeated ids cause no second row, because each call saves before the next one
                // checks for an existing link.
                AffecterPersonne(personneId, utilisateur);
            }
        }

        public void AffecterPersonne(int personneId, Modeles.Utilisateur.Utilisateur utilisateur)
        {
            AffecterPersonne(personneId, utilisateur.UtilisateurId);
        }

        public void AffecterPersonne(int personneId, int utilisateurId)
        {
            if (!EstAutorisePourAdminOuProprietaire(utilisateurId) && !IdentiteService.PeutGererUserSurMercu )
            {
                throw new UnauthorizedAccessException();
            }
            // SingleOrDefault throws if the same person is already linked twice to this user.
            var affectationExiste = ContexteDb.PersonneAffectations.SingleOrDefault(x => x.UtilisateurId == utilisateurId && x.Personne.Id == personneId);
            if (affectationExiste == null)
            {
                ContexteDb.PersonneAffectations.Add(new PersonneAffectation(personneId, utilisateurId));
                // Each new link is saved at once, not batched with the others.
                ContexteDb.SaveChanges();
            }
        }

        public void SupprimerAffectationPersonne(int personneId, Modeles.Utilisateur.Utilisateur utilisateur)
        {
            if (!EstAutorisePourAdminOuProprietaire(utilisateur) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }


            // The EntityFramework.Extensions Delete sends the DELETE straight to the database
            // without loading the rows or needing SaveChanges.
            ContexteDb.PersonneAffectations.Where(x => x.PersonneId == personneId && x.UtilisateurId == utilisateur.UtilisateurId).Delete();
        }

        /// <summary>
        /// Returns the people linked to the user, limited to active people when actifSeulement is
        /// true.
        /// </summary>
        public List<Personne> ObtenirPersonnesPour(int utilisateurId, bool actifSeulement)
        {
            if (!EstAutorisePourAdminOuProprietaire(utilisateurId) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            var affectations = ContexteDb.PersonneAffectations.Include(x => x.Personne).Where(x => x.UtilisateurId == utilisateurId);
            if (actifSeulement)
            {
                affectations = affectations.Where(x => x.Personne.Actif);
            }
            return affectations.Select(x => x.Personne).ToList();
        }

		public int CreerUtilisateurFournisseursAvecIdentite(string userName,
			string password,
			string email,
			List<string> roles,
			int? parentId,
            UtilisateurFournisseur userACreer)
        {
            // Only a caller who may manage users can create one. The owner check is not enough
            // here.
            if ( !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }
			// on passe a null le parentId pour que cela créé un utilisateur parent
			// et associé par la suite a la famille 
			if (parentId == -1)
			{
				parentId = null;
			}

			// The identity must exist before the supplier user, because its new id becomes the
			// supplier user's key.
			int newUserId = IdentiteService.CreerIdentite(userName, password, email, roles, parentId);

			userACreer.UtilisateurId = newUserId;
            try
            {
                CreerUtilisateurFournisseur(userACreer);
            }
            catch
            {
                // If the supplier row cannot be stored, the identity just made is deleted so that
                // no identity is left without its user, and the original exception is rethrown.
                IdentiteService.SupprimerIdentite(newUserId);
                throw;
            }
            return newUserId;
        }

        public void CreerUtilisateurFournisseur(UtilisateurFournisseur newUser)
        {
            if (!IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // Ids below 1 are refused, so a userACreer whose id was never set cannot be inserted.
            if (newUser.UtilisateurId < 1)
            {
                throw new ArgumentOutOfRangeException(string.Format("Id {0} invalide pour création !", newUser.UtilisateurId));
            }

            // A second supplier user with the same id is refused with DuplicateNameException
            // before anything is added.
            if (ContexteDb.UtilisateursFournisseurs.Any(x => x.UtilisateurId == newUser.UtilisateurId))
            {
                throw new DuplicateNameException(string.Format("CreerUtilisateur : L'Id {0} existe déjà !", newUser.UtilisateurId));
            }
            ContexteDb.UtilisateursFournisseurs.Add(newUser);
            ContexteDb.SaveChanges();
        }

        /// <summary>
        /// Returns the suppliers linked to the user with their families loaded, limited to active
        /// suppliers when actifSeulement is true.
        /// </summary>
        public List<FournisseurAbstrait> ObtenirFournisseursGeresPar(int utilisateurId, bool actifSeulement,bool onlySpeciaux=false)
        {
            if (!EstAutorisePourAdminOuProprietaire(utilisateurId) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            var affectations = ContexteDb.FournisseursGeresPar
                .Include(x => x.Fournisseur)
                .Include(x => x.Fournisseur.Familles)
                .Where(x => x.UtilisateurFournisseurId == utilisateurId);

            if (actifSeulement)
            {
                affectations = affectations.Where(x => x.Fournisseur.Actif);
            }
            return affectations.Select(x => x.Fournisseur).Include(x => x.Familles).ToList();
        }

		public List<UtilisateurFournisseurIdentiteMercudyn> ObtenirListeUtilisateursFournisseursAvecIdentite(
			bool lectureSeule, bool actifSeulement,
			bool includeFournisseurEtFamille)
		{
			if (!IdentiteService.PeutGererUserSurMercu)
			{
				throw new UnauthorizedAccessException();
			}
			// Loads the supplier users through the method below and sorts them by name before each
			// one is wrapped with its identity data.
			var utilisateurs =
				ObtenirListeUtilisateursFournisseurs(lectureSeule, actifSeulement, includeFournisseurEtFamille)
					.OrderBy(x => x.Nom);

			var usersIdentites = new List<UtilisateurFournisseurIdentiteMercudyn>();
			foreach (var userFournisseur in utilisateurs)
			{
				var userIdentite = new UtilisateurFournisseurIdentiteMercudyn(IdentiteService, userFournisseur);
				usersIdentites.Add(userIdentite);
			}

			return usersIdentites;
		}

		public IEnumerable<UtilisateurFournisseur> ObtenirListeUtilisateursFournisseurs(bool lectureSeule, bool actifSeulement, bool avecFournEtFamille=false)
        {
            if (!IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // Without lectureSeule the users stay tracked by the context, so changes made to them
            // can later be saved.
            IQueryable<UtilisateurFournisseur> utilisateurs = ContexteDb.UtilisateursFournisseurs.AsQueryable();
            if (lectureSeule)
            {
                utilisateurs = utilisateurs.AsNoTracking();
            }

            if (actifSeulement)
            {
                // Uses today's local date at midnight. Both bounds are inclusive, so a user whose
                // DateFin is today still counts as active.
                DateTime DateDuJour = DateTimeOffset.Now.Date;
                utilisateurs = utilisateurs.Where(x => x.DateDebut <= DateDuJour && DateDuJour <= x.DateFin);
            }

            // The user query is run here, and each user's supplier links are then fetched by a
            // separate query, one per user.
            var utilisateursListe= utilisateurs.ToList();
            foreach (var utilisateurFournisseur in utilisateursListe)
            {
                if (avecFournEtFamille)
                {
                    // With avecFournEtFamille each link also carries its supplier and that
                    // supplier's families.
                    utilisateurFournisseur.AssociationFournisseurs =
                        ContexteDb.FournisseursGeresPar.Include(x => x.Fournisseur.Familles).Where(
                            x => x.UtilisateurFournisseurId == utilisateurFournisseur.UtilisateurId).ToList();
                }
                else
                {
                    utilisateurFournisseur.AssociationFournisseurs =
                        ContexteDb.FournisseursGeresPar.Where(
                            x => x.UtilisateurFournisseurId== utilisateurFournisseur.UtilisateurId).ToList();
                }
                
            }
            return utilisateursListe;
        }

        /// <summary>
        /// Works like AffecterPersonnes for supplier links. Links missing from fournisseurIds are
        /// deleted, then each requested supplier is added unless it is already linked.
        /// </summary>
        public void AffecterFournisseurs(List<int> fournisseurIds, UtilisateurFournisseur utilisateur)
        {
            // suppression des affectations de fournisseurs n'existant plus
            var fournisseursAffectes = ObtenirFournisseursPour(utilisateur.UtilisateurId, false);

            foreach (
                int fournisseurId in
                    fournisseursAffectes.Where(x => !fournisseurIds.Contains(x.Id)).Select(x => x.Id).ToList())
            {
                SupprimerAffectationFournisseur(fournisseurId, utilisateur);
            }
            // ajout des nouveaux fournisseurs
            foreach (var fournisseurId in fournisseurIds)
            {
                AffecterFournisseur(fournisseurId, utilisateur);
            }
        }

        public List<FournisseurAbstrait> ObtenirFournisseursPour(int utilisateurId, bool actifSeulement)
        {
            if (!EstAutorisePourAdminOuProprietaire(utilisateurId) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // Unlike ObtenirFournisseursGeresPar, the suppliers' families are not loaded here.
            var affectations = ContexteDb.FournisseursGeresPar
                .Include(x => x.Fournisseur)
                .Where(x => x.UtilisateurFournisseurId == utilisateurId);
            if (actifSeulement)
            {
                affectations = affectations.Where(x => x.Fournisseur.Actif);
            }

            return affectations.Select(x => x.Fournisseur).ToList();
        }
        public void SupprimerAffectationFournisseur(int fournisseurId, Modeles.Utilisateur.UtilisateurFournisseur utilisateur)
        {
            if (!EstAutorisePourAdminOuProprietaire(utilisateur) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }

            // Bulk delete run at once in the database, as for person links.
            ContexteDb.FournisseursGeresPar.Where(x => x.FournisseurId == fournisseurId && x.UtilisateurFournisseurId == utilisateur.UtilisateurId).Delete();
           
           
        }

        public void AffecterFournisseur(int fournisseurId, UtilisateurFournisseur utilisateur)
        {
            AffecterFournisseur(fournisseurId, utilisateur.UtilisateurId);
        }

        public void AffecterFournisseur(int fournisseurId, int utilisateurId)
        {
            if (!EstAutorisePourAdminOuProprietaire(utilisateurId) && !IdentiteService.PeutGererUserSurMercu)
            {
                throw new UnauthorizedAccessException();
            }
            // SingleOrDefault throws if the pair is already stored twice. Otherwise the link is
            // added and saved only when missing.
            var affectationExiste = ContexteDb.FournisseursGeresPar.SingleOrDefault(x => x.UtilisateurFournisseurId == utilisateurId && x.FournisseurId == fournisseurId);
            if (affectationExiste == null)
            {
                ContexteDb.FournisseursGeresPar.Add(new FournisseurGerePar(fournisseurId, utilisateurId));
                ContexteDb.SaveChanges();
            }
        }

		/// <summary>
		/// Ajoute les produits dans la selection à l'inventaire
		/// </summary>
		public void AjouterSelectionAInventaire(string selectionId, int etabId)
		{
			// Loading the selection also runs its rights check, so a caller without access to the
			// selection stops here before the inventory is touched.
			var selection = ObtenirSelectionAvecProduits(selectionId);
			var invent = ObtenirVueInventaire(etabId);

			foreach (var produitVue in selection.Produits)
			{
				// Adds one new line per product of the selection to the inventory view, keeping
				// the lines it already holds.
				invent.Lignes.Add(new VueInventaireLigne(produitVue.ProduitId, 0, -1));
			}
			// The inventory with its added lines is written through AjouterOuModifierInventaire,
			// with null and true as its last two arguments.
			AjouterOuModifierInventaire(invent,null,true);


		}
    }
}
