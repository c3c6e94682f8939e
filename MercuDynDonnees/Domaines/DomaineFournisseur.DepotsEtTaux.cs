using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using IxneRo.Exceptions.Metier;
using IxneRo.Interface;
using IxneRo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Web;
using EntityFramework.Extensions;

namespace MercuDynDonnees.Domaines
{
	public partial class DomaineFournisseur : Domaine
	{
		#region DepotFournisseur
		/// <summary>
		/// Obtenir la liste de tous les dépôts paramétrés sur le système
		/// </summary>
		/// <param name="actifSeulement"></param>
		/// <param name="lectureSeule"></param>
		/// <returns></returns>
		public IQueryable<DepotFournisseur> ObtenirTousDepots(bool actifSeulement, bool lectureSeule)
		{
			// The supplier is included because the active filter and callers read it. With
			// actifSeulement, a depot is kept only if both it and its supplier are active.
			IQueryable<DepotFournisseur> res = ContexteDb.DepotFournisseurs.AsQueryable().Include(x => x.Fournisseur);

			if (actifSeulement)
			{
				res = res.Where(x => x.Actif && x.Fournisseur.Actif);
			}
			if (lectureSeule)
			{
				res = res.AsNoTracking();
			}
			return res;
		}

		/// <summary>
		/// Obtenir les dépôts d'un fournisseur
		/// </summary>
		/// <param name="fournisseurId">Id du fournisseur</param>
		/// <param name="actifSeulement">True pour afficher uniquement les dépôts actifs</param>
		/// <param name="lectureSeule">Mode lecture seule</param>
		/// <returns></returns>
		public List<DepotFournisseur> ObtenirDepotsFournisseur(int fournisseurId, bool actifSeulement, bool lectureSeule)
		{
			IQueryable<DepotFournisseur> res = ContexteDb.DepotFournisseurs.Where(x => x.FournisseurId == fournisseurId);

			if (actifSeulement)
			{
				res = res.Where(x => x.Actif);
			}
			if (lectureSeule)
			{
				res = res.AsNoTracking();
			}
			return res.ToList();
		}

		/// <summary>
		/// Ajouter un dépôt à un fournisseur
		/// Retourne l'id du dépôt ajouté
		/// </summary>
		/// <param name="depot">Dépôt à ajouter</param>
		/// <returns></returns>
		public int AjouterDepot(DepotFournisseur depot)
		{
			// A local supplier skips both the admin and ownership checks. The supplier lookup runs
			// before the FournisseurId < 1 check below.
			if (!(ObtenirFournisseur(depot.FournisseurId, false, false) is FournisseurLocal) && !IdentiteService.EstAdminSurMercu && !EstUtilisateurDuFournisseur(depot))
				throw new UnauthorizedAccessException();

			if (depot.FournisseurId < 1)
				throw new InvalidOperationException("Vous devez indiquer un fournisseur");

			// On arrange la liste des départements
			depot.NettoyerDepartements();

			ContexteDb.DepotFournisseurs.Add(depot);
			// SaveChanges fills in the generated DepotFournisseurId that is returned below.
			ContexteDb.SaveChanges();
			return depot.DepotFournisseurId;
		}

		/// <summary>
		/// Obtenir un dépôt
		/// </summary>
		/// <param name="id">Id du dépôt</param>
		/// <param name="lectureSeule">Active l'AsNoTracking</param>
		/// <returns></returns>
		public DepotFournisseur ObtenirDepot(int id, bool lectureSeule = false)
		{
			IQueryable<DepotFournisseur> res = ContexteDb.DepotFournisseurs.Include(x => x.Fournisseur);

			if (lectureSeule)
			{
				res = res.AsNoTracking();
			}
			// Single throws InvalidOperationException when the id does not exist. Callers get an
			// exception, not null.
			DepotFournisseur depot = res.Single(x => x.DepotFournisseurId == id);

			// dans le cas de fournisseurs locaux, ne peut voir un depot affecté qui l'intéresse
			if (depot.Fournisseur.TypeFournisseur == "FournisseurLocal")
			{
				// Identifier les id des etablissements de l'utilisateur
				List<int> etablissementsId = ContexteDb.Etablissements.Where(x => x.UtilisateurId == IdentiteService.IdentityUserId).Select(x => x.EtablissementId).ToList();

				// If the user owns no establishment, the list is empty, so no assignment is found
				// and only an admin gets through.
				FournisseurLocalAffecteA fournisseurAffecte = ContexteDb.FournisseursLocauxAffectes.FirstOrDefault(x => x.FournisseurId == depot.FournisseurId && etablissementsId.Contains(x.EtablissementId));

				// Vérifier que l'utilisateur peut acceder a ce dépôt
				if (!IdentiteService.EstAdminSurMercu && fournisseurAffecte == null)
				{
					throw new UnauthorizedAccessException();
				}
			}

			return depot;
		}

