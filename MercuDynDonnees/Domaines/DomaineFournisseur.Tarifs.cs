/*
 * Reads supplier tariffs from the database context or through FournisseurRep, and can rewrite
 * purchase prices for a rate (taux). Rewritten entries change their TypeTarif from Fournisseur to
 * FournisseurCalcule. The export path filters tariffs by date, by active product and supplier, by
 * product kind and by the families each supplier covers. The mercuriale paths first check access,
 * then load the referenced tariffs. They then match each mercuriale line to its tariff through an
 * id read from that supplier's columns. Writes are passed straight to the repository.
 */
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Repositories;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Mercuriale;
using MoreLinq.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security;

namespace MercuDynDonnees.Domaines
{
	public partial class DomaineFournisseur : Domaine
	{

		public List<Tarif> ObtenirTarifs(string idProduit, int fournisseurId, Utilisateur utilisateur)
		{
			// Loads the product's tariffs for one supplier with its rates, sorted by DateFin.
			// Because of AsNoTracking, the price rewrites below are not tracked by the context.
			List<Tarif> result =
				ContexteDb.Tarifs
					.Include(a => a.Fournisseur)
					.Include(a => a.Fournisseur.Taux)
					.Where(p => p.ProduitId == idProduit && p.Fournisseur.FournisseurId == fournisseurId)
					.OrderBy(a => a.DateFin)
					.AsNoTracking()
					.ToList();

			if(utilisateur != null)
			{
				// Only raw supplier prices are recomputed for the user. Entries of any other
				// TypeTarif keep their stored PrixAchat.
				foreach(var item in result.Where(x => x.TypeTarif == ETypeTarif.Fournisseur))
				{
					item.PrixAchat = TarifHelper.ObtenirPrix(item, utilisateur);
					item.TypeTarif = ETypeTarif.FournisseurCalcule;
				}
			}

			return result;
		}

		public List<Tarif> ObtenirTarifsPourExport(DateTime date, string tauxId, bool lectureSeule = true)
		{
			// A non-null tauxId rewrites PrixAchat below. With tracking on, those rewrites would
			// count as modifications in the context, so that combination is refused.
			if(!lectureSeule && tauxId != null)
				throw new InvalidOperationException("Il n'est pas possible de demander des tarifs rhabillés autrement qu'en lecture seule");

			var query = ContexteDb.Tarifs
										.Where(x => x.DateDebut <= date && x.DateFin >= date && x.Produit.Actif && x.Fournisseur.Actif)
										.Include(a => a.Fournisseur)
										.Include(a => a.Produit)
										.Include(a => a.Produit.Famille);

			if(lectureSeule)
				query = query.AsNoTracking();

			var tarifs = query
										.OrderBy(a => a.DateFin)
										.ToList();

			// Suppliers come with their Taux and Familles, which are used below for the family
			// filter and for the rate lookup.
			var fournisseurs = ObtenirFournisseursMercudyn(true)
															.Where(x => x.Actif)
															.Include(x => x.Taux)
															.Include(x => x.Familles)
															.ToList();

			// Keeps only tariffs whose product TypeProduit is the text "Produit". This makes the
			// cast on the next line valid.
			tarifs.RemoveAll(x => x.Produit.TypeProduit != nameof(Produit));
			// Drops products whose own DateDebut..DateFin window does not contain the date, even
			// if the tariff's window does.
			tarifs.RemoveAll(x => ((Produit)x.Produit).DateFin < date || ((Produit)x.Produit).DateDebut > date);

			foreach(var f in fournisseurs)
			{
				// For each loaded supplier, removes its tariffs on products outside its families.
				// Tariffs of suppliers missing from this list are left as they are.
				tarifs.RemoveAll(x => x.FournisseurId == f.FournisseurId && !f.Familles.Any(fam => fam.FamilleId == x.Produit.FamilleId));
			}


			foreach(var tarif in tarifs)
			{
				// "tarif brut" is compared in lower case, so any casing of it keeps the raw price.
				if(tauxId != null && tauxId.ToLower() != "tarif brut" && tarif.TypeTarif == ETypeTarif.Fournisseur)
				{
					// Single throws if this supplier has no rate with tauxId, or more than one.
					var taux = fournisseurs
											.Where(x => x.FournisseurId == tarif.FournisseurId)
											.SelectMany(x => x.Taux)
											.Single(x => x.TauxId == tauxId);

					tarif.PrixAchat = TarifHelper.ObtenirPrix(tarif.PrixAchat, taux);
					tarif.TypeTarif = ETypeTarif.FournisseurCalcule;
				}
			}

			return tarifs;
		}


