/*
 * Reads supplier tariffs for products, keeping only those valid on a date and from active
 * suppliers, then trims the results to one tariff per supplier or per product. The query builders
 * return ordered IQueryables, and ReduireTarifs keeps the first row it meets for each supplier, so
 * the query order decides which tariff wins. The same repository also deletes a supplier together
 * with its dependent rows, deletes depots, reads technical sheets (one lookup uses a 60-second
 * cache), assigns local suppliers to establishments and records product exclusions per depot.
 * Every operation works through the shared ContexteDb.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Runtime.Caching;
using IxneRo;
using IxneRo.Exceptions.Metier;
using EntityFramework.Extensions;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;

#endregion 

namespace MercuDynDonnees.Repositories
{
	public partial class FournisseurRepository : Repository
	{
		/// <summary>
		/// Keeps the first tariff seen for each FournisseurId, in input order. A null
		/// fournisseursAutorises disables the supplier filter, while an empty list rejects every
		/// tariff. Example: input suppliers 3, 3, 5 gives the first tariff of supplier 3 and the
		/// tariff of supplier 5.
		/// </summary>
		private static List<Tarif> ReduireTarifs(IEnumerable<Tarif> tarifs, List<int> fournisseursAutorises)
		{
			var optimumTarifs = new List<Tarif>();
			foreach(var t in tarifs)
			{
				if(fournisseursAutorises != null && !fournisseursAutorises.Contains(t.FournisseurId))
					continue;

				if(optimumTarifs.All(x => x.FournisseurId != t.FournisseurId))
				{
					optimumTarifs.Add(t);
				}
			}

			return optimumTarifs;
		}

		/// <summary>
		/// Keeps the first tariff for each ProduitId and skips tariffs whose supplier the user
		/// excludes. A null user means no exclusion check is made.
		/// </summary>
		private static List<Tarif> ReduireTarifsParProduitId(List<Tarif> tarifs, Utilisateur user)
		{
			var optimumTarifs = new List<Tarif>();
			foreach(var t in tarifs)
			{
				if(user != null && user.EstExclus(t.Fournisseur)) continue;
				if(optimumTarifs.All(x => x.ProduitId != t.ProduitId))
				{
					optimumTarifs.Add(t);
				}
			}

			return optimumTarifs;
		}

		public IQueryable<Tarif> ObtenirRequeteTarifPour(string idProduit, string reference, DateTime date, bool inclureDepot, bool lectureSeule)
		{
			// Supplier and its Taux are eager-loaded so callers can read them from read-only
			// results.
			IQueryable<Tarif> total = ContexteDb.Tarifs
												.Include(a => a.Fournisseur)
												.Include(a => a.Fournisseur.Taux);

			if(inclureDepot)
				total = total.Include(a => a.Fournisseur.DepotFournisseurs);

			// Compares against date.Date, so the time of day is ignored. A null bound is
			// open-ended, so a tariff ending on day D still matches 10:30 on D.
			total = total.Where(t => (t.DateDebut == null || t.DateDebut <= date.Date) && (t.DateFin == null || t.DateFin >= date.Date) && t.Fournisseur.Actif);

			if (lectureSeule) total = total.AsNoTracking();

			if (idProduit != null)
				total = total.Where(x => x.ProduitId == idProduit);

			if (reference != null)
				total = total.Where(x => x.Reference == reference);

			// Ordering by supplier and then end date lets ReduireTarifs keep, for each supplier,
			// the row that sorts first by DateFin.
			return total.OrderBy(a => a.Fournisseur.FournisseurId).ThenBy(a => a.DateFin);
		}

		private Tarif ObtenirTarifPourProduitEtFournisseur(string idProduit, DateTime date, int fournisseurId)
		{
			// All rows share one supplier, so ReduireTarifs leaves at most one and SingleOrDefault
			// cannot throw. Passing the same date as both bounds selects tariffs valid on that
			// day.
			return ReduireTarifs(ObtenirTarifsPourProduitEtFournisseur(idProduit, fournisseurId, date, date, true).Include(x => x.Produit), null).SingleOrDefault();
		}

		private Tarif ObtenirTarifPourProduitEtFournisseur(string idProduit, DateTime date, int fournisseurId, bool enLectureSeule, bool avecProduit = false)
		{
			List<Tarif> total = ObtenirTarifsPourProduitEtFournisseur(idProduit, fournisseurId, date, date, enLectureSeule, avecProduit).ToList();

			// Zero or one row needs no reduction. With several rows, the earliest by DateFin is
			// kept.
			if (total.Count <= 1) return total.SingleOrDefault();

			return ReduireTarifs(total, null).SingleOrDefault();
		}

		/// <summary>
		///     Obtiens le tarif avec les referenceDepot aplani
		/// </summary>
		private Tarif ObtenirTarifPourProduitEtFournisseur(string idProduit, DateTime date, int fournisseurId, int? etablissementId)
		{
			Tarif t = ObtenirTarifPourProduitEtFournisseur(idProduit, date, fournisseurId, true);

			// A null result means either no tariff was found or the tariff is excluded for this
			// establishment. Otherwise the depot references are filled in before returning.
			if (TarifEstExclus(t, etablissementId)) return null;

			RenseignerReferenceDepot(t, etablissementId);

			return t;
		}


		public IQueryable<Tarif> ObtenirTarifsPourProduitEtFournisseur(string idProduit, int fournisseurId, DateTime dateDebut, DateTime dateFin,bool enLectureSeule, bool avecProduit = false)
		{
			var tarifs = ContexteDb.Tarifs
									.Include(a => a.Fournisseur)
									.Include(a => a.Fournisseur.Taux)
									.Where(tarif => tarif.ProduitId == idProduit && tarif.Fournisseur.FournisseurId == fournisseurId);

			// A tariff matches if both bounds are null or its period overlaps the range. A single
			// null bound is treated as open-ended.
			tarifs = tarifs.Where(tarif => ((tarif.DateDebut == null || tarif.DateDebut <= dateFin) &&
											(tarif.DateFin == null || tarif.DateFin >= dateDebut))); //Fin fixe à minuit la veille

			// Product is loaded only on request, to keep the default query lighter.
			if (avecProduit) tarifs = tarifs.Include(x => x.Produit);
			if(enLectureSeule) tarifs = tarifs.AsNoTracking();


			return tarifs.OrderBy(a => a.DateFin);
		}

		public IQueryable<Tarif> ObtenirTarifsPourProduitEtFournisseurTerminantApres(string idProduit, int fournisseurId, DateTime dateDebut, bool lectureSeule)
		{
			var tarifs = ContexteDb.Tarifs
									.Include(a => a.Fournisseur)
									.Include(a => a.Fournisseur.Taux)
									.Where(tarif => tarif.ProduitId == idProduit && tarif.Fournisseur.FournisseurId == fournisseurId);

			// Tariffs with a null end date are open-ended and match this filter.
			tarifs = tarifs.Where(tarif => tarif.DateFin == null || tarif.DateFin >= dateDebut.Date); //Fin fixe à minuit la veille

		    // Without AsNoTracking, the returned entities are tracked and can be modified and then
		    // saved.
		    if (lectureSeule) tarifs = tarifs.AsNoTracking();

			return tarifs.OrderBy(a => a.DateFin);
		}



		private List<Tarif> ObtenirTarifsPourProduit(string idProduit, DateTime date, Etablissement e)
		{
			// Read-only query that includes depots and the product, for the establishment checks
			// below.
			IQueryable<Tarif> tarifsAvecProduits = ObtenirRequeteTarifPour(idProduit, null, date, true, true).Include(p => p.Produit);

			var fournisseursAutorises = new List<int>();
			// Every row has the same product, so the first row's FamilleId decides which suppliers
			// are authorised. When there are no rows, the list stays empty and nothing is kept. e
			// must not be null.
			if (tarifsAvecProduits.Any()) fournisseursAutorises = e.FournisseursIdAutorisePour(tarifsAvecProduits.First().Produit.FamilleId);
			List<Tarif> tarifs = ReduireTarifs(tarifsAvecProduits, fournisseursAutorises);
			// Depots are loaded once for all kept suppliers and then reused for each tariff.
			List<DepotFournisseur> depotFournisseurCred = ObtenirDepotsPour(tarifs.Select(x => x.Fournisseur).ToList(), e.EtablissementId);

			// Iterates over a copy, because removing from tarifs while enumerating it would throw.
			foreach (var tarif in tarifs.ToList())
			{
				if(TarifEstExclus(tarif, depotFournisseurCred))
				{
					tarifs.Remove(tarif);
				}
				RenseignerReferenceDepot(tarif, depotFournisseurCred);
			}

			return tarifs;
		}

		public bool ProduitADejaEuUnTarif(string productId)
		{
			return ContexteDb.Tarifs.Any(x => x.ProduitId == productId);
		}

		public void SupprimerFournisseur(int fournisseurId)
		{
			// Dependent rows are deleted before the Fournisseurs row itself. The Delete()
			// extension issues its bulk delete straight to the database rather than through the
			// change tracker.
			ContexteDb.FournisseurTauxValeurs.Where(x => x.FournisseurId == fournisseurId).Delete();
			// Depot IDs are materialised first, then each depot is force-deleted, which also
			// removes any establishment preference that points to it.
			foreach(int id in ContexteDb.DepotFournisseurs.Where(x => x.FournisseurId == fournisseurId).Select(x => x.DepotFournisseurId).ToList())
				SupprimerDepot(id, true);
			ContexteDb.Tarifs.Where(x => x.FournisseurId == fournisseurId).Delete();
			ContexteDb.EtablissementChoixFournisseurs.Where(x => x.FournisseurId == fournisseurId).Delete();
			ContexteDb.EtablissementInfoFournisseurs.Where(x => x.FournisseurId == fournisseurId).Delete();
			ContexteDb.FournisseurRefSurFamilles.Where(x => x.FournisseurId == fournisseurId).Delete();
			ContexteDb.FournisseursImages.Where(x => x.FournisseurId == fournisseurId).Delete();
			ContexteDb.Fournisseurs.Where(x => x.FournisseurId == fournisseurId).Delete();

			ContexteDb.SaveChanges();
		}

		public void SupprimerDepot(int id, bool forcerSuppression)
		{
			// Unless forcerSuppression is set, a depot referenced by an establishment's
			// preferences cannot be deleted and NonSupprimableException is thrown.
			if (ContexteDb.EtablissementInfoFournisseurs.Any(x => x.DepotFournisseurId == id))
			{
				if (forcerSuppression)
					ContexteDb.EtablissementInfoFournisseurs.Where(x => x.DepotFournisseurId == id).Delete();
				else
					throw new NonSupprimableException("Ce dépôt est dans les préférences d'un établissement");
			}

			ContexteDb.DepotFournisseurs.Where(x => x.DepotFournisseurId == id).Delete();
		}




		#region Fiche technique


		/// <summary>
		///     Obtiens la fiche technique souhaitée en lecture seule - cacheé 60sec
		/// </summary>
		private ProduitFicheTech ObtenirFicheTechniqueCache(string reference, int fournisseurId, bool onlyDispo)
		{
            // The cache key holds only the supplier, so all of that supplier's sheets are cached
            // as one list. The reference and availability filters then run in memory, and
            // SingleOrDefault throws if two matching sheets share a reference.
            string clé = $"FicheTechniqueFournisseur-{fournisseurId}";

            return ObtenirCache(clé, new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(60) },
                () => ContexteDb.FichesTechniques.AsNoTracking().Where(x => x.FournisseurId == fournisseurId).ToList())
                .SingleOrDefault(x => x.Reference == reference && (!onlyDispo || x.Chemin != ConstantesGeneriques.NomFicheTechniqueIndisponible));
        }

		public ProduitFicheTech ObtenirFicheTechnique(string reference, int fournisseurId, bool lectureSeule, bool onlyDispo)
		{
			IQueryable<ProduitFicheTech> t = ContexteDb.FichesTechniques;

			if (lectureSeule) t = t.AsNoTracking();

			// FirstOrDefault tolerates duplicate sheets, unlike the cached lookup.
			return t.FirstOrDefault(x => x.Reference == reference && x.FournisseurId == fournisseurId && (!onlyDispo || x.Chemin != ConstantesGeneriques.NomFicheTechniqueIndisponible));
		}


		public string ObtenirCheminWebTechnique(string reference, int fournisseurId, string cheminWeb)
		{
			// Sheets marked as unavailable are skipped. If none remains, v is null and is passed
			// on as null.
			string v = ContexteDb.FichesTechniques.AsNoTracking().Where(x => x.Reference == reference && x.FournisseurId == fournisseurId && (x.Chemin != ConstantesGeneriques.NomFicheTechniqueIndisponible)).Select(x => x.Chemin).FirstOrDefault();
			return ProduitFicheTech.ObtenirCheminWeb(cheminWeb, v);
		}

		#endregion Fiche technique


		public bool AffecterFournisseurLocal(int fId, int etabId)
		{
			// Returns true only when a new assignment is created. An existing one returns false
			// without saving.
			var l = ContexteDb.FournisseursLocauxAffectes.FirstOrDefault(x => x.FournisseurId == fId && x.EtablissementId == etabId);

			if (l == null)
			{
				l = new FournisseurLocalAffecteA(fId, etabId);
				ContexteDb.FournisseursLocauxAffectes.Add(l);

				ContexteDb.SaveChanges();
				return true;
			}

			return false;

		}

		public int ExclureProduitPourDepot(int depotId, string tarifId)
		{
			var tarif = ObtenirTarif(tarifId, false, true);
			if (tarif == null) throw new ErreurMetierException("Changement de référence impossible : Tarif introuvable !");
			if (tarif.Reference == null) throw new ErreurMetierException("Changement de référence impossible : Référence absente sur la tarif");


			// Matching on depot, product, supplier and old reference means repeated calls reuse
			// the same exclusion row instead of adding duplicates.
			var produitExclus = ContexteDb.ProduitsExclusPourDepots.FirstOrDefault(x =>
				x.DepotFournisseurId == depotId && x.ProduitId == tarif.ProduitId &&
				x.FournisseurId == tarif.FournisseurId && x.AncienneReference == tarif.Reference);

			if (produitExclus == null)
			{
				produitExclus = new ProduitExclusPourDepot
				{
					DepotFournisseurId = depotId,
					ProduitId = tarif.ProduitId,
					FournisseurId = tarif.FournisseurId,
					AncienneReference = tarif.Reference
				};
				ContexteDb.ProduitsExclusPourDepots.Add(produitExclus);
			}

			// Clears NouvelleReference on both new and existing rows, so the product is excluded
			// rather than re-referenced.
			produitExclus.NouvelleReference = null;

			ContexteDb.SaveChanges();
			// Id is read after SaveChanges, once a newly added row has been written.
			return produitExclus.Id;
		}
	}
}