		/// <summary>
		/// Modifier un dépôt
		/// </summary>
		/// <param name="depot">Dépôt modifié</param>
		public void ModifierDepot(DepotFournisseur depot)
		{
			if (!IdentiteService.EstAdminSurMercu && !EstUtilisateurDuFournisseur(depot)) throw new UnauthorizedAccessException();
			if (depot.FournisseurId < 1) throw new InvalidOperationException("Vous devez indiquer un fournisseur");

			// On arrange la liste des départements
			depot.NettoyerDepartements();

			ContexteDb.DepotFournisseurs.Attach(depot);
			// Marking the whole entity Modified writes every scalar column. Properties left unset
			// on the object overwrite the stored values.
			ContexteDb.Entry(depot).State = EntityState.Modified;
			ContexteDb.SaveChanges();
		}

		public void ModifierDepot(Vues.Fournisseur.VueDepot depot)
		{
			// Loaded without tracking because ModifierDepot attaches the entity. Attaching it
			// while it is already tracked under the same key would throw. Fields not copied below
			// keep their stored values.
			DepotFournisseur dep = ContexteDb.DepotFournisseurs.AsNoTracking().SingleOrDefault(x => x.DepotFournisseurId == depot.Id);
			if (dep == null)
				throw new InvalidOperationException("Le dépôt que vous essayez de modifier n'existe pas.");
			dep.Actif = depot.Actif;
			dep.Adresse1 = depot.Adresse1;
			dep.Adresse2 = depot.Adresse2;
			dep.Adresse3 = depot.Adresse3;
			dep.Agrements = depot.Agrements;
			dep.CodePostal = depot.CodePostal;
			dep.Contact = depot.Contact;
			dep.Departements = depot.Departements;
			dep.Email = depot.Email;
			dep.RaisonSociale = depot.RaisonSociale;
			dep.Tel = depot.Tel;
			dep.Ville = depot.Ville;
			dep.Siret = depot.Siret;
			ModifierDepot(dep);
		}

		/// <summary>
		/// Supprimer un dépôt
		/// </summary>
		/// <param name="id">Id du dépôt</param>
		/// <param name="forcerSuppression">Si le dépôt est utilisé dans des propositions de tarifs, on force la suppression du dépôt
		/// Par contre, si des articles EDI utilisent ce depot, on arrete la procedure.</param>
		public void SupprimerDepot(int id, bool forcerSuppression)
		{
			if (!EstAutorisePourAdminOuProprietaire(id))
				throw new UnauthorizedAccessException();
			FournisseurRep.SupprimerDepot(id, forcerSuppression);
		}
		#endregion

		#region TauxDefinitions
		/// <summary>
		/// Liste des taux
		/// </summary>
		/// <returns></returns>
		public IQueryable<TauxDefinition> ObtenirListeTaux()
		{
			// The order is the string order of the letters.
			return ContexteDb.Taux.OrderBy(x => x.TauxId);
		}

