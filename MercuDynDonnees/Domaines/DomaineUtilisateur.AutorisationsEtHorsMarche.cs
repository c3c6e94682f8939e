/*
 * Handles user-side work on establishments, local supplier links, back-office and supplier access
 * checks, client products, off-market tariffs and saved product selections. Most public entry
 * points first check rights, through IdentiteService flags or helpers such as
 * EstAutoriseSiAffecte, EstAutorisePourAdminOuProprietaire and VerifieAutorisationSelection.
 * Writes then go to FournisseurRep or ProduitRep, or straight to ContexteDb. For selections,
 * AjouterOuModifierSelection chooses between creating, updating and deleting. Creation saves the
 * header row before MettreAJourSelection syncs the product rows. Hard deletes use the batch Delete
 * extension, which sends its statements itself rather than through SaveChanges.
 */
using IxneRo.Exceptions;
using IxneRo.Exceptions.Metier;
using IxneRo.Identite;
using EntityFramework.Extensions;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Properties;
using MercuDynDonnees.Vues.Fournisseur;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace MercuDynDonnees.Domaines
{
	public partial class DomaineUtilisateur : Domaine
	{
		/// <summary>
		/// Requires the user-management right and returns an unexecuted query, so callers can keep
		/// composing it. Establishments are kept when their DonneesSupplementaires contains the key
		/// as a substring.
		/// </summary>
		public IQueryable<Etablissement> ObtenirListeEtablissements([NotNull] string cleDonneesSupplementaires, bool actifSeulement, bool lectureSeule)
		{
			if (!IdentiteService.PeutGererUserSurMercu) throw new UnauthorizedAccessException();

			IQueryable<Etablissement> q = ContexteDb.Etablissements.AsQueryable().Where(x => x.DonneesSupplementaires.Contains(cleDonneesSupplementaires));
			// Both date bounds are inclusive, so a user whose DateFin equals the current instant
			// still counts as active.
			if (actifSeulement) q = q.Where(x => x.Actif && x.Utilisateur.DateDebut <= DateTime.Now && x.Utilisateur.DateFin >= DateTime.Now);
			// AsNoTracking means the returned entities are not tracked, so changes made to them
			// are not saved by SaveChanges.
			if (lectureSeule) q = q.AsNoTracking();
			return q;
		}

		public List<Etablissement> ObtenirEtablissementsUtilisateurConnecte()
		{
			IQueryable<Etablissement> q = ContexteDb.Etablissements
				.Include(x => x.ChoixFournisseurs)
				.Include(x => x.Utilisateur)
				.Include(x => x.FournisseursLocaux)
				.Include(x => x.InfoFournisseurs)
				.Where(x => x.UtilisateurId == IdentiteService.IdentityUserId);

			List<Etablissement> liste = new List<Etablissement>();
			// The first query only supplies the ids. Each returned item comes from
			// ObtenirEtablissement(id, true), which costs one extra lookup per establishment.
			foreach (Etablissement etab in q.ToList()) liste.Add(ObtenirEtablissement(etab.EtablissementId, true));
			return liste;
		}

		public void AffecterFournisseurLocal(int fId, int etabId)
		{
			// Either right is enough: being assigned to the establishment, or being able to manage
			// users.
			if (!EstAutoriseSiAffecte(IdentiteService.IdentityUserId, etabId) && !IdentiteService.PeutGererUserSurMercu) throw new UnauthorizedAccessException();

			// First throws when the id is unknown. Utilisateur is included because it is passed on
			// to MiseAjourDonnéesLiesFournisseurs.
			Etablissement etablissement = ContexteDb.Etablissements
				.Include(e => e.Utilisateur)
				.First(x => x.EtablissementId == etabId);
			// Linked supplier data is refreshed only when the repository reports a change by
			// returning true.
			if (FournisseurRep.AffecterFournisseurLocal(fId, etabId)) MiseAjourDonnéesLiesFournisseurs(etablissement.Utilisateur, etablissement);
		}

		public void AffecterFournisseurLocal(int fId, List<int> etabsId)
		{
			// Establishments are handled one at a time. A refusal or an unknown id throws part way
			// through, after the earlier ids have already gone through FournisseurRep.
			foreach (int etabId in etabsId)
			{
				if (!EstAutoriseSiAffecte(IdentiteService.IdentityUserId, etabId) && !IdentiteService.PeutGererUserSurMercu) throw new UnauthorizedAccessException();

				Etablissement etablissement = ContexteDb.Etablissements
					.Include(e => e.Utilisateur)
					.First(x => x.EtablissementId == etabId);
				if (FournisseurRep.AffecterFournisseurLocal(fId, etabId)) MiseAjourDonnéesLiesFournisseurs(etablissement.Utilisateur, etablissement);
			}
		}

		public bool EstAutorisePourBackOffice(string userName)
		{
			VueIdentityUser user = IdentiteService.ObtenirIdentityPourUser(userName);
			// Admin flags, or any of the three roles, open the door. The validity check below
			// still applies.
			bool autorisation = user.EstSuperAdmin || user.EstAdminMercudyn || user.Roles.Contains("BOMGestionUser") || user.Roles.Contains("GestionnaireSites") || user.Roles.Contains("AccesFournisseur");
			if (autorisation)
			{
				// The branch depends on the role, not the admin flags. For example, a super admin
				// who also holds AccesFournisseur is checked as a supplier user.
				if (user.Roles.Contains("AccesFournisseur"))
				{
					autorisation = EstValideUtilisateurFournisseur(user.Id);
				}
				else
				{
					autorisation = EstValideUtilisateur(user.Id);
				}
			}
			return autorisation;
		}

		public bool EstAutorisePourFournisseur(string userName)
		{
			UtilisateurFournisseurIdentiteMercudyn vue = ObtenirUtilisateurFournisseurAvecIdentite(userName);
			bool autorisation = vue.EstSuperAdmin || vue.EstAdminMercu || vue.Roles.Contains("AccesFournisseur");
			if (autorisation)
			{
				// The supplier record is read with SingleOrDefault, so a role holder with no
				// supplier record is refused.
				autorisation = vue.UtilisateurFournisseurMercudyn != null && vue.UtilisateurFournisseurMercudyn.EstToujoursValide();
			}

			return autorisation;
		}

		public UtilisateurFournisseurIdentiteMercudyn ObtenirUtilisateurFournisseurAvecIdentite(int userId)
		{
			if (!IdentiteService.PeutGererUserSurMercu) throw new UnauthorizedAccessException();
			UtilisateurFournisseur utilisateurFournisseurMercudyn =
				ContexteDb.UtilisateursFournisseurs.Single(x => x.UtilisateurId == userId);
			return new UtilisateurFournisseurIdentiteMercudyn(IdentiteService, utilisateurFournisseurMercudyn);
		}

		public List<UtilisateurFournisseurIdentiteMercudyn> ListerUtilisateursFournisseursAvecIdentite(List<int> usersId)
		{
			if (!IdentiteService.PeutGererUserSurMercu) throw new UnauthorizedAccessException();
			List<UtilisateurFournisseur> userFsList =
				ContexteDb.UtilisateursFournisseurs.Where(x => usersId.Contains(x.UtilisateurId)).ToList();
			List<UtilisateurFournisseurIdentiteMercudyn> retour = new List<UtilisateurFournisseurIdentiteMercudyn>();
			foreach (UtilisateurFournisseur userFs in userFsList)
			{
				retour.Add(new UtilisateurFournisseurIdentiteMercudyn(IdentiteService, userFs));
			}

			return retour;
		}

		private UtilisateurIdentiteMercudyn ObtenirUtilisateurAvecIdentite(string login)
		{
			UtilisateurIdentiteMercudyn vue = new UtilisateurIdentiteMercudyn(IdentiteService, login);
			// The identity view is built from the login first. Its Id then keys the Utilisateurs
			// lookup, and Single throws when no row matches.
			vue.UtilisateurMercudyn = ContexteDb.Utilisateurs.Single(x => x.UtilisateurId == vue.Id);
			return vue;
		}

		private UtilisateurFournisseurIdentiteMercudyn ObtenirUtilisateurFournisseurAvecIdentite(string login)
		{
			UtilisateurFournisseurIdentiteMercudyn vue = new UtilisateurFournisseurIdentiteMercudyn(IdentiteService, login);
			// SingleOrDefault leaves the record null when none exists, which
			// EstAutorisePourFournisseur treats as a refusal.
			vue.UtilisateurFournisseurMercudyn = ContexteDb.UtilisateursFournisseurs.SingleOrDefault(x => x.UtilisateurId == vue.Id);
			return vue;
		}

		public void AjouterOuModifierProduitClient(ProduitClient pc, MercuDynDonnees.Modeles.Utilisateur.Utilisateur utilisateurCourant)
		{
			// An empty Id marks a creation.
			bool ajout = string.IsNullOrEmpty(pc.Id);
			int? possesseurProduit = ProduitRep.PossesseurProduitClient(pc.Id);
			if (possesseurProduit.HasValue)
			{
				if (!EstAutorisePourAdminOuProprietaire(possesseurProduit.Value)) throw new UnauthorizedAccessException();
			}
			else
			{
				// With no owner recorded, an update needs the current user to match
				// pc.UtilisateurId, or admin rights. Creations pass this check.
				if (!ajout && utilisateurCourant.UtilisateurId != pc.UtilisateurId && !IdentiteService.EstAdminSurMercu) throw new UnauthorizedAccessException();
			}
			// An Id that is given but absent from Produits is also treated as an addition. For
			// example, Id "X" with no matching row goes to AjouterProduitClient.
			if (!ajout) ajout = !ContexteDb.Produits.Any(x => x.Id == pc.Id);
			if (!ajout) ProduitRep.Modifier(pc);
			else ProduitRep.AjouterProduitClient(pc, false);
		}

		public String AjoutOuModifierTarifHorsMarche(VueTarifHorsMarche ta, MercuDynDonnees.Modeles.Utilisateur.Utilisateur utilisateurCourant)
		{
			int? possesseurProduit = ProduitRep.PossesseurProduitClient(ta.ProduitId);
			if (possesseurProduit.HasValue)
			{
				if (!EstAutorisePourAdminOuProprietaire(possesseurProduit.Value)) throw new UnauthorizedAccessException("Vous ne pouvez pas changer un tarif pour le produit " + ta.ProduitId);
			}
			else
			{
				// A tariff can only be set on a product that has an owner. Otherwise
				// NonTrouveException is thrown.
				throw new NonTrouveException("Produit non trouvé pour le tarif " + ta.Id);
			}
			Tarif tarif = new Tarif(ta);
			FournisseurRep.AjouterOuModifierTarifHorsMarche(tarif, true);
			// The Id is read after the repository call, so it reflects whatever that call left on
			// the tarif.
			return tarif.Id;
		}

		public void AjouterOuModifierSelection(UtilisateurSelection us)
		{
			UtilisateurSelection us2 = ContexteDb.UtilisateurSelections.FirstOrDefault(x => x.Id == us.Id);
			// Rights are checked before branching, so creation and deletion are covered as well as
			// updates.
			VerifieAutorisationSelection(us);
			if (us2 != null)
			{
				// An existing selection cannot change owner through this call.
				if (us.UtilisateurId != us2.UtilisateurId) throw new UnauthorizedAccessException();
				if (us.Deleted)
				{
					SupprimerSelection(us.Id);
				}
				else
				{
					// Selected lines that lack a loaded Produit get it from ProduitRep before
					// VueSelection is built from them.
					foreach (ProduitSelectionne pc in us.ProduitsSelectionnes.Where(x => x.Produit == null))
					{
						ProduitAbstrait pa = ProduitRep.ObtenirProduit(pc.ProduitId, true);
						pc.Produit = pa;
					}

					VueSelection vue = new VueSelection(us);
					MettreAJourSelection(vue);
				}
			}
			else
			{
				VueSelection vue = new VueSelection(us);
				// A selection not found by Id is created for the connected user, whatever
				// UtilisateurId the incoming object holds.
				CreerSelection(vue, IdentiteService.IdentityUserId);
			}
		}

		public string CreerSelection(VueSelection vue, int? userId)
		{
			// The header row is inserted and saved first, and its new id is stored on the view.
			// MettreAJourSelection then finds that row and adds the products.
			vue.SelectionId = CreerSelection(vue.Nom, vue.FamilleId, IdentiteService.IdentityUserId);
			MettreAJourSelection(vue);
			return vue.SelectionId;
		}

		public string CreerSelection(string nom, int? familleId, int idUser)
		{
			// Zero or negative ids are rejected. A null familleId passes, because comparing null
			// with 0 yields false.
			if (familleId <= 0) throw new ArgumentException("Valeur incorrecte pour la famille : " + familleId);
			// A name must be unique per family and user.
			if (ContexteDb.UtilisateurSelections.Any(x => x.Nom == nom && x.FamilleId == familleId && x.UtilisateurId == idUser))
			{
				throw new ErreurMetierException("Le nom de sélection " + nom + " est déjà utilisé dans cette famille de produits");
			}

			UtilisateurSelection us = new UtilisateurSelection(familleId, idUser, nom);
			ContexteDb.UtilisateurSelections.Add(us);
			// Saving at once makes the row exist for the rights lookup that MettreAJourSelection
			// performs next.
			ContexteDb.SaveChanges();
			return us.Id;
		}

		public void SupprimerSelection(string selectionId, bool estEnModeDeconnecte = false)
		{
			// VerifieAutorisationSelection is handed to ProduitRep as the check to apply to the
			// loaded selection.
			UtilisateurSelection us = ProduitRep.VerifierDroitASelection(selectionId, null, VerifieAutorisationSelection, false);
			if (estEnModeDeconnecte)
			{
				// In disconnected mode the row is only flagged Deleted and stays in the table.
				us.Deleted = true;
				ContexteDb.SaveChanges();
			}
			else
			{
				// Product rows are deleted before their header. Both deletes run as batch
				// statements outside SaveChanges.
				ContexteDb.ProduitSelectionnes.Where(x => x.UtilisateurSelectionId == selectionId).Delete();
				ContexteDb.UtilisateurSelections.Where(x => x.Id == selectionId).Delete();
			}
		}

		public void MettreAJourSelection(VueSelection vue)
		{
			bool saveNeeded = false;
			if (vue == null) throw new NullReferenceException("La vue Selection n'est pas fournie");
			UtilisateurSelection us = ProduitRep.VerifierDroitASelection(vue.SelectionId, null, VerifieAutorisationSelection, false);

			if (us.Nom != vue.Nom)
			{
				// The rename is refused when another selection of the same user and family already
				// has that name.
				if (ContexteDb.UtilisateurSelections.Any(x => x.Nom == vue.Nom && x.FamilleId == vue.FamilleId && x.UtilisateurId == vue.UtilisateurId))
				{
					throw new ErreurMetierException("Impossible de changer le nom de la sélection : le nouveau nom " + vue.Nom + " existe déjà dans cette famille de produits");
				}

				us.Nom = vue.Nom;
				ContexteDb.Entry(us).State = EntityState.Modified;
			}

			List<ProduitSelectionne> selections = ContexteDb.ProduitSelectionnes.Where(x => x.UtilisateurSelectionId == us.Id).ToList();
			foreach (ProduitSelectionne sel in selections)
			{
				// Stored product rows that the view no longer contains are removed.
				if (!vue.Contient(sel.ProduitId))
				{
					ContexteDb.Entry(sel).State = EntityState.Deleted;
					saveNeeded = true;
				}
			}

			// Products flagged Deleted in the view are not added. Whether they were removed above
			// depends on vue.Contient.
			foreach (VueProduitSelectionne selection in vue.Produits.Where(x => !x.Deleted))
			{
				// SingleOrDefault throws if two stored rows share a ProduitId.
				ProduitSelectionne existant = selections.SingleOrDefault(x => x.ProduitId == selection.ProduitId);
				if (existant == null)
				{
					ProduitSelectionne pc = new ProduitSelectionne(selection, vue.SelectionId);
					ContexteDb.ProduitSelectionnes.Add(pc);
					saveNeeded = true;
				}
				else if (existant.Indice != selection.Indice)
				{
					existant.Indice = selection.Indice;
					saveNeeded = true;
				}
			}

			// The header is marked modified when any product row changed. SaveChanges runs in
			// every case, so a rename alone is also saved.
			if (saveNeeded) ContexteDb.Entry(us).State = EntityState.Modified;
			ContexteDb.SaveChanges();
		}
		
	}
}