		public ResultatOperation AjouterOuModifierTarifs(IEnumerable<Tarif> tarifs, Action eventUnTraite, int batchSize, bool historisationManuelle, bool effacerDejaPresent, bool ignorerValiditeDate = false)
		{
			// The flags are passed in a different order from this method's parameters, with
			// batchSize last.
			return FournisseurRep.AjouterOuModifierTarifs(tarifs, eventUnTraite, historisationManuelle, ignorerValiditeDate, effacerDejaPresent, batchSize);
		}

		public string AjouterOuModifierTarif(Tarif tarif)
		{
			// Saves the single tariff immediately, using a fresh ResultatOperation.
			return FournisseurRep.AjouterOuModifierTarif(tarif, TypeSauvegardeDonnees.Immediate, new ResultatOperation(), false);
		}

		public string CreerTarif(Tarif tarif)
		{
			return FournisseurRep.CreerTarif(tarif);
		}

		public List<Fournisseur> ListeFournisseursLivrant(Utilisateur u, bool lectureSeule)
		{
			return FournisseurRep.ListeFournisseursLivrant(u, lectureSeule);
		}

		public List<FournisseurAbstrait> ListeFournisseursLivrant(int etablissementId, IUtilisateur user, bool lectureSeule)
		{
			return FournisseurRep.ListeFournisseursLivrantEtablissement(etablissementId, user, TypeFournisseur.Standard | TypeFournisseur.Local, true);
		}

		public List<Tarif> ObtenirOffresFournisseursCourantesPour(List<string> produitsTrouves, string taux)
		{
			// Asks for the tariffs valid at the current local time. The product filter is applied
			// on the returned query before it runs.
			var requete = FournisseurRep.ObtenirRequeteTarifPour(null, null, DateTimeOffset.Now.LocalDateTime, false, true);
			var liste = requete.Where(x => produitsTrouves.Contains(x.ProduitId)).ToList();

			foreach(var i in liste)
				TarifHelper.CalculerPrixPour(i, taux);

			return liste;
		}

		public List<DetailOffreFournisseurParProduit> ObtenirOffresFournisseurPour(List<string> produitIds, int fournisseurId, Utilisateur user, int etablissementId)
		{
			// The user is required because its TauxId prices each offer.
			if(user == null)
				throw new ArgumentNullException("Il faut indiquer un user ! (pour le taux)");

			var resultats = new List<DetailOffreFournisseurParProduit>();

			foreach(var pId in produitIds)
			{
				var offreFournisseurParProduit = new DetailOffreFournisseurParProduit(pId);
				var tarif = FournisseurRep.ObtenirTarifPourProduit(pId, fournisseurId, etablissementId, user);
				var produit = ProduitRep.ObtenirProduit(pId, false);

				// Products without a tariff from this supplier for the establishment are left out
				// of the result.
				if(tarif != null)
				{
					FournisseurRep.RenseignerReferenceDepot(tarif, etablissementId);
					offreFournisseurParProduit.RemplirDetail(1, user.TauxId, tarif, produit.TauxTVA);
					resultats.Add(offreFournisseurParProduit);
				}
			}

			return resultats;
		}

		public Dictionary<string, Tuple<ProduitMinimum, Tarif>> ObtenirTarifsPourMercuriale(int familleId, int fournisseurId, VueMercuriale mercuriale, List<string> idProduitaExclure = null)
		{
			if(idProduitaExclure == null)
				idProduitaExclure = new List<string>();

			var tarifs = ObtenirTarifsReferencesPourFamille(familleId, fournisseurId, mercuriale.DateMercuriale);

			return ObtenirTarifsPour(familleId, fournisseurId, mercuriale, idProduitaExclure, tarifs);
		}