		/// <summary>
		/// Modifier une lettre de taux
		/// </summary>
		/// <param name="taux">Taux à modifier</param>
		/// <param name="nouvelleLettre">Nouvel identifiant</param>
		public void ModifierTaux(TauxDefinition taux, string nouvelleLettre)
		{
			if (!IdentiteService.EstAdminSurMercu)
				throw new UnauthorizedAccessException();

			// The rename is insert-new, repoint, delete-old, so the new letter must not exist yet.
			// This check runs before AjouterTaux so the duplicate is reported with this method's
			// message.
			if (ContexteDb.Taux.Any(x => x.TauxId == nouvelleLettre))
			{
				throw new DuplicateNameException("ModifierTaux : La definition de taux " + nouvelleLettre + " existe déjà !");
			}

			// Creation du nouveau taux
			AjouterTaux(nouvelleLettre, -1);

			// Users must be moved to the new letter and saved before SupprimerTaux runs. It
			// refuses to delete a rate that any user still references, so reordering these steps
			// makes the rename throw NonSupprimableException.
			foreach (Utilisateur u in ContexteDb.Utilisateurs.Where(x => x.TauxId == taux.TauxId))
			{
				u.TauxId = nouvelleLettre;
			}

			ContexteDb.SaveChanges();


			// Suppression des anciennes valeurs
			ContexteDb.Database.ExecuteSqlCommand(
				"UPDATE FournisseurTauxValeurs set TauxId={0} where TauxId={1}", nouvelleLettre, taux.TauxId);
			// Reload the tracked rate values from the database. The raw SQL above changed TauxId
			// outside the context, so without this the cached entities still hold the old letter
			// and a later SaveChanges could write them back.
			ContexteDb.ObjetContext.Refresh(RefreshMode.StoreWins, ContexteDb.FournisseurTauxValeurs);

			// Suppression du taux
			SupprimerTaux(taux.TauxId);
		}

		/// <summary>
		/// Obtenir les propositions en création (et TEC)
		/// </summary>
		/// <param name="ao">True = Tarif appel d'offre, false = tarif exceptionnel</param>
		/// <param name="utilisateurFournisseurId">Id du fournisseur si l'utilisateur est un fournisseur (cf libelle methode)</param>
		/// <param name="onlyFuture">True pour avoir les propositions à venir uniquement, false pour toutes les propositions (valide + dans le futur)</param>
		/// <returns></returns>
		public IQueryable<PropositionTarif> ObtenirPropositionsEnCreation(bool ao, int utilisateurFournisseurId = -1, bool onlyFuture = true)
		{
			IQueryable<PropositionTarif> res = ContexteDb.PropositionsTarifs.Where(x => x.Statut == EStatutPropositionTarif.EnCreation);

			// Filtre sur le fournisseur
			if (utilisateurFournisseurId > 0)
			{
				// Ne lister que les fournisseurs gérés par l'utilisateur
				List<int> fournisseursId = ContexteDb.FournisseursGeresPar.Where(x => x.UtilisateurFournisseurId == utilisateurFournisseurId).Select(x => x.FournisseurId).ToList();

				// The id list is materialised so Contains becomes an SQL IN clause. If the user
				// manages no suppliers, the list is empty and no proposal is returned.
				res = res.Where(x => fournisseursId.Contains(x.FournisseurId));
			}

			// Garder en priorité les AO
			string[] splitDate = ContexteDb.Parametres.Single(x => x.Cle == "DateAppelOffreFournisseur").Valeur.Split('/');
			// The parameter is read as year/month/day separated by '/'. Single throws if the key
			// is missing, and Convert.ToInt32 throws on a non-numeric part. The resulting DateTime
			// has a midnight time component.
			DateTime dateAo = new DateTime(Convert.ToInt32(splitDate[0]), Convert.ToInt32(splitDate[1]), Convert.ToInt32(splitDate[2]));

			// Tender proposals are matched by exact equality with the tender date. An activation
			// date carrying a time other than midnight on the same day falls into the non-tender
			// branch.
			if (ao)
				res = res.Where(x => x.DateActivationTarif == dateAo);
			else
				res = res.Where(x => x.DateActivationTarif != dateAo);

			// On affiche que les propositions valides ou il y a une date d'activation dans le future (defaut)
			res = onlyFuture ? res.Where(x => x.DateActivationTarif > DateTime.Now) : res;

			// When onlyFuture is true, proposals activating now or earlier are excluded.
			// DateTime.Now is the application server's local time.
			return res;
		}

