/*
 * Manages the supplier preferences of an establishment: deleting it along with its dependent
 * supplier rows, bringing stored per-family supplier choices and per-supplier info rows in line
 * with the suppliers that currently deliver it, and toggling one choice.
 * MiseAjourDonnéesLiesFournisseurs fetches the delivering suppliers once and passes that list to
 * both reconciliation methods. Each of those deletes stale rows, inserts missing ones and saves
 * through ContexteDb as it goes. The public methods that write data check authorization first.
 */
using IxneRo.Exceptions;
using IxneRo.Exceptions.Metier;
using AutoMapper;
using EntityFramework.Extensions;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Utilisateur;
using MimeMapping;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.UI;

namespace MercuDynDonnees.Domaines
{
	public partial class DomaineUtilisateur : Domaine
	{
		#region Etablissement

		public void SupprimerEtablissement(Etablissement etablissement)
		{
			// The caller must be an admin or owner of the establishment, or hold the
			// PeutGererUserSurMercu right; otherwise UnauthorizedAccessException is thrown.
			if (!EstAutorisePourAdminOuProprietaire(etablissement) &&
				!IdentiteService.PeutGererUserSurMercu)
				throw new UnauthorizedAccessException();

			// Deletion is refused while any order still references the establishment.
			if (ContexteDb.Commandes.Any(x => x.EtablissementId == etablissement.EtablissementId))
				throw new ErreurMetierException("On ne peut pas supprimer un établissement avec des commandes");

			// First throws if no row matches, so an unknown establishment id fails here before
			// anything is deleted.
			Etablissement entite = ContexteDb.Etablissements.Include(x => x.Utilisateur)
				.First(x => x.EtablissementId == etablissement.EtablissementId);

			// The batch Delete from EntityFramework.Extensions runs against the database directly.
			// The dependent choice and info rows go before the establishment row itself.
			ContexteDb.EtablissementChoixFournisseurs.Where(x => x.EtablissementId == entite.EtablissementId).Delete();
			ContexteDb.EtablissementInfoFournisseurs.Where(x => x.EtablissementId == entite.EtablissementId).Delete();

			ContexteDb.Etablissements.Where(x => x.EtablissementId == entite.EtablissementId).Delete();

			ContexteDb.SaveChanges();
		}

		private void MiseAjourDonnéesLiesFournisseurs(Utilisateur user, Etablissement etablissement)
		{
			if (user == null)
			{
				throw new ArgumentNullException("L'utilisateur doit être indiqué");
			}

			// Only suppliers flagged Standard or Local are considered.
			var fournisseursLivrant = FournisseurRep.ListeFournisseursLivrantEtablissement(etablissement, user,
				TypeFournisseur.Standard | TypeFournisseur.Local, true);

			// Choices are reconciled before infos, and both returned lists are discarded here.
			CompleteEtObtientChoixFournisseurs(etablissement, fournisseursLivrant);
			CompleteEtObtientInfosFournisseurs(etablissement, fournisseursLivrant);
		}

		private List<EtablissementInfoFournisseur> CompleteEtObtientInfosFournisseurs(Etablissement e,
			List<FournisseurAbstrait> fournisseursLivrant)
		{
			var infoFournisseursDbList = ContexteDb.EtablissementInfoFournisseurs.Include(x => x.DepotFournisseur)
				.Where(x => x.EtablissementId == e.EtablissementId).ToList();
			var idFournisseursLivrants = fournisseursLivrant.Select(y => y.FournisseurId).ToList();

			// These are stored info rows whose supplier no longer delivers this establishment.
			var deniedFournisseurs =
				infoFournisseursDbList.Where(x => !idFournisseursLivrants.Contains(x.FournisseurId)).ToList();

			if (deniedFournisseurs.Any())
			{
				var idsASupprimer = deniedFournisseurs.Select(x => x.FournisseurId).Distinct().ToList();

				foreach (var d in deniedFournisseurs)
				{
					ContexteDb.Entry(d).State = EntityState.Deleted;
				}

				ContexteDb.SaveChanges();

				// Dropping the deleted rows by supplier id keeps the local list consistent, so the
				// loop below cannot reuse a deleted entity.
				infoFournisseursDbList.RemoveAll(x => idsASupprimer.Contains(x.FournisseurId));
			}

			//Supprimer les elements des EtablissementInfoFournisseurs qui n'appartiennent plus aux fournisseurs livrant cette etablissement
			e.InfoFournisseurs?.RemoveAll(x => !idFournisseursLivrants.Contains(x.FournisseurId));

			var result = new List<EtablissementInfoFournisseur>();
			foreach (var f in fournisseursLivrant)
			{
				var infoFournisseur = infoFournisseursDbList.FirstOrDefault(x => x.FournisseurId == f.FournisseurId);

				if (infoFournisseur == null)
				{
					DepotFournisseur depotFournisseur = null;

					infoFournisseur = new EtablissementInfoFournisseur(f.FournisseurId, e.EtablissementId);

					// A depot is assigned automatically only when exactly one active depot
					// delivers. With zero or two such depots, DepotFournisseurId stays unset.
					var depotFournisseurs = f.ObtenirDepotsLivrant(e).Where(x => x.Actif).ToList();

					if (depotFournisseurs.Count() == 1)
					{
						depotFournisseur = depotFournisseurs.First();
						infoFournisseur.DepotFournisseurId = depotFournisseur.DepotFournisseurId;
					}
					infoFournisseur.FournisseurId = f.FournisseurId;
					ContexteDb.EtablissementInfoFournisseurs.Add(infoFournisseur);
					ContexteDb.SaveChanges();

					// Detaching after the save means the Fournisseur and depot objects attached
					// next are not picked up by later SaveChanges calls.
					ContexteDb.Entry(infoFournisseur).State = EntityState.Detached;

					infoFournisseur.Fournisseur = f;

					if (depotFournisseur != null)
					{
						infoFournisseur.DepotFournisseur = depotFournisseur;
					}
				}
				else
				{
					// An existing row with no depot gets the same single-active-depot rule, except
					// when DepartementReference is 99.
					if (e.DepartementReference != 99 && infoFournisseur.DepotFournisseur == null)
					{
						var depotFournisseurs = f.ObtenirDepotsLivrant(e).Where(x => x.Actif).ToList();
						if (depotFournisseurs.Count == 1)
						{
							var depotFournisseur = depotFournisseurs.First();

							infoFournisseur.DepotFournisseurId = depotFournisseur.DepotFournisseurId;
							// The row is still tracked here, so this save persists the new
							// DepotFournisseurId before it is detached.
							ContexteDb.SaveChanges();

							ContexteDb.Entry(infoFournisseur).State = EntityState.Detached;

							infoFournisseur.DepotFournisseur = depotFournisseur;
						}
					}
				}

				result.Add(infoFournisseur);
			}

			return result;
		}

