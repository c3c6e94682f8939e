/*
 * Maintains the mapping between local suppliers and products and their codes in a third-party
 * application, scoped per user and per third-party application id.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using EntityFramework.Caching;
using EntityFramework.Extensions;
using MercuDynDonnees.Modeles.IntegrationTiers;

namespace MercuDynDonnees.Repositories
{
	internal class TiersAppRepository : Repository
	{
		public TiersAppRepository(MercuDynContexte contexteDb) : base(contexteDb)
		{
		}

		/// <summary>
		/// Upserts on the tiers id, local supplier id and user id. An existing row only gets its
		/// third-party supplier code replaced. SaveChanges runs before the Id is read, so a new row
		/// returns its generated key. More than one matching row makes SingleOrDefault throw.
		/// </summary>
		public int AjouterModifierFournisseur(string tiersId, int veltavikFourId, string tiersFourId, int utilisateurId)
		{
			if (string.IsNullOrEmpty(tiersFourId))
			{
				throw new ArgumentNullException("L'ID fournisseur tiers ne doit pas être nul");
			}

			var tiersFournisseur = ContexteDb.TiersFournisseurs.SingleOrDefault(x => x.AgapFournisseurId == veltavikFourId && x.TiersApplicatifId == tiersId && x.UtilisateurId == utilisateurId);
			if (tiersFournisseur == null)
			{
				tiersFournisseur = new TiersFournisseur(tiersId, veltavikFourId, utilisateurId, tiersFourId);
				ContexteDb.TiersFournisseurs.Add(tiersFournisseur);
			}
			else
			{
				tiersFournisseur.FournisseurTiersId = tiersFourId;
			}
			ContexteDb.SaveChanges();
			return tiersFournisseur.Id;
		}

		public void SupprimerFournisseur(string tiersappId, int fournisseurId, int utilisateurId)
		{
			// Runs a set-based delete through EntityFramework.Extensions without loading the rows,
			// so SaveChanges is not involved.
			ContexteDb.TiersFournisseurs.Where(x => x.TiersApplicatifId == tiersappId && x.AgapFournisseurId == fournisseurId && x.UtilisateurId == utilisateurId).Delete();
		}

		/// <summary>
		/// Returns null when no mapping matches and throws when several do. Rows are read without
		/// tracking.
		/// </summary>
		public string ObtenirEquivProduitPour(string codeTiers, int utilisateurId, string produitId, int? fournisseurId)
		{
			return ContexteDb.TiersProduits.AsNoTracking()
				.Where(x => x.TiersApplicatifId == codeTiers && x.UtilisateurId == utilisateurId && x.AgapProduitId == produitId && x.FournisseurId == fournisseurId)
				.SingleOrDefault()?.ProduitTiersId;
		}
	}
}