		private Dictionary<string, Tuple<ProduitMinimum, Tarif>> ObtenirTarifsPour(int familleId, int fournisseurId, VueMercuriale mercuriale, List<string> idProduitaExclure, List<Tarif> tarifs)
		{
			var id = new Dictionary<string, Tuple<ProduitMinimum, Tarif>>();

			// Position of the supplier among the mercuriale's suppliers. Together with
			// NbColParFournisseur, it locates that supplier's tariff id on each line.
			var indexFournisseur = mercuriale.ObjetsFournisseurs.FindIndex(x => x.FournisseurId == fournisseurId);

			foreach(var l in mercuriale.LigneProduits)
			{
				var produit = new ProduitMinimum(l, familleId);
				if(idProduitaExclure.Contains(produit.Id))
					continue;

				var tId = MercurialeHelper.ObtenirTarifId(l, indexFournisseur, mercuriale.NbColParFournisseur);
				var tarif = tarifs.FirstOrDefault(x => x.Id == tId);

				// A familleId of -1 means the lines may span several families. Each product line
				// then takes its family from its tariff's product, or else from the database. For
				// example, a line with no tariff found falls back to the Produits lookup.
				if(familleId == -1 && produit.Hierarchie == EHierarchieProduit.Produit)
				{
					if(tarif != null && tarif.Produit != null)
						produit.FamilleId = tarif.Produit.FamilleId;

					if(produit.FamilleId == -1)
						produit.FamilleId = ContexteDb.Produits.Single(x => x.Id == produit.Id).FamilleId;
				}

				// Add throws if two mercuriale lines give the same product id.
				id.Add(produit.Id, new Tuple<ProduitMinimum, Tarif>(produit, tarif));

			}

			return id;
		}

		public Dictionary<string, Tuple<ProduitMinimum, Tarif>> ObtenirTarifsPourProduits(int fournisseurId, VueMercuriale mercuriale, List<int> famillesAutorisees)
		{
			var tarifs = ObtenirTarifsReferencesPour(mercuriale.ObtenirIdProduits(), fournisseurId, mercuriale.DateMercuriale);

			var res = ObtenirTarifsPour(-1, fournisseurId, mercuriale, new List<string>(), tarifs);

			if(famillesAutorisees != null)
				res = res.Where(pair => famillesAutorisees.Contains(pair.Value.Item1.FamilleId)).ToDictionary(pair => pair.Key, pair => pair.Value);

			return res;
		}

		private List<Tarif> ObtenirTarifsReferencesPour(List<string> idProduits, int fournisseurId, DateTime dateTarif)
		{
			// Access is granted to Mercu admins, to the AccesBase100 role, or to users of this
			// supplier. Anyone else gets UnauthorizedAccessException.
			if(!IdentiteService.EstAdminSurMercu)
			{
				if(!IdentiteService.Roles.Contains("AccesBase100"))
				{
					if(!EstUtilisateurDuFournisseur(fournisseurId))
						throw new UnauthorizedAccessException();
				}
			}

			return FournisseurRep.ObtenirTarifsPourProduits(idProduits, fournisseurId, null, true, dateTarif);
		}

		public List<Tarif> ObtenirTarifsReferencesPourFamille(int? familleId, int fournisseurId, DateTime dateTarif)
		{
			// Same access rule as ObtenirTarifsReferencesPour, applied before the family query.
			if(!IdentiteService.EstAdminSurMercu)
			{
				if(!IdentiteService.Roles.Contains("AccesBase100"))
				{
					if(!EstUtilisateurDuFournisseur(fournisseurId))
						throw new UnauthorizedAccessException();
				}
			}

			return FournisseurRep.ObtenirTarifPourFamille(familleId, fournisseurId, dateTarif);
		}
	}
}
