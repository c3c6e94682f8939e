/*
 * Reads user-related data. Establishment access combines link-table entries with establishments
 * the user owns, and the id list is cached for fifteen seconds through the base class. The other
 * queries are returned as IQueryable, so callers can keep composing them before execution.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Runtime.Caching;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Repositories
{
	public class UtilisateurRepository : Repository
	{
		public UtilisateurRepository(MercuDynContexte contexteDb) : base(contexteDb)
		{


		}

		public string ObtenirTauxPour(int userId)
		{
			// First throws when the user does not exist.
			return ContexteDb.Utilisateurs.First(x => x.UtilisateurId == userId).TauxId;
		}
		/// <summary>
		/// Obtient la liste des établissement ou l'utilisateur à accès 
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="actifUniquement">Retourne uniquement ceux qui sont actif</param>
		/// <returns></returns>
		public IQueryable<Etablissement> ObtenirEtablissementsPour(int userId, bool actifUniquement)
		{

			//On appel la méthode qui retourne la liste d'Id et on prepare la commande pour retourner la liste complète
			var ids = ObtenirListeIdEtablissementPour(userId, actifUniquement);
			// The cached id list is sent to the database as a list of values. The active filter is
			// applied again on the establishments themselves.
			var queryListe = ContexteDb.Etablissements.Where(x => ids.Contains(x.EtablissementId));
			if (actifUniquement)
			{
				queryListe = queryListe.Where(x => x.Actif);
			}

			return queryListe;
		}

		public List<int> ObtenirListeIdEtablissementPour(int userId, bool actifUniquement)
		{
			// The key is user id and flag, so user 42 with active-only gives "42-True". Active and
			// full lists are cached separately.
			var key = $"{userId}-{actifUniquement}";
			// Absolute expiry means changes to access rights can stay invisible for up to fifteen
			// seconds.
			var cip = new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(15) };

			return ObtenirCache(key, cip, () => ListeIdEtablissement(userId, actifUniquement));
		}

		/// <summary>
		/// Merges ids from the user-establishment links with ids of establishments whose
		/// UtilisateurId is the user. Links [3,5] and owned [5,8] give [3,5,8].
		/// </summary>
		private List<int> ListeIdEtablissement(int userId, bool actifUniquement)
		{
			var queryUepu = ContexteDb.EtablissementParUtilisateurs.AsNoTracking().Where(x => x.UtilisateurId == userId);
			if (actifUniquement)
			{
				queryUepu = queryUepu.Where(x => x.Etablissement.Actif);
			}
			var idEtabList = queryUepu.Select(x => x.EtablissementId).ToList();
			var queryEtab = ContexteDb.Etablissements.AsNoTracking().Where(x => x.UtilisateurId == userId);
			if (actifUniquement)
			{
				queryEtab = queryEtab.Where(x => x.Actif);
			}
			idEtabList.AddRange(queryEtab.Select(x => x.EtablissementId));
			return idEtabList.Distinct().ToList();
		}

		public List<string> ObtenirProduitsExclusPour(int utilisateurId, int utilisateurPrincipalId)
		{
			return ObtenirUtilisateurProduitExclusionPour(utilisateurId, utilisateurPrincipalId).AsNoTracking().Select(x => x.ProduitId).ToList();
		}

		public IQueryable<UtilisateurProduitExclusion> ObtenirUtilisateurProduitExclusionPour(int utilisateurId, int utilisateurPrincipalId)
		{
			var query = ContexteDb.UtilisateurProduitExclusions.AsNoTracking().AsQueryable();
			// A user who is their own principal gets only their own exclusions. Otherwise the
			// exclusions of both the user and the principal are combined.
			if (utilisateurId == utilisateurPrincipalId)
			{
				query = query.Where(x => x.UtilisateurId == utilisateurId);
			}
			else
			{
				query = query.Where(x => x.UtilisateurId == utilisateurId || x.UtilisateurId == utilisateurPrincipalId).Distinct();
			}

			return query;
		}

		/// <summary>
		/// Results are tracked unless lectureSeule is set; tracked entities can be changed and
		/// saved through the context.
		/// </summary>
		public IQueryable<LogConnexion> ObtenirConnexions(bool lectureSeule)
		{
			var query = ContexteDb.LogConnexions.AsQueryable();
			if (lectureSeule)
			{
				query = query.AsNoTracking();
			}

			return query;

		}

	}
}