		/// <summary>
		/// Ajouter un taux au site
		/// La valeur initiale des taux est à 1 (le taux A ne doit jamais changé, normalement).
		/// Retourne l'id du nouveau taux
		/// </summary>
		/// <param name="lettre">Lettre du taux, en general![A-C]</param>
		/// <param name="valeurInitiale">Valeur initiale du taux par défaut, -1 = sans valeur</param>
		public string AjouterTaux(string lettre, decimal valeurInitiale)
		{
			if (!IdentiteService.EstAdminSurMercu)
				throw new UnauthorizedAccessException();

			if (ContexteDb.Taux.Any(x => x.TauxId == lettre))
			{
				throw new DuplicateNameException("AjouterTaux : La définition de taux " + lettre + " existe déjà !");
			}
			TauxDefinition t = new TauxDefinition(lettre);
			ContexteDb.Taux.Add(t);			

			ContexteDb.SaveChanges();

			// -1 means "create the letter only". In that case no supplier gets a value row, and
			// readers such as the DataSet export fall back to 1.
			if (valeurInitiale != -1)
			{
				// Creer des valeurs initiales pour les fournisseurs standards
				foreach (FournisseurAbstrait fourn in FournisseurRep.ObtenirStandardsAbstrait(false, false, true, true, false))
				{
					// Creation de la valeur du taux par fournisseur
					FournisseurTauxValeur valeur = new FournisseurTauxValeur(fourn.FournisseurId, t.TauxId, valeurInitiale);

					// Rows are only queued here. The single SaveChanges after the loop writes all
					// of them together.
					ContexteDb.FournisseurTauxValeurs.Add(valeur);
				}

				ContexteDb.SaveChanges();
			}

			return t.TauxId;
		}

		/// <summary>
		/// Supprimer une définition de taux de la liste des taux
		/// Cette definition ne doit pas etre utilisée par des articles ou des fournisseurs
		/// </summary>
		/// <param name="taux"></param>
		public void SupprimerTaux(TauxDefinition taux)
		{
			SupprimerTaux(taux.TauxId);
		}

		/// <summary>
		/// Supprimer une définition de taux de la liste des taux
		/// Cette definition ne doit pas etre utilisée par des articles ou des fournisseurs
		/// </summary>
		/// <param name="tauxId">Identifiant du taux</param>
		public void SupprimerTaux(string tauxId)
		{
			if (!IdentiteService.EstAdminSurMercu)
				throw new UnauthorizedAccessException();

			// Vérifier que personne utilisent ce taux
			int nombreUtilisateur = ContexteDb.Utilisateurs.Count(x => x.TauxId == tauxId);

			if (nombreUtilisateur > 0)
			{
				throw new NonSupprimableException(String.Format("Ce taux est utilisé par {0} utilisateurs", nombreUtilisateur));
			}

			// Supprimer les fournisseurs tauxvaleurs			
			ContexteDb.FournisseurTauxValeurs.Where(x => x.TauxId == tauxId).Delete();

			// Supprimer le taux
			ContexteDb.Taux.Where(x => x.TauxId == tauxId).Delete();
		}

		/// <summary>
		/// Obtenir toutes les valeurs des taux des fournisseurs
		/// Passer en parametre la liste des fournisseurs voulus
		/// </summary>
		/// <returns></returns>
		public List<FournisseurTauxValeur> ObtenirTauxParFournisseurs(List<int> fournisseursId)
		{
			return ContexteDb.FournisseurTauxValeurs.AsNoTracking().Where(x => fournisseursId.Contains(x.FournisseurId)).ToList();
		}

