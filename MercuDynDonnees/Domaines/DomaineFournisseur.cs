/*
 * Reads and updates supplier records, supplier price entries (tarifs) and each supplier's
 * per-family rank, using the shared EF context and a FournisseurRepository. Most queries delegate
 * to the repository, while CalculerIndices, SupprimerTarif and the tarif lookups query ContexteDb
 * directly. Single-item lookups turn a null result into NonTrouveException. A lectureSeule flag
 * makes the query non-tracking, so its entities are not saved by a later SaveChanges.
 * Local-supplier queries first check that the caller is an admin or assigned to the establishment.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IxneRo.Exceptions;
using IxneRo.Exceptions.Metier;
using IxneRo.Interface;
using MercuDynDonnees;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Infrastructure;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Properties;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues.Fournisseur;

namespace MercuDynDonnees.Domaines
{
	public partial class DomaineFournisseur : Domaine
	{
		/// <summary>
		/// Accepts an injected repository. Without one, it builds a repository on the same context,
		/// with an AzureBlob named "test" when a debugger is attached and "fichestech" otherwise.
		/// </summary>
		public DomaineFournisseur(MercuDynContexte contexteDb, IIdentityService identiteService, FournisseurRepository fournisseurRepository = null) : base(contexteDb, identiteService)
		{
			this.FournisseurRep = fournisseurRepository ?? new FournisseurRepository(contexteDb, new AzureBlob(System.Diagnostics.Debugger.IsAttached ? "test" : "fichestech"));
		}

		/// <summary>
		/// Gets the products of the single given gamme as of today's date and collects their family
		/// ids. It then checks whether the supplier has a reference row on any of those families.
		/// If the gamme yields no products, the id list is empty and the result is false.
		/// </summary>
		public bool AProduitDansGamme(int fournisseurId, int gammeId)
		{
			var queryProduit = this.ProduitRep.ObtenirProduitsGammes(new List<int> { gammeId }, DateTimeOffset.Now.Date, true);
			// The ids are materialised so that Contains in the next query becomes a list of SQL
			// parameters instead of a nested query.
			var idFamilles = queryProduit.Select(x => x.FamilleId).ToList();
			return ContexteDb.FournisseurRefSurFamilles
				.Where(x => x.FournisseurId == fournisseurId)
				.Any(x => idFamilles.Contains(x.FamilleId));
		}

		public List<Gamme> ObtenirGammesAyantPropos(int fournisseurId)
		{
			return FournisseurRep.ObtenirGammesAyantPropos(fournisseurId);
		}

		public IQueryable<Fournisseur> ObtenirFournisseurs(bool avecTaux, bool lectureSeule, bool actifSeulement, bool onlyMercuComparative, bool onlySpeciaux = false)
		{
			// The repository takes actifSeulement before avecTaux, so the flags are reordered
			// here. OfType keeps only standard suppliers and drops local ones.
			return FournisseurRep.ObtenirStandardsAbstrait(actifSeulement, avecTaux, lectureSeule, onlyMercuComparative, onlySpeciaux).OfType<Fournisseur>();
		}

		public IQueryable<FournisseurAbstrait> ObtenirFournisseursAbstraits(bool avecTaux, bool lectureSeule, bool actifSeulement, bool onlyMercuComparative, bool onlySpeciaux = false)
		{
			return FournisseurRep.ObtenirStandardsAbstrait(actifSeulement, avecTaux, lectureSeule, onlyMercuComparative, onlySpeciaux);
		}

		public IQueryable<Fournisseur> ObtenirFournisseursMercudyn(bool lectureSeule)
		{
			// Fixed flags: inactive suppliers are included, rates are not loaded, and only the
			// onlyMercuComparative subset is returned.
			return FournisseurRep.ObtenirStandardsAbstrait(false, false, lectureSeule, true, false).OfType<Fournisseur>();
		}

		/// <summary>
		/// Ranks the suppliers inside each family and writes the rank to
		/// FournisseurRefSurFamille.Indice, with a single SaveChanges at the end. A tarif counts
		/// only if its product is neither client nor local, is active and belongs to the family,
		/// and both the product's and the tarif's date ranges contain today. Suppliers are sorted
		/// by the number of counted "top" products, then by the number of all counted tarifs, both
		/// descending. For example, C (5 tops, 6 tarifs), B (3, 12) and A (3, 10) get ranks 1, 2
		/// and 3.
		/// </summary>
		public void CalculerIndices()
		{
			List<Famille> familles = ContexteDb.Familles.ToList();
			List<Tuple<int, int, int>> list = new List<Tuple<int, int, int>>();
			foreach (Famille famille in familles)
			{
				// Tarifs and their products are loaded eagerly so that the counts below run in
				// memory on the loaded graph.
				List<FournisseurRefSurFamille> list2 = ContexteDb.FournisseurRefSurFamilles.Where((FournisseurRefSurFamille f) => f.FamilleId == famille.FamilleId).Include(f => from t in f.Fournisseur.Tarifs
																																											 select t.Produit).ToList();
				foreach (FournisseurRefSurFamille item in list2)
				{
					// Item1 is the supplier id, Item2 the top count and Item3 the total count. The
					// casts to Produit come after the client and local checks, which short-circuit
					// first.
					list.Add(new Tuple<int, int, int>(item.FournisseurId, item.Fournisseur.Tarifs.Count((Tarif t) => !t.Produit.EstProduitClient && !t.Produit.EstProduitLocal && t.Produit.Actif && ((Produit)t.Produit).EstTop && t.Produit.FamilleId == famille.FamilleId && ((Produit)t.Produit).DateDebut <= DateTimeOffset.Now.Date && ((Produit)t.Produit).DateFin >= DateTimeOffset.Now.Date && t.DateDebut <= DateTimeOffset.Now.Date && t.DateFin >= DateTimeOffset.Now.Date), item.Fournisseur.Tarifs.Count((Tarif t) => !t.Produit.EstProduitClient && !t.Produit.EstProduitLocal && t.Produit.Actif && t.Produit.FamilleId == famille.FamilleId && ((Produit)t.Produit).DateDebut <= DateTimeOffset.Now.Date && ((Produit)t.Produit).DateFin >= DateTimeOffset.Now.Date && t.DateDebut <= DateTimeOffset.Now.Date && t.DateFin >= DateTimeOffset.Now.Date)));
				}
				// The rank counter restarts at zero for each family, so ranks run from 1 to the
				// number of suppliers in that family.
				int num = 0;
				foreach (Tuple<int, int, int> item2 in from i in list
													   orderby i.Item2 descending, i.Item3 descending
													   select i)
				{
					Tuple<int, int, int> nbTops = item2;
					list2.SingleOrDefault((FournisseurRefSurFamille f) => f.FournisseurId == nbTops.Item1).Indice = ++num;
				}
				// Clearing the list keeps one family's counts out of the next family's ranking.
				list.Clear();
			}
			ContexteDb.SaveChanges();
		}

		public Fournisseur ObtenirFournisseursParNomCourt(bool avecTaux, bool lectureSeule, bool actifSeulement, string nomCourt)
		{
			// Single throws when no supplier or more than one supplier has this short name. Here
			// onlyMercuComparative is false.
			return (from x in FournisseurRep.ObtenirStandardsAbstrait(actifSeulement, avecTaux, lectureSeule, false, false).OfType<Fournisseur>()
					where x.NomCourt == nomCourt
					select x).Single();
		}

		/// <summary>
		/// Combines the onlyMercuComparative standard suppliers with the establishment's local
		/// suppliers. The local part throws UnauthorizedAccessException when the caller is neither
		/// an admin nor assigned to etabId.
		/// </summary>
		public List<FournisseurAbstrait> ObtenirFournisseursLocauxEtStandards(int etabId, bool avecTaux, bool lectureSeule, bool actifSeulement)
		{
			List<FournisseurAbstrait> list = new List<FournisseurAbstrait>();
			list.AddRange(ObtenirFournisseurs(avecTaux, lectureSeule, actifSeulement, true));
			list.AddRange(ObtenirFournisseurLocaux(etabId, lectureSeule, actifSeulement));
			return list;
		}

		public IQueryable<FournisseurLocal> ObtenirFournisseurLocaux(int etabId, bool lectureSeule, bool actifSeulement)
		{
			if (!EstAutorisePourAdminOuAffecte(etabId))
			{
				throw new UnauthorizedAccessException();
			}
			return FournisseurRep.ObtenirFournisseursLocaux(etabId, actifSeulement, lectureSeule);
		}

		/// <summary>
		/// Collects the distinct ids of suppliers available to a user across their active
		/// establishments, in the order first seen. Ids the user excludes are skipped. With no
		/// active establishment, the result is empty. Single throws if the user does not exist.
		/// </summary>
		public List<int> ObtenirFournisseursIdsPour(int utilisateurId)
		{
			List<int> list = new List<int>();
			List<FournisseurAbstrait> list2 = new List<FournisseurAbstrait>();
			Utilisateur utilisateur = ContexteDb.Utilisateurs.Include((Utilisateur x) => x.Etablissements).AsNoTracking()
				.Single((Utilisateur x) => x.UtilisateurId == utilisateurId);
			foreach (Etablissement item in from x in utilisateur.Etablissements
										   where x.Actif
										   select x)
			{
				list2.Clear();
				// The active standard suppliers are the same for every establishment. They are
				// read again on each pass, and the Contains check below prevents duplicate ids.
				list2.AddRange(FournisseurRep.ObtenirStandardsAbstrait(true, false, true, false, false).ToList());
				// Reads the repository directly, so the authorization check in
				// ObtenirFournisseurLocaux does not apply here.
				list2.AddRange(FournisseurRep.ObtenirFournisseursLocaux(item.EtablissementId, true, true));
				foreach (FournisseurAbstrait item2 in list2)
				{
					if (!list.Contains(item2.FournisseurId) && !utilisateur.EstFournisseurExclus(item2.FournisseurId))
					{
						list.Add(item2.FournisseurId);
					}
				}
			}
			return list;
		}

		public List<FournisseurMinimum> ObtenirFournisseursMinimum(int? etabId, bool actifSeul)
		{
			return FournisseurRep.ObtenirMinimums(etabId, actifSeul).ToList();
		}

		public FournisseurMinimum ObtenirFournisseurMinimum(int fournisseurId, bool lectureSeule)
		{
			return FournisseurRep.ObtenirMinimum(fournisseurId, lectureSeule);
		}

		public List<VueFournisseurListe> ObtenirVuefournisseurListe()
		{
			List<VueFournisseurListe> list = new List<VueFournisseurListe>();
			// Includes inactive suppliers and loads their rates for the list view.
			foreach (Fournisseur item in ObtenirFournisseurs(avecTaux: true, lectureSeule: true, actifSeulement: false, onlyMercuComparative: false))
			{
				VueFournisseurListe item2 = new VueFournisseurListe(item);
				list.Add(item2);
			}
			return list;
		}

		public FournisseurAbstrait ObtenirFournisseur(int id, bool sec, bool lectureSeule)
		{
			FournisseurAbstrait fournisseurAbstrait = FournisseurRep.Obtenir(id, sec, lectureSeule);
			if (fournisseurAbstrait == null)
			{
				throw new NonTrouveException();
			}
			return fournisseurAbstrait;
		}

		/// <summary>
		/// Local suppliers fail the cast, so they raise NonTrouveException just like a missing id.
		/// </summary>
		public FournisseurAbstrait ObtenirFournisseurStandard(int id, bool sec, bool lectureSeule)
		{
			Fournisseur fournisseur = FournisseurRep.Obtenir(id, sec, lectureSeule) as Fournisseur;
			if (fournisseur == null)
			{
				throw new NonTrouveException();
			}
			return fournisseur;
		}

		public FournisseurAbstrait ObtenirFournisseur(string raisonSociale)
		{
			FournisseurAbstrait fournisseurAbstrait = FournisseurRep.Obtenir(raisonSociale);
			if (fournisseurAbstrait == null)
			{
				throw new NonTrouveException();
			}
			return fournisseurAbstrait;
		}

		public Fournisseur ObtenirFournisseurParNomCourt(string nomCourt)
		{
			Fournisseur fournisseur = FournisseurRep.ObtenirParNomCourt(nomCourt);
			if (fournisseur == null)
			{
				throw new NonTrouveException();
			}
			return fournisseur;
		}

		public FournisseurLocal ObtenirFournisseurLocalParNomCourt(string nomCourt)
		{
			FournisseurLocal fournisseurLocal = FournisseurRep.ObtenirLocalParNomCourt(nomCourt);
			if (fournisseurLocal == null)
			{
				throw new NonTrouveException();
			}
			return fournisseurLocal;
		}

		/// <summary>
		/// Deletes a tarif only if it exists and its type is ETypeTarif.Cient; otherwise it throws.
		/// For a client or local product, the caller must be an admin or the owner. For other
		/// product types, no ownership check is made. The change is saved immediately.
		/// </summary>
		public void SupprimerTarif(string tarifId)
		{
			Tarif tarif = ContexteDb.Tarifs.Include((Tarif x) => x.Produit).FirstOrDefault((Tarif x) => x.Id == tarifId);
			if (tarif == null)
			{
				throw new NonTrouveException("Tarif " + tarifId + " non trouvé");
			}
			if (tarif.TypeTarif != ETypeTarif.Cient)
			{
				throw new NonSupprimableException("On ne peut supprimer qu'un tarif hors marché");
			}
			ProduitClient produitClient = tarif.Produit as ProduitClient;
			ProduitLocal produitLocal = tarif.Produit as ProduitLocal;
			if ((produitClient != null && !EstAutorisePourAdminOuProprietaire(produitClient)) || (produitLocal != null && !EstAutorisePourAdminOuProprietaire(produitLocal)))
			{
				throw new NonSupprimableException("Vous n'avez pas l'autorisation de supprimer ce tarif");
			}
			ContexteDb.Entry(tarif).State = EntityState.Deleted;
			ContexteDb.SaveChanges();
		}

		public bool ProduitADejaEuUnTarif(string productId)
		{
			return FournisseurRep.ProduitADejaEuUnTarif(productId);
		}

		/// <summary>
		/// Loads a tarif with its product and its supplier's rates. When mercuriale is non-empty,
		/// it replaces PrixAchat with the price from TarifHelper and marks the tarif as
		/// FournisseurCalcule. On a tracked entity, those changes would be written by a later
		/// SaveChanges on this context.
		/// </summary>
		public Tarif ObtenirTarif(string tarifId, [CanBeNull] string mercuriale, bool lectureSeule)
		{
			IQueryable<Tarif> queryable = ContexteDb.Tarifs.Include((Tarif x) => x.Produit).Include((Tarif x) => x.Fournisseur.Taux);
			if (lectureSeule)
			{
				queryable = queryable.AsNoTracking();
			}
			Tarif tarif = queryable.FirstOrDefault((Tarif x) => x.Id == tarifId);
			if (tarif != null && !string.IsNullOrEmpty(mercuriale))
			{
				tarif.PrixAchat = TarifHelper.ObtenirPrix(tarif, mercuriale);
				tarif.TypeTarif = ETypeTarif.FournisseurCalcule;
			}
			return tarif;
		}

		/// <summary>
		/// Matches on supplier and product, and also on the exact DateDebut when one is given. If
		/// several tarifs match, FirstOrDefault applies no ordering to pick between them. Null is
		/// returned when nothing matches, and the mercuriale pricing is applied as in the overload
		/// above.
		/// </summary>
		public Tarif ObtenirTarif(int fournisseurId, string produitId, DateTime? dateDebut, [CanBeNull] string mercuriale, bool lectureSeule)
		{
			IQueryable<Tarif> queryable = ContexteDb.Tarifs.Include((Tarif x) => x.Produit).Include((Tarif x) => x.Fournisseur.Taux)
				.Where((Tarif x) => x.FournisseurId == fournisseurId && x.ProduitId == produitId);
			if (dateDebut.HasValue)
			{
				queryable = queryable.Where((Tarif x) => x.DateDebut == dateDebut);
			}
			if (lectureSeule)
			{
				queryable = queryable.AsNoTracking();
			}
			Tarif tarif = queryable.FirstOrDefault();
			if (tarif != null && !string.IsNullOrEmpty(mercuriale))
			{
				tarif.PrixAchat = TarifHelper.ObtenirPrix(tarif, mercuriale);
				tarif.TypeTarif = ETypeTarif.FournisseurCalcule;
			}
			return tarif;
		}

		/// <summary>
		/// Exact match on Reference for one supplier. The results are tracked.
		/// </summary>
		public List<Tarif> ObtenirTarifParCode(string code, int fournisseurId)
		{
			return (from x in ContexteDb.Tarifs
					where x.FournisseurId == fournisseurId && x.Reference == code
					select x).ToList();
		}

		public Tarif ObtenirTarifEnCours(string produitId, int fournisseurId, Utilisateur user = null, bool avecProduit = false)
		{
			return FournisseurRep.ObtenirTarifPourProduit(produitId, fournisseurId, user, true, avecProduit);
		}

		public Tarif ObtenirTarifEnCoursParReference(int fournisseurId, string reference, string taux)
		{
			// Uses the current local date and time as the reference moment for the lookup.
			return FournisseurRep.ObtenirTarifParReference(fournisseurId, reference, taux, DateTimeOffset.Now.LocalDateTime);
		}

		/// <summary>
		/// When fournisseurId is null, every tarif is returned. The query is left open so callers
		/// can compose it further.
		/// </summary>
		public IQueryable<Tarif> ObtenirTarifs(int? fournisseurId, bool lectureSeule)
		{
			IQueryable<Tarif> queryable = ContexteDb.Tarifs.AsQueryable();
			if (fournisseurId.HasValue)
			{
				queryable = queryable.Where((Tarif p) => p.FournisseurId == fournisseurId);
			}
			if (lectureSeule)
			{
				queryable = queryable.AsNoTracking();
			}
			return queryable;
		}

		public IQueryable<Tarif> ObtenirTarifs(string idProduit, int fournisseurId, string refFournisseur, bool lectureSeule)
		{
			// All three conditions must match, so a null refFournisseur or idProduit only matches
			// rows where that column is null, given EF's null-comparison translation.
			IQueryable<Tarif> queryable = ContexteDb.Tarifs.Where((Tarif p) => p.ProduitId == idProduit && p.Fournisseur.FournisseurId == fournisseurId && p.Reference == refFournisseur);
			if (lectureSeule)
			{
				queryable = queryable.AsNoTracking();
			}
			return queryable;
		}
	}
}