		private List<VueChoixFournisseur> CompleteEtObtientChoixFournisseurs(Etablissement e,
			List<FournisseurAbstrait> fournisseursLivrant)
		{
			var choixFournisseursDbList = ContexteDb.EtablissementChoixFournisseurs.Include(x => x.Fournisseur)
				.Where(x => x.EtablissementId == e.EtablissementId).ToList();
			var result = new List<VueChoixFournisseur>();

			var familles = ContexteDb.Familles.Include(x => x.Fournisseurs).AsNoTracking().ToList();

			var idFournisseursLivrants = fournisseursLivrant.Select(y => y.FournisseurId);

			var deniedFournisseurs =
				choixFournisseursDbList.Where(x => !idFournisseursLivrants.Contains(x.FournisseurId)).ToList();

			if (deniedFournisseurs.Any())
			{

				// The stale rows are marked Deleted one by one and removed in a single save.
				var idsASupprimer = deniedFournisseurs.Select(x => x.FournisseurId).Distinct().ToList();

				foreach(var d in deniedFournisseurs)
				{
					ContexteDb.Entry(d).State = EntityState.Deleted;
				}

				ContexteDb.SaveChanges();

				// This keeps both the entity's collection and the local list in line with the rows
				// just deleted.
				e.ChoixFournisseurs.RemoveAll(x => idsASupprimer.Contains(x.FournisseurId));

				choixFournisseursDbList.RemoveAll(x => idsASupprimer.Contains(x.FournisseurId));
			}

			// One choice exists per (family, supplier) pair where the supplier belongs to the
			// family. For example, with three families and a supplier listed in two of them, that
			// supplier yields two views.
			foreach (var famille in familles)
			{
				foreach (var f in fournisseursLivrant)
				{
					if (famille.Fournisseurs.Any(x => x.FournisseurId == f.FournisseurId))
					{
						var choixFournisseurDb = choixFournisseursDbList.FirstOrDefault(x =>
							x.FournisseurId == f.FournisseurId && x.EtablissementId == e.EtablissementId &&
							x.FamilleId == famille.FamilleId);

						// A missing pair is inserted and saved immediately, one save per new row.
						if (choixFournisseurDb == null)
						{
							choixFournisseurDb =
								new EtablissementChoixFournisseur(e.EtablissementId, f.FournisseurId, famille.FamilleId);
							ContexteDb.EtablissementChoixFournisseurs.Add(choixFournisseurDb);
							ContexteDb.SaveChanges();
						}

						var choixVue = new VueChoixFournisseur(choixFournisseurDb);

						// When the view has no name, for example because the Fournisseur
						// navigation was not loaded, the supplier's RaisonSociale is used instead.
						if (string.IsNullOrWhiteSpace(choixVue.FournisseurNom))
						{
							choixVue.FournisseurNom = f.RaisonSociale;
						}

						result.Add(choixVue);
					}
				}
			}

			return result;
		}

		public void MettreAJourChoixFournisseur(VueChoixFournisseur pref)
		{
			// The lookup uses the family, supplier and establishment ids together. Including
			// Etablissement is needed for the authorization check below.
			EtablissementChoixFournisseur choixDb = ContexteDb.EtablissementChoixFournisseurs.Include(e => e.Etablissement)
		   .FirstOrDefault(x =>
			   x.FamilleId == pref.FamilleId && x.FournisseurId == pref.FournisseurId &&
			   x.EtablissementId == pref.EtablissementId);

			if (choixDb == null)
				throw new NonTrouveException();


			// Access is allowed for an admin or owner, or for the current identity if it is
			// assigned to this establishment.
			if (!EstAutorisePourAdminOuProprietaire(choixDb.Etablissement) &&
				!EstAutoriseSiAffecte(IdentiteService.IdentityUserId, choixDb.EtablissementId))
				throw new UnauthorizedAccessException();

			// Only the Actif flag is copied from pref; its other fields are ignored.
			choixDb.Actif = pref.Actif;
			ContexteDb.Entry(choixDb).State = EntityState.Modified;
			ContexteDb.SaveChanges();
		}

		public List<VueChoixFournisseurParFamille> ObtenirChoixFournisseurs(Etablissement etablissement)
		{
			// Utilisateur must already be loaded on the entity, because the overload receives the
			// user alongside the establishment id.
			if (etablissement.Utilisateur == null)
			{
				throw new NullReferenceException("L'utilisateur doit être contenu dans l'établissement");
			}
			return ObtenirChoixFournisseurs(etablissement.EtablissementId, etablissement.Utilisateur);
		}

		#endregion
	}
}