		/// <summary>
		/// Obtenir le taux associé au fournisseur sous forme de dataset
		/// </summary>
		/// <returns></returns>
		public DataSet ObtenirTauxParFournisseursDataSet()
		{
			DataSet ds = new DataSet();
			DataTable table = new DataTable("Taux");

			ds.Tables.Add(table);
			List<TauxDefinition> listeTauxDefinitions = ObtenirListeTaux().ToList();
			List<Fournisseur> listeFournisseurs = ObtenirFournisseurs(true, true, false, true, false).ToList();

			// Returns null, not an empty DataSet, when there is no supplier. The Id column type
			// below needs a first supplier to read from.
			if (listeFournisseurs.Count == 0)
				return null;

			Fournisseur premierFournisseur = listeFournisseurs.First();

			// Id is the primary key, so two suppliers with the same id would make Rows.Add throw
			// ConstraintException.
			DataColumn pkCol = table.Columns.Add("Id", premierFournisseur.FournisseurId.GetType());
			table.PrimaryKey = new[] {pkCol};
			table.Columns.Add("Raison Sociale", typeof(string));

			foreach (TauxDefinition t in listeTauxDefinitions)
			{
				// Each rate letter becomes a column name. Letters therefore must be unique, which
				// AjouterTaux enforces.
				DataColumn colTaux = table.Columns.Add(t.TauxId, typeof(string));
				colTaux.Caption = t.TauxId;
			}

			// Pour chaque fournisseurs
			foreach (Fournisseur fourn in listeFournisseurs)
			{
				List<string> res = new List<string> {fourn.FournisseurId.ToString(), fourn.RaisonSociale};

				foreach (TauxDefinition taux in listeTauxDefinitions)
				{
					// Recuperation du taux associé au fournisseur
					FournisseurTauxValeur valeurTaux = fourn.Taux.SingleOrDefault(t => t.TauxId == taux.TauxId);
					// A missing value is exported as "1.000", the same default applied elsewhere.
					// The formatted value uses the current culture's decimal separator.
					res.Add(valeurTaux == null ? "1.000" : valeurTaux.Taux.ToString("0.000"));
				}
				table.Rows.Add(res.ToArray());
			}

			return ds;
		}

		/// <summary>
		/// Modifier un taux sur les fournisseurs
		/// Si le taux pour le fournisseur n'exite pas, il est crée à l'intant
		/// </summary>
		/// <param name="fournisseurId">Id du fournisseur</param>
		/// <param name="lettre">Lettre du taux</param>
		/// <param name="valeur">Nouvelle valeur du taux</param>
		public void ModifierTauxFournisseur(int fournisseurId, string lettre, decimal valeur)
		{
			// Recupération du taux
			var taux = ContexteDb.Taux.Single(t => t.TauxId == lettre);

			ModifierTauxFournisseur(fournisseurId, valeur, taux.TauxId);
		}

		/// <summary>
		/// Modifier un ensemble de valeurs
		/// </summary>
		/// <param name="valeurs"></param>
		public void ModifierTauxFournisseur(List<FournisseurTauxValeur> valeurs)
		{
			foreach (FournisseurTauxValeur v in valeurs)
			{
				// Each value goes through the default sauverDeSuite=true, so every item is saved
				// on its own. A failure midway leaves the earlier items already saved.
				ModifierTauxFournisseur(v);
			}
		}

		/// <summary>
		/// Modifier un taux sur les fournisseurs
		/// Si le taux pour le fournisseur n'exite pas, il est crée à l'intant
		/// </summary>
		/// <param name="valeur">Valeur à inserer</param>
		/// <param name="sauverDeSuite">Si à true, save la modification, sinon la modif n'est sauvée que
		/// lors du prochain save juste avant le retour de la fonction.</param>
		/// <returns>True si taux existe déjà, false dans le cas contraire</returns>
		public bool ModifierTauxFournisseur(FournisseurTauxValeur valeur, bool sauverDeSuite = true)
		{
			return ModifierTauxFournisseur(valeur.FournisseurId, valeur.Taux, valeur.TauxId, sauverDeSuite);
		}

		/// <summary>
		/// Modifier un taux sur les fournisseurs
		/// Si le taux pour le fournisseur n'exite pas, il est crée à l'intant
		/// </summary>
		/// <param name="fournisseurId"></param>
		/// <param name="taux"></param>
		/// <param name="tauxId"></param>
		/// <param name="sauverDeSuite">Si à true, save la modification, sinon la modif n'est sauvée que
		/// lors du prochain save juste avant le retour de la fonction.</param>
		/// <returns>True si taux existait déjà, false dans le cas contraire</returns>
		public bool ModifierTauxFournisseur(int fournisseurId, decimal taux, string tauxId, bool sauverDeSuite = true)
		{
			// On suppose que le taux existait déjà et a été modifié
			bool tauxExist = true;

			// Recuperation de la valeur
			var valeur = ContexteDb.FournisseurTauxValeurs.FirstOrDefault(x => x.TauxId == tauxId && x.FournisseurId == fournisseurId);
			// A rate of 0 is stored as 1, so zero can never be saved. Passing 0 for an existing
			// value of 1 counts as "unchanged".
			if (taux == 0)
			{
				taux = 1;
			}
			// SI elle existe pas, on la crée
			if (valeur == null)
			{
				// On est obligé de recréer un objet valeur, car abstrait
				valeur = new FournisseurTauxValeur(fournisseurId, tauxId, taux);

				ContexteDb.FournisseurTauxValeurs.Add(valeur);

				// With sauverDeSuite false, the new row stays pending in the context until the
				// caller's next SaveChanges.
				if (sauverDeSuite)
					ContexteDb.SaveChanges();

				tauxExist = false;
			}
				// SI la valeur a changé
			else if (valeur.Taux != taux)
			{
				// Changer la valeur
				valeur.Taux = taux;

				if (sauverDeSuite)
					ContexteDb.SaveChanges();
			}

			// The return value only tells whether the row already existed. It returns true even
			// when nothing was modified.
			return tauxExist;
		}

