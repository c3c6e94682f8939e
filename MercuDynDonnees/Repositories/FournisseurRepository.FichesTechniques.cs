/*
 * Attaches a technical sheet, given as a file or as a link, to a supplier's price proposals for a
 * product reference, creating the proposals from current tariffs when none exist yet. It also
 * lists products that have no proposal at a date, caches the standard supplier list and resets a
 * proposal to AValider. Both AssocierFicheTechAPropo overloads hand the matching to
 * PropositionsCorrespondantes, which saves any new proposals before the caller sets FicheTech and
 * saves again. Every method works through the shared ContexteDb context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using IxneRo;
using IxneRo.Infrastructure;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.Repositories
{
	public partial class FournisseurRepository : Repository
	{
		#region Fiches techniques

		public ERetourAssociationFtPropo AssocierFicheTechAPropo(int userFournisseurId, DateTime dateActivation, FileInfo file, int fournisseurId)
		{
			List<PropositionTarif> propositions;

			// The reference is the file name without its extension, so "AB12.pdf" searches for
			// "AB12".
			string reference = Path.GetFileNameWithoutExtension(file.Name);

			ERetourAssociationFtPropo retour = PropositionsCorrespondantes(out propositions, userFournisseurId, reference, dateActivation, fournisseurId);

			// Any other result skips the upload, leaves the file in place and saves nothing more
			// here.
			if (retour == ERetourAssociationFtPropo.Creee || retour == ERetourAssociationFtPropo.Associee)
			{
				foreach (var propositionTarif in propositions)
				{
					// For supplier 42 the stored path is "42/AB12.pdf", and the file is uploaded
					// to "Props\42/AB12.pdf".
					propositionTarif.FicheTech = $"{propositionTarif.FournisseurId}/{file.Name}";
					propositionTarif.SetStatut(EStatutPropositionTarif.EnCreation);
					GestionFichierFt.Upload(file.FullName, $"Props\\{propositionTarif.FicheTech}");
				}

				// The local file is deleted only after every upload has run, so an exception from
				// Upload skips both the delete and the save.
				File.Delete(file.FullName);

				ContexteDb.SaveChanges();
			}

			return retour;

		}

		/// <summary>
		/// Searches only the suppliers managed by the user, or every one of them when fournisseurId
		/// is -1. Found proposals give Associee, unless one has a status other than EnCreation or
		/// Refusee, which gives NonModifiable. With no proposal, one is built from each open tariff
		/// and the result is Creee. The result is Introuvable when there is no tariff, and
		/// AutrePropositionExistante when the product already has a proposal at dateActivation.
		/// </summary>
		private ERetourAssociationFtPropo PropositionsCorrespondantes(out List<PropositionTarif> propositions, int userFournisseurId, string reference, DateTime dateActivation, int fournisseurId)
		{
			// Stored references are compared with slashes stripped, so the searched one is too.
			reference = reference?.Replace("/", "");
			propositions = new List<PropositionTarif>();
			var f = ContexteDb.FournisseursGeresPar.AsNoTracking().Where(x => x.UtilisateurFournisseurId == userFournisseurId);

			if (fournisseurId != -1)
				f = f.Where(x => x.FournisseurId == fournisseurId);


			var fournisseurs = f.Select(x => x.Fournisseur).ToList();
			foreach (var fourn in fournisseurs)
			{
				// Only proposals that activate strictly after today count, so past or current ones
				// are never reused.
				propositions.AddRange(ContexteDb.PropositionsTarifs.Where(propo => propo.Reference.Replace("/","") == reference && fourn.FournisseurId == propo.FournisseurId && propo.DateActivationTarif > DateTime.Today).ToList());
			}

			bool nveTarif = false;
			if (!propositions.Any())
			{
				var tarifs = new List<Tarif>();

				// A DateFin equal to the default end date marks a tariff that is still open.
				fournisseurs.ForEach(fourn => tarifs.AddRange(ContexteDb.Tarifs.AsNoTracking().Where(x => x.FournisseurId == fourn.FournisseurId
						&& x.DateFin == ConstantesGeneriques.DateFinParDefaut
						&& x.Reference.Replace("/","") == reference).ToList()));



				if (!tarifs.Any())
				{
					return ERetourAssociationFtPropo.Introuvable;
				}

				foreach (var tarif in tarifs)
				{
					if (ContexteDb.PropositionsTarifs.Any(x => x.ProduitId == tarif.ProduitId && x.DateActivationTarif == dateActivation))
					{
						return ERetourAssociationFtPropo.AutrePropositionExistante;
					}

					var p = new PropositionTarif(tarif.FournisseurId, tarif.ProduitId, tarif.Reference, tarif.Marque,
						tarif.PCB, tarif.RepartitionUpParUc, tarif.PrixAchat, EStatutPropositionTarif.EnCreation)
					{
						DateActivationTarif = dateActivation,
						Designation = tarif.Designation
					};

					ContexteDb.PropositionsTarifs.Add(p);
					propositions.Add(p);
				}

				nveTarif = true;
			}
			else if (propositions.Any(propo => propo.Statut != EStatutPropositionTarif.EnCreation && propo.Statut != EStatutPropositionTarif.Refusee))
			{
				return ERetourAssociationFtPropo.NonModifiable;
			}

			// The new proposals are saved here so they exist before the caller attaches the sheet.
			ContexteDb.SaveChanges();

			if (!nveTarif)
				return ERetourAssociationFtPropo.Associee;
			return ERetourAssociationFtPropo.Creee;
		}

		public ERetourAssociationFtPropo AssocierFicheTechAPropo(int userFournisseurId, DateTime dateActivation, string reference, string url, int fournisseurId)
		{
			List<PropositionTarif> propositions;

			ERetourAssociationFtPropo retour = PropositionsCorrespondantes(out propositions, userFournisseurId, reference, dateActivation, fournisseurId);

			if (retour == ERetourAssociationFtPropo.Creee || retour == ERetourAssociationFtPropo.Associee)
			{
				foreach (var propositionTarif in propositions)
				{
					propositionTarif.FicheTech = url;
					propositionTarif.SetStatut(EStatutPropositionTarif.EnCreation);

					// The URL is assigned before it is checked, so an invalid link throws and
					// skips the SaveChanges below.
					if (!propositionTarif.EstLienFicheTech)
					{
						throw new ArgumentException($"{url} n'est pas un lien valide");
					}
				}

				ContexteDb.SaveChanges();
			}
			return retour;

		}

		#endregion

		#region Produits fournisseurs jamais listé/autre
		/// <summary>
		/// With a negative familleId, the method calls itself once for each family on which the
		/// supplier has references. Otherwise it returns the active products of that family whose
		/// DateDebut and DateFin strictly enclose dateActivation and that have no proposal from
		/// this supplier at that date.
		/// </summary>
		public List<Produit> ProduitsSansPropo(int fournisseurId, DateTime dateActivation, bool lectureSeule, int familleId = -1)
		{
			var retour = new List<Produit>();

			IQueryable<Produit> q = ContexteDb.Produits.OfType<Produit>();

			if (lectureSeule) q = q.AsNoTracking();

			if (familleId < 0)
				ContexteDb.FournisseurRefSurFamilles.Where(x => x.FournisseurId == fournisseurId).ToList().ForEach(x => retour.AddRange(ProduitsSansPropo(x.FournisseurId, dateActivation, lectureSeule, x.FamilleId)));
			else
			{
				retour.AddRange(q.Where(x => x.Hierarchie == EHierarchieProduit.Produit
											   && x.DateFin > dateActivation
											   && x.DateDebut < dateActivation
											   && x.Actif
											   && x.FamilleId == familleId
											   && !ContexteDb.PropositionsTarifs.Any(y => y.ProduitId == x.Id && y.FournisseurId == fournisseurId && y.DateActivationTarif == dateActivation)).ToList());

			}

			// All families are loaded once and then matched in memory, and First throws if a
			// product's family is missing.
			var familles = ContexteDb.Familles.AsNoTracking().ToList();

			foreach (Produit p in retour)
			{
				p.Famille = familles.First(x => x.FamilleId == p.FamilleId);
			}

			return retour;
		}

		#endregion

		#region Fournisseurs

		public List<Fournisseur> ObtenirFournisseursStandardAvecCache(bool inclutFamille)
		{
			string reference = "FournisseurStd" + (inclutFamille ? "avecFamille" : "");

			// Each inclutFamille value gets its own cache key, and the list is loaded read-only
			// with an entry that expires one minute after it is created.
			return ObtenirCache(reference, new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1d)}, () => ObtenirFournisseursStandards(inclutFamille, true));
		}
		private List<Fournisseur> ObtenirFournisseursStandards(bool inclutFamille, bool lectureSeule)
		{
			IQueryable<Fournisseur> q = ContexteDb.Fournisseurs.OfType<Fournisseur>();

			if (inclutFamille)
			{
				q = q.Include(x => x.Familles);
			}

			if (lectureSeule) q = q.AsNoTracking();

			return q.ToList();
		}

		public void ReinitialiserPropo(int propoId)
		{
			var propo = ContexteDb.PropositionsTarifs.SingleOrDefault(x => x.Id == propoId);

			if (propo == null)
				throw new NullReferenceException();


			// Statut is assigned directly rather than through SetStatut.
			propo.Statut = EStatutPropositionTarif.AValider;
			ContexteDb.SaveChanges();
		}
		#endregion
		
	}
}