		/// <summary>
		/// Obtenir la liste des fiches technique sur l'ensemble des fournisseurs disponibles pour un utilisateur      
		/// Retourne uniquement les fiches techniques valides (#INDISPONIBLE# n'est pas retourné)
		/// </summary>
		/// <param name="u">Utilisateur demandeur</param>
		/// <param name="cheminFichesTechniques">Chemin physique vers les fiches techniques</param>
		/// <returns>Un dictionnaire avec, comme index, l'id du fournisseur, et comme contenu, une liste
		/// des reference produits associées aux liens contenus dans chemin fiche tech sur le serveur web
		/// </returns>
		public Dictionary<int, Dictionary<string, string>> ObtenirToutesFichesTechniquesPour(Utilisateur u, string cheminFichesTechniques)
		{
			if (!EstAutorisePourAdminOuProprietaire(u))
				throw new UnauthorizedAccessException();

			// Obtenir la liste des fournisseurs disponibles pour l'utilisateur
			List<int> fournisseurs = ListeFournisseursLivrant(u, true).Select(x => x.FournisseurId).ToList();

			// Obtenir les liens aux fiches techniques des fournisseurs concerné
			List<ProduitFicheTech> fiches = ContexteDb.FichesTechniques.Where(x => fournisseurs.Contains(x.FournisseurId) && x.Chemin != ConstantesGeneriques.NomFicheTechniqueIndisponible).ToList();

			// Reconstruire le dictionnaire
			Dictionary<int, Dictionary<string, string>> res = new Dictionary<int, Dictionary<string, string>>();

			// Iterating over the supplier list keeps its order. Suppliers with no available sheet
			// are left out of the result entirely.
			foreach (int id in fournisseurs)
			{
				// -> Liste du fournisseur actuel
				Dictionary<string, string> fiche = new Dictionary<string, string>();

				// -> Ajout des fiches qui sont du fournisseur actuel
				foreach (ProduitFicheTech lien in fiches.Where(x => x.FournisseurId == id))
				{
					string lienSurWeb = lien.CheminWeb(cheminFichesTechniques);

					// Dictionary.Add throws ArgumentException if one supplier has two sheets with
					// the same Reference.
					fiche.Add(lien.Reference, lienSurWeb);
				}

				// Ajouter si il y'a des fiches pour ce fournisseur
				if (fiche.Any())
				{
					res.Add(id, fiche);
				}
			}

			return res;
		}

		/// <summary>
		/// Obtenir les fiches techniques d'un fournisseur
		/// </summary>
		/// <param name="fournisseurId">Id du fournisseur</param>
		/// <param name="onlyDispo">Si true, la liste de fiches tech ne contient pas les fiches indispões</param>
		/// <returns></returns>
		public List<ProduitFicheTech> ObtenirFichesTechniquesPour(int fournisseurId, bool onlyDispo)
		{
			// With onlyDispo false, sheets marked unavailable are returned too, sorted by
			// reference.
			return ContexteDb.FichesTechniques.AsNoTracking().Where(x => x.FournisseurId == fournisseurId && (onlyDispo==false || x.Chemin != ConstantesGeneriques.NomFicheTechniqueIndisponible)).OrderBy(x => x.Reference).ToList();            
		}
		#endregion
	}
}
