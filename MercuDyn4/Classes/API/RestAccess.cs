using IxneRo.Infrastructure;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Envoi;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Interfaces;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.IO;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Modeles;
using System.Diagnostics;
using Ionic.Zip;
using IxneRo.Loggers;
using MercuDynDonnees.Modeles.Commande;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Core;

namespace MercuDyn4.Classes.API
{
	/// <summary>
	/// Classe d'accès à l'API via une interface REST.
	/// </summary>
	public class RestAccess : RestAPI, MercuDynDonnees.Interfaces.IMercudynAPI
	{
		/// <summary>
		/// Initialise une nouvelle instance de la classe <see cref="RestAccess" />
		/// </summary>
		/// <param name="login">The login.</param>
		/// <param name="password">The password.</param>
		/// <param name="baseUrl">The base URL.</param>
		public RestAccess(string login, string password, string baseUrl) : base(login, password, baseUrl)
		{
		}

		/// <summary>
		/// Ajouter un produit au statut hors marché.
		/// </summary>
		/// <param name="produit">Produit à créer.</param>
		public string AjouterProduitHorsMarche(ProduitClient produit)
		{
			return AjouterProduitClient(produit);
		}

		/// <summary>
		/// Ajouter un produit local.
		/// </summary>
		/// <param name="produit">Produit à créer.</param>
		/// <returns></returns>
		public string AjouterProduitLocal(ProduitLocal produit)
		{
			return AjouterProduitClient(produit);
		}

		/// <summary>
		/// Common creation of a client product. It returns the string id created by the server.
		/// </summary>
		internal string AjouterProduitClient(ProduitMinimum produit)
		{
			RestRequest request = null;

			// The product type picks the route, so hors-marché and local products share this code.
			request = CreerRequete(Method.POST, $"mercuriale/ajout/{produit.TypeProduit}");

			request.AddBody(produit);

			return ExecuteRetourneChaine(request).Resultat;
		}

		/// <summary>
		/// Affecter les gammes donnés à un produit.
		/// </summary>
		/// <param name="produitId"></param>
		/// <param name="gammesIds"></param>
		/// <returns></returns>
		public int AffecterGammesDansProduit(string produitId, List<int> gammesIds)
		{
			RestRequest request = null;

			request = CreerRequete(Method.POST, $"mercuriale/ajout/gammesDansProduit");
			// The product id is sent in the query string and the range ids in the body.
			request.AddParameter("produitId", produitId, ParameterType.QueryString);
			request.AddBody(gammesIds);
			var retour = Execute<int>(request).Resultat;
			return retour;
		}

		/// <summary>
		/// Modif les gammes donnés à un produit.
		/// </summary>
		/// <param name="produitId"></param>
		/// <param name="gammesIds"></param>
		public void ModifGammesDansProduit(string produitId, List<int> gammesIds)
		{
			RestRequest request = null;

			request = CreerRequete(Method.POST, $"mercuriale/modif/gammesDansProduit");
			request.AddParameter("produitId", produitId, ParameterType.QueryString);
			request.AddBody(gammesIds);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Obtient les gammes du produit.
		/// </summary>
		/// <param name="produitId"></param>
		/// <returns></returns>
		public List<Gamme> ObtenirGammesDuProduit(string produitId)
		{
			RestRequest request = null;

			request = CreerRequete(Method.GET, $"mercuriale/gammesDuProduit/{{produitId}}");
			request.AddUrlSegment("produitId", produitId);
			return Execute<List<Gamme>>(request).Resultat;
		}

		public void SupprimerTarif(string tarifId)
		{
			RestRequest request = CreerRequetePostAvecBody("mercuriale/horsmarche/supprimer");
			// The id is serialised as a JSON string and placed directly as the request body, so
			// the server receives a quoted value rather than a form field.
			request.Parameters.Add(new Parameter("application/json", null, ParameterType.RequestBody)
			{
				ContentType = "application/json",
				Name = "application/json",
				Type = ParameterType.RequestBody,
				Value = JsonConvert.SerializeObject(tarifId)
			});
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Ajoute le tarif.
		/// </summary>
		/// <param name="t">T.</param>
		/// <returns>Id du tarif créé</returns>
		public string AjouterTarif(Tarif t)
		{
			RestRequest request = CreerRequete(Method.POST, "mercuriale/ajout/tarif");
			request.AddBody(t);
			return ExecuteRetourneChaine(request).Resultat;
		}

		public void ModifierTarif(VueDetailOffre t)
		{
			RestRequest request = CreerRequete(Method.POST, "mercuriale/modif/tarif");
			request.AddBody(t);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Obtenir la liste des familles présentent en mercuriale pour l'utilisateur connecté.
		/// </summary>
		public virtual List<Famille> ObtenirFamilles()
		{
			RestRequest request = CreerRequete(Method.GET, ConstantesURL.ObtenirFamilles);
			return Execute<List<Famille>>(request).Resultat;
		}

		/// <summary>
		/// Obtenir la list des familles et des gammes présentes en mercuriale pour l'utilisateur connecté.
		/// </summary>
		public virtual List<FamilleOuGamme> ObtenirFamillesEtGammes()
		{
			RestRequest request = CreerRequete(Method.GET, ConstantesURL.ObtenirFamillesEtGammes);
			return Execute<List<FamilleOuGamme>>(request).Resultat;
		}

		/// <summary>
		/// Obtenir la liste des familles présentent en mercuriale pour un établissement.
		/// </summary>
		public virtual List<Famille> ObtenirFamillesPourEtab(int etabId)
		{
			RestRequest request = CreerRequete(Method.GET, ConstantesURL.ObtenirFamillesPourEtab + "{etabId}");
			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);
			return Execute<List<Famille>>(request).Resultat;
		}

		/// <summary>
		/// Obtenir la list des familles et des gammes présentes en mercuriale pour un établissement.
		/// </summary>
		public virtual List<FamilleOuGamme> ObtenirFamillesEtGammesPourEtab(int etabId)
		{
			RestRequest request = CreerRequete(Method.GET, ConstantesURL.ObtenirFamillesEtGammesPourEtab + "{etabId}");
			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);
			return Execute<List<FamilleOuGamme>>(request).Resultat;
		}

		/// <summary>
		/// Connexions à l'application.
		/// </summary>
		/// <param name="origineConnexion">Origine de la connexion pour log</param>
		/// <returns>L'utilisateur authentifié. NULL si le compte n'a pas été trouvé.</returns>
		public VueIdentityUtilisateurMercu ConnexionApplication(string origineConnexion)
		{
			// The connection origin is cut to 20 characters before it is sent.
			if (origineConnexion.Length > 20)
			{
				origineConnexion = origineConnexion.Substring(0, 20);
			}

			// The identity is fetched first, then the connection is logged. The suppliers of all
			// the user's establishments are then loaded in one call.
			var request = CreerRequete(Method.GET, "access/amercudyn");

			var retour = Execute<VueIdentityUtilisateurMercu>(request);
			var vueIdentity = retour.Resultat;

			request = CreerRequete(Method.POST, "access/connectUser/");
			request.AddParameter("source", origineConnexion, ParameterType.GetOrPost);
			request.AddParameter("machine", Environment.MachineName, ParameterType.GetOrPost);
			// The build timestamp is sent in a fixed yyyy-MM-dd HH:mm format, independent of
			// culture.
			request.AddParameter("dateVersion", Outils.RetrieveLinkerTimestamp().ToString("yyyy-MM-dd HH:mm"), ParameterType.GetOrPost);
			ExecuteSansRetour(request);

			if (vueIdentity == null) return null;

			// The establishment ids are joined with commas, for example 3,7,12, to make the single
			// path segment that ObtenirFournisseursPour expects.
			var listeEta = vueIdentity.UtilisateurMercudyn.Etablissements.Select(x => x.EtablissementId);
			var lesFournisseurs = ObtenirFournisseursPour(string.Join(",", listeEta));

			// Establishments are filled from the shared supplier list, so each one does not need
			// its own request.
			vueIdentity.UtilisateurMercudyn.HydraterEtablissements(lesFournisseurs);

			return vueIdentity;
		}

		public string CreerCommande(string nom, int etablissementId)
		{
			// The name goes in the query string and the establishment id in the path.
			var request = CreerRequete(Method.PUT, "commande/creer/{etabId}");
			request.AddQueryParameter("nomCommande", nom);
			request.AddUrlSegment("etabId", etablissementId.ToString());
			return ExecuteRetourneChaine(request).Resultat;
		}

		public int CreerEtablissement(Etablissement eta)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/etab/creer");
			request.AddBody(eta);
			// The id returned by the server is written back into the object passed in, and also
			// returned.
			eta.EtablissementId = Execute(request);
			return eta.EtablissementId;
		}

		public string CreerEtSauverSelection(VueSelection vue)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/selection/creer");
			request.AddBody(vue);

			var retour = ExecuteRetourneChaine(request);

			// Business validation errors from the server are pushed onto the view. On success the
			// previous errors are cleared so the form does not keep showing stale messages.
			if (retour.AUneErreur)
			{
				vue.RemplirValidationPar(retour.Erreur.Liste);
			}
			else
			{
				vue.EffacerErreurValidationMetier();
			}
			return retour.Resultat;
		}

		/// <summary>
		/// Dupliquer une commande.
		/// </summary>
		/// <returns>L'id de la commande créée</returns>
		public string DupliquerCommande(string nom, string commandeId, bool dupQ, bool dupPrix, int idEtab)
		{
			// The id goes in the path. The name and the duplication options are sent as form
			// parameters.
			var request = CreerRequetePostAvecBody($"commande/dupliquer/{{commandeId}}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			request.AddParameter("nom", nom, ParameterType.GetOrPost);
			request.AddParameter("DupQ", dupQ, ParameterType.GetOrPost);
			request.AddParameter("DupPrix", dupPrix, ParameterType.GetOrPost);
			request.AddParameter("Etablissement", idEtab, ParameterType.GetOrPost);
			return ExecuteRetourneChaine(request).Resultat;
		}

		/// <summary>
		/// Crée les associations fournisseurs pour un établissement.
		/// </summary>
		/// <param name="fournId"></param>
		/// <param name="depotId"></param>
		/// <param name="etabsId"></param>
		public void CreerEtabInfosFournisseurs(int fournId, int depotId, List<int> etabsId)
		{
			// The supplier and the depot go in the path, and the establishment list goes in the
			// body.
			var request = CreerRequete(Method.POST, $"utilisateur/etab/infos/creer/{{fournId}}/{{depotId}}");
			request.AddParameter("fournId", fournId, ParameterType.UrlSegment);
			request.AddParameter("depotId", depotId, ParameterType.UrlSegment);
			request.AddBody(etabsId);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Maj les données de collecte de info fournisseur pour établissement.
		/// </summary>
		/// <param name="vue"></param>
		public void MajEtabInfosFournisseurs(VueModifierInfoFournisseurParEtab vue)
		{
			var request = CreerRequete(Method.POST, $"utilisateur/etab/infos/maj");
			request.AddBody(vue);
			ExecuteSansRetour(request);
		}

		public List<VueModifierInfoFournisseurParEtab> ObtenirInfoNonExclueFourEtab(Etablissement e)
		{
			RestRequest request = CreerRequete(Method.GET, $"utilisateur/etab/infosNonExclues/{{etabId}}");
			request.AddParameter("etabId", e.EtablissementId, ParameterType.UrlSegment);
			var retour = Execute<List<VueModifierInfoFournisseurParEtab>>(request);

			// The raw list is cast to IInfoFournisseur and filled with the establishment and its
			// suppliers. Because that list holds the same instances, the returned list is the
			// filled one.
			EtablissementInfoFournisseur.HydraterInfoFournisseur(retour.Resultat.ToList<IInfoFournisseur>(), e, ObtenirFournisseurs(e.EtablissementId));

			return retour.Resultat;
		}

		public List<VueModifierInfoFournisseurParEtab> ObtenirInfoFourEtab(Etablissement e)
		{
			RestRequest request = CreerRequete(Method.GET, $"utilisateur/etab/infos/{{etabId}}");
			request.AddParameter("etabId", e.EtablissementId, ParameterType.UrlSegment);
			var retour = Execute<List<VueModifierInfoFournisseurParEtab>>(request);

			// As in ObtenirInfoNonExclueFourEtab, filling happens in place on the objects that are
			// returned.
			EtablissementInfoFournisseur.HydraterInfoFournisseur(retour.Resultat.ToList<IInfoFournisseur>(), e, ObtenirFournisseurs(e.EtablissementId));

			return retour.Resultat;
		}

		public VueModifierInfoFournisseurParEtab ObtenirInfoFourEtab(int etabId, int fourId)
		{
			RestRequest request = CreerRequete(Method.GET, $"utilisateur/etab/infos/{{etabId}}/{{fourId}}");
			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);
			request.AddParameter("fourId", fourId, ParameterType.UrlSegment);
			var retour = Execute<VueModifierInfoFournisseurParEtab>(request);

			return retour.Resultat;
		}

		/// <summary>
		/// Mise à jours des lignes sur le serveur.
		/// </summary>
		public void MajLignes(string commandeId, List<VueLigneCommande> lignesModifiees, List<VueCommandeFournisseur>
			detailFournisseurs)
		{
			// Debug pour tracer la dernière maj sur une commande
			var donneesSup = "{'ORIG-MODIF-CMD':'" + Globals.CurrentUser.UtilisateurMercudyn.RaisonSociale.Replace("'", " ")
						 + " - " + Environment.MachineName.Replace("'", " ") + "'}";

			// This runs before the request is built, so every line sent carries the marker.
			foreach (var l in lignesModifiees)
			{
				l.DonneesSupplementaires = donneesSup;
			}

			foreach (var det in detailFournisseurs)
			{
				det.DonneesSupplementaires = donneesSup;

				// Vision UTC pour une date courte et pour l'envoi à la gen de BDC.
				if (det.DateLivraisonSouhaitee.HasValue)
				{
					// Local midnight is converted to UTC and then moved forward 12 hours, so the
					// instant falls near midday and keeps the chosen calendar day when it is read
					// back. For example, 2024-03-05 00:00 at UTC+1 becomes 2024-03-04 23:00 UTC,
					// and adding 12 hours gives 2024-03-05 11:00 UTC.
					det.DateLivraisonSouhaitee = det.DateLivraisonSouhaitee.Value.Date.ToUniversalTime().AddHours(12);
				}
			}

			var request = CreerRequete(Method.POST, $"commande/lignes/miseajour");

			// Lines and supplier details are sent together in a single body tied to the order.
			var body = new VueModificationLignes(commandeId)
			{
				LignesModifiees = lignesModifiees,
				DetailsModifies = detailFournisseurs
			};

			request.AddBody(body);

			ExecuteSansRetour(request);
		}

		public void MajPrefFournisseur(VueChoixFournisseur vue)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/prefFournisseurs/maj");
			request.AddBody(vue);
			ExecuteSansRetour(request);
		}

		public void MajSelection(VueSelection vue)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/selection/maj");
			request.AddBody(vue);

			// As on creation, the view's validation state is brought in line with the server's
			// answer.
			var retour = ExecuteSansRetour(request);

			if (retour.AUneErreur)
			{
				vue.RemplirValidationPar(retour.Erreur.Liste);
			}
			else
			{
				vue.EffacerErreurValidationMetier();
			}
		}

		public void MajUtilisateur(string raisonSociale)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/maj");
			request.AddParameter("RaisonSociale", raisonSociale, ParameterType.GetOrPost);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Modifier un produit hors marché sur le serveur.
		/// </summary>
		/// <param name="produit">Produit à modifier</param>
		public virtual RetourDomaine<bool> ModifierProduit(ProduitMinimum produit)
		{
			RestRequest request = CreerRequete(Method.POST, "mercuriale/modif/produitMiniClient");
			request.AddBody(produit);

			return ExecuteSansRetour(request);
		}

		public List<CommandePourListe> ObtenirDernieresCommandes(int nbCommandes = 10)
		{
			// The requested count is given as a path segment, 10 by default.
			string baseUrl = $"commande/dernieres";
			baseUrl += $"/{{nbCommandes}}";

			RestRequest request = CreerRequete(Method.GET, baseUrl);
			request.AddParameter("nbCommandes", nbCommandes, ParameterType.UrlSegment);
			return Execute<List<CommandePourListe>>(request).Resultat;
		}

		public VueDetailOffre ObtenirDetailOffre(string tarifId)
		{
			return ExecuterGetPourId<VueDetailOffre>(tarifId, "tarifId", "mercuriale/detail/{tarifId}");
		}

		public VueDetailOffre ObtenirDetailOffre(string tarifId, int etablissementId)
		{
			string baseUrl = $"mercuriale/detail/{{tarifId}}/{{etablissementId}}";

			RestRequest request = CreerRequete(Method.GET, baseUrl);
			request.AddParameter("tarifId", tarifId, ParameterType.UrlSegment);
			request.AddParameter("etablissementId", etablissementId, ParameterType.UrlSegment);
			return Execute<VueDetailOffre>(request).Resultat;
		}

		/// <summary>
		/// Retourner la liste de commandes en fonction de la période et du nombre demandés.
		/// </summary>
		/// <param name="debut">Date de début (facultatif)</param>
		/// <param name="fin">Date de fin (facultatif)</param>
		/// <param name="idEtablissement">Identifiant de l'établissement à qui renvoyer les commandes</param>
		/// <param name="nbCommandes">Nombre de commandes maximum à retourner, -1 pour aucune limite.</param>
		public ObservableCollection<CommandePourListe> ObtenirListeCommande(DateTime? debut, DateTime? fin, int idEtablissement, int nbCommandes)
		{
			List<CommandePourListe> lesCommandes = null;
			if (debut == null && fin == null)
			{
				// Avec nombre seul
				string baseUrl = $"commande/liste/{{idEtablissement}}";
				// -1 means no limit, so the count segment is left out entirely rather than sent as
				// -1.
				if (nbCommandes != -1)
				{
					baseUrl += "/{nbCommandes}";
				}

				RestRequest requestSansDates = CreerRequete(Method.GET, baseUrl);
				if (nbCommandes != -1)
				{
					requestSansDates.AddParameter("nbCommandes", nbCommandes, ParameterType.UrlSegment);
				}
				requestSansDates.AddParameter("idEtablissement", idEtablissement, ParameterType.UrlSegment);
				lesCommandes = Execute<List<CommandePourListe>>(requestSansDates).Resultat;
			}
			else
			{
				// Avec dates
				string baseUrl = $"commande/liste/{{idEtablissement}}";

				RestRequest request = CreerRequete(Method.GET, baseUrl);
				request.AddParameter("idEtablissement", idEtablissement, ParameterType.UrlSegment);
				if (debut != null)
				{
					// Each optional segment is added only when its parameter is given, so the path
					// depth varies. With only an end date the path is
					// commande/liste/{id}/{dateFin}. The server tells the segments apart by their
					// position.
					baseUrl += "/{dateDebut}";
					request.AddParameter("dateDebut", debut.Value.ToString("yyyyMMdd"), ParameterType.UrlSegment);
				}
				if (fin != null)
				{
					baseUrl += "/{dateFin}";
					request.AddParameter("dateFin", fin.Value.ToString("yyyyMMdd"), ParameterType.UrlSegment);
				}
				if (nbCommandes != -1)
				{
					baseUrl += "/{nbCommandes}";
					request.AddParameter("nbCommandes", nbCommandes, ParameterType.UrlSegment);
				}
				// The resource is set again here because segments were appended to baseUrl after
				// the request was created. Without this the request would keep only the
				// establishment segment, and the date and count parameters would have no
				// placeholder to fill.
				request.Resource = baseUrl;
				lesCommandes = Execute<List<CommandePourListe>>(request).Resultat;
			}

			// The result is wrapped in an ObservableCollection so bound views can follow later
			// additions and removals.
			return new ObservableCollection<CommandePourListe>(lesCommandes);
		}

		/// <summary>
		/// Récupération de la liste des commandes avec proposition en rupture par semaine.
		/// </summary>
		/// <param name="debut"></param>
		/// <param name="fin"></param>
		/// <param name="idEtablissement"></param>
		public ObservableCollection<CommandePourListe> ObtenirListeCommandeParSemaine(DateTime debut, DateTime fin, int idEtablissement)
		{
			// Avec dates
			string baseUrl = $"commande/liste/parSemaine/{{idEtablissement}}";

			RestRequest request = CreerRequete(Method.GET, baseUrl);
			request.AddParameter("idEtablissement", idEtablissement, ParameterType.UrlSegment);

			baseUrl += "/{dateDebut}";
			request.AddParameter("dateDebut", debut.ToString("yyyyMMdd"), ParameterType.UrlSegment);

			baseUrl += "/{dateFin}";
			request.AddParameter("dateFin", fin.ToString("yyyyMMdd"), ParameterType.UrlSegment);

			// The base path is created first and then extended, so it has to be reassigned before
			// the request is executed.
			request.Resource = baseUrl;

			var retour = Execute<List<CommandePourListe>>(request).Resultat;

			return new ObservableCollection<CommandePourListe>(retour);
		}

		/// <summary>
		/// Retourner la liste de commandes light en fonction du nombre demandé.
		/// </summary>
		/// <param name="idEtablissement">Identifiant de l'établissement à qui renvoyer les commandes</param>
		/// <param name="nbCommandes">Nombre de commandes maximum à retourner</param>
		public List<CommandeMinimale> ObtenirListeCommandeMinimale(int idEtablissement, int nbCommandes = -1)
		{
			// Avec nombre seul
			string baseUrl = $"commande/listeMinimale/{{idEtablissement}}/{{nbCommandes}}";

			RestRequest requestSansDates = CreerRequete(Method.GET, baseUrl);
			// The default -1 is sent as it is in the path.
			requestSansDates.AddParameter("nbCommandes", nbCommandes, ParameterType.UrlSegment);
			requestSansDates.AddParameter("idEtablissement", idEtablissement, ParameterType.UrlSegment);
			return Execute<List<CommandeMinimale>>(requestSansDates).Resultat;
		}

		/// <summary>
		/// Affecter un nouvel état à la commande
		/// </summary>
		/// <param name="commandeId">Commande à changer.</param>
		/// <param name="etatId">Nouvel état de la commande.</param>
		public void AffecterEtatCommande(string commandeId, string etatId)
		{
			var request = CreerRequete(Method.POST, "commande/affecterEtat/{commandeId}/{etatId}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			request.AddParameter("etatId", etatId, ParameterType.UrlSegment);

			ExecuteSansRetour(request);
		}

		public EtatParCommande ObtenirEtatCommande(string commandeId)
		{
			var request = CreerRequete(Method.GET, "commande/etatEnCours/{commandeId}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			return Execute<EtatParCommande>(request).Resultat;
		}

		/// <summary>
		/// Obtenir les produits d'une famille
		/// </summary>
		/// <param name="famille">Famille pour laquelle il faut renvoyer les produits</param>
		/// <param name="etablissementId">Id de l'établissement pour lequel les produits doivent être renvoyés</param>
		/// <param name="dateMercuriale">Date de mercuriale</param>
		public override DonneesMercuriale ObtenirMercuriale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale, bool sansFournisseurs)
		{
			return new DonneesMercuriale(DemanderMercuriale(famille, etablissementId, dateMercuriale, ConstantesURL.ObtenirMercuriale), sansFournisseurs);
		}

		/// <summary>
		/// Obtenir les produits d'une famille
		/// </summary>
		/// <param name="famille">Famille pour laquelle il faut renvoyer les produits</param>
		/// <param name="etablissementId">Id de l'établissement pour lequel les produits doivent être renvoyés</param>
		/// <param name="dateMercuriale">Date de mercuriale</param>
		private VueMercuriale DemanderMercuriale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale, string baseUrl)
		{
			RestRequest request;

			// For today's date, or when no date is given, the date segment is left out. Only a
			// different day adds the yyyyMMdd segment.
			if (dateMercuriale == null || DateTime.Now.Date == dateMercuriale.Value.Date)
			{
				request = CreerRequete(Method.GET, $"{baseUrl}/{{familleId}}/{{estGamme}}/{{etablissementId}}");
			}
			else
			{
				request = CreerRequete(Method.GET, $"{baseUrl}/{{familleId}}/{{estGamme}}/{{etablissementId}}/{{dateMercuriale}}");
				request.AddParameter("dateMercuriale", dateMercuriale.Value.ToString("yyyyMMdd"), ParameterType.UrlSegment);
			}
			request.AddParameter("etablissementId", etablissementId, ParameterType.UrlSegment);
			request.AddParameter("familleId", famille.Id, ParameterType.UrlSegment);
			request.AddParameter("estGamme", famille.EstGamme, ParameterType.UrlSegment);

			return Execute<VueMercuriale>(request).Resultat;
		}

		/// <summary>
		/// Obtenir les produits d'une famille
		/// </summary>
		/// <param name="famille">Famille dont on veut obtenir les produits</param>
		/// <param name="etablissementId">Id de l'établissement pour lequel les produits doivent être renvoyés</param>
		/// <param name="dateMercuriale">Date de mercuriale</param>
		/// <returns>La mercuriale de la famille</returns>
		public DonneesMercuriale ObtenirMercurialeLocale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale = null)
		{
			return new DonneesMercuriale(DemanderMercuriale(famille, etablissementId, dateMercuriale, "mercuriale/local"), false);
		}

		/// <summary>
		/// Retourner la mercuriale correspondant aux produits présents dans la sélection demandée.
		/// </summary>
		/// <param name="etablissementId">L'établissement pour lequel on demande la mercuriale pour la sélection</param>
		/// <param name="dateMercuriale">Date de mercuriale</param>
		/// <param name="selectionId">La sélection de produits pour laquelle on demande la mercuriale</param>
		public DonneesMercuriale ObtenirMercurialePourSelection(int etablissementId, DateTime? dateMercuriale, string selectionId, bool sansFournisseur)
		{
			RestRequest request;

			// The date rule is the same as in DemanderMercuriale: no date segment for today or
			// null, otherwise yyyyMMdd.
			if (dateMercuriale == null || DateTime.Now.Date == dateMercuriale.Value.Date)
			{
				request = CreerRequete(Method.GET, "mercuriale/selection/{selectionId}/{etablissementId}");
			}
			else
			{
				request = CreerRequete(Method.GET, "mercuriale/selection/{selectionId}/{etablissementId}/{dateMercuriale}");
				request.AddParameter("dateMercuriale", dateMercuriale.Value.ToString("yyyyMMdd"), ParameterType.UrlSegment);
			}
			request.AddParameter("etablissementId", etablissementId, ParameterType.UrlSegment);
			request.AddParameter("selectionId", selectionId, ParameterType.UrlSegment);

			return new DonneesMercuriale(Execute<VueMercuriale>(request).Resultat, sansFournisseur);
		}

		/// <summary>
		/// Obtient les préférences de choix de fournisseurs par famille pour l'établissement.
		/// </summary>
		/// <param name="etablissementId">Identifiant de l'établissement à qui récupérer les préférences</param>
		/// <returns>Une liste de VueChoixFournisseurParFamille</returns>
		public List<VueChoixFournisseurParFamille> ObtenirPreferenceFournisseur(int etablissementId)
		{
			RestRequest request = CreerRequete(Method.GET, "utilisateur/prefFournisseurs/{etablissementId}");
			request.AddParameter("etablissementId", etablissementId, ParameterType.UrlSegment);

			var retour = Execute<List<VueChoixFournisseurParFamille>>(request);

			// Each choice is linked back to its parent preference, a link that JSON
			// deserialisation does not restore.
			foreach (var pref in retour.Resultat)
			{
				pref.ChoixFournisseurs.ForEach(x => x.Famille = pref);
			}

			return retour.Resultat;
		}

		public VueSelection ObtenirSelection(string selectionId)
		{
			return ExecuterGetPourId<VueSelection>(selectionId, "selectionId", "utilisateur/selection/{selectionId}");
		}

		public IList<VueSelection> ObtenirSelections(int familleId)
		{
			return ExecuterGetPourId<List<VueSelection>>(familleId, "familleId", "utilisateur/selection/pour/{familleId}");
		}

		/// <summary>
		/// Supprimer un produit hors marché sur le serveur.
		/// </summary>
		/// <param name="produitId">Produit à supprimer</param>
		public virtual RetourDomaine<bool> SupprimerProduitclient(string produitId)
		{
			RestRequest request = CreerRequetePostAvecBody("mercuriale/supprimerProduitClient");
			request.AddParameter("ProduitId", produitId, ParameterType.GetOrPost);

			return ExecuteSansRetour(request);
		}

		/// <summary>
		/// Supprimer un produit local côté serveur.
		/// </summary>
		/// <param name="produitId">Produit à supprimer</param>
		public virtual void SupprimerProduitLocal(string produitId)
		{
			RestRequest request = CreerRequetePostAvecBody("mercuriale/supprimerProduitLocal");
			request.AddParameter("ProduitId", produitId, ParameterType.GetOrPost);
			ExecuteSansRetour(request);
		}

		public void SupprimerSelection(string selectionId)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/selection/effacer/{selectionId}");
			request.AddParameter("selectionId", selectionId, ParameterType.UrlSegment);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Obtenir le paramétrage global.
		/// </summary>
		/// <returns>Paramétrage global.</returns>
		public ParametrageGlobal ObtenirParametrageGlobal()
		{
			RestRequest request = CreerRequete(Method.GET, "utilisateur/parametres");
			return Execute<ParametrageGlobal>(request).Resultat;
		}

		public IReadOnlyList<OptionMercudyn> ObtenirOptionsMercudyn(bool avecInactifs)
		{
			return ExecuterGetPourId<List<OptionMercudyn>>(avecInactifs, "avecInactifs", "utilisateur/options/{avecInactifs}");
		}

		public IReadOnlyList<OptionMercudyn> ObtenirOptionsAffecteesA(int idUtilisateur)
		{
			return ExecuterGetPourId<List<OptionMercudyn>>(idUtilisateur, "idUtilisateur", "utilisateur/options/{idUtilisateur}");
		}

		/// <summary>
		/// Ajoute ou Modifie un produit tiers pour un client ou fournisseur
		/// </summary>
		/// <param name="produitId">Produit Mercudyn</param>
		/// <param name="fourId">Fournisseur concerné pour l'affectation du code tiers.</param>
		/// <param name="tiersApp">Code tiers de l'application à utiliser.</param>
		/// <param name="codeTiers">Code du produit sur l'application</param>
		/// <returns></returns>
		public int AjoutOuModifierProduitTiers(string produitId, int? fourId, string tiersApp, string codeTiers)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/produitTiers");

			var body = new VueAffecterProduitTiersCode(produitId, tiersApp, codeTiers, fourId);
			request.AddBody(body);

			return Execute<int>(request).Resultat;
		}

		/// <summary>
		/// Modifier l'indice d'un produit sur le serveur.
		/// </summary>
		/// <param name="ids">Produit à modifier</param>
		/// <param name="deplacement">Décalage de l'indice</param>
		public virtual void ModifierIndiceProduitsClients(List<string> ids, int deplacement)
		{
			RestRequest request = CreerRequete(Method.POST, "mercuriale/modifierIndice/{deplacement}");

			request.AddParameter("deplacement", deplacement, ParameterType.UrlSegment);
			request.AddBody(ids);
			ExecuteSansRetour(request);
		}

		public virtual void ModifierIndiceProduitsClients(List<VueProduitSelectionne> produits)
		{
			RestRequest request = CreerRequete(Method.POST, "mercuriale/modifierIndice");
			request.AddBody(produits);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Modifier l'indice pour un produit local.
		/// </summary>
		/// <param name="produits"></param>
		public virtual void ModifierIndiceProduitsLocaux(List<VueProduitSelectionne> produits)
		{
			RestRequest request = CreerRequete(Method.POST, "mercuriale/modifierIndiceLocal");
			request.AddBody(produits);
			ExecuteSansRetour(request);
		}

		public void ModifierNomCommande(string id, string nom)
		{
			// The name travels in the path, so it is subject to URL segment encoding.
			RestRequest request = CreerRequete(Method.POST, "commande/modifiernom/{commandeId}/{nom}");
			request.AddParameter("commandeId", id, ParameterType.UrlSegment);
			request.AddParameter("nom", nom, ParameterType.UrlSegment);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Supprimer une commande sur le serveur.
		/// </summary>
		/// <param name="commandeId"></param>
		public void SupprimerCommande(string commandeId)
		{
			RestRequest request = CreerRequete(Method.POST, "commande/supprimer/{commandeId}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Obtient l'inventaire de l'établissement
		/// </summary>
		public VueInventaire ObtenirInventaire(int etabId)
		{
			return ExecuterGetPourId<VueInventaire>(etabId, "etabId", "utilisateur/inv/{etabId}");
		}

		/// <summary>
		/// Obtenir les prix en inventaire.
		/// </summary>
		/// <param name="etabId"></param>
		/// <param name="productId"></param>
		/// <returns></returns>
		public decimal? ObtenirPrixInventairePour(int etabId, string productId)
		{
			var request = CreerRequete(Method.GET, "utilisateur/inv/prixPour/{etabId}/{productId}");
			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);
			request.AddParameter("productId", productId, ParameterType.UrlSegment);
			return Execute<decimal?>(request).Resultat;
		}

		public VueRetourMajPrix ObtenirPrixInventairePour(int etabId, string[] productsId)
		{
			var request = CreerRequete(Method.POST, "utilisateur/inv/prixPour/");
			request.AddQueryParameter("eId", etabId.ToString());
			var vue = new VueMajPrix();
			foreach (var id in productsId)
			{
				vue.Ids.Add(id);
			}
			request.AddBody(vue);
			return Execute<VueRetourMajPrix>(request).Resultat;
		}

		/// <summary>
		/// Sauver l'inventaire.
		/// </summary>
		/// <param name="vueInventaire"></param>
		public string SauverInventaire(VueInventaire vueInventaire)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/inv/maj");
			request.AddBody(vueInventaire);
			return ExecuteRetourneChaine(request).Resultat;
		}

		/// <summary>
		/// Mise à jour d'un établissement.
		/// </summary>
		/// <param name="eta"></param>
		public RetourDomaine<bool> MajEtablissement(Etablissement eta)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/etab/maj");
			request.AddBody(eta);

			var retour = ExecuteSansRetour(request);

			// Server errors are copied into the establishment's validation. On success any
			// previous ones are removed.
			if (retour.AUneErreur)
			{
				eta.RemplirValidationPar(retour.Erreur.Liste);
			}
			else
			{
				eta.EfacerErreurVAlidationMetier();
			}

			return retour;
		}

		/// <summary>
		/// Supprimer un établissement.
		/// </summary>
		/// <param name="eta"></param>
		/// <returns></returns>
		public RetourDomaine<bool> SupprimerEtablissement(Etablissement eta)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/etab/sup/{ide}");
			request.AddParameter("ide", eta.EtablissementId, ParameterType.UrlSegment);

			var retour = ExecuteSansRetour(request);

			// The same validation rule as the update applies to deletion.
			if (retour.AUneErreur)
			{
				eta.RemplirValidationPar(retour.Erreur.Liste);
			}
			else
			{
				eta.EfacerErreurVAlidationMetier();
			}

			return retour;
		}

		/// <summary>
		/// Supprime un fournisseur local physiquement.
		/// </summary>
		/// <param name="fournisseurId"></param>
		public virtual RetourDomaine<bool> SupprimerFournisseurLocal(int fournisseurId)
		{
			var request = CreerRequete(Method.POST, "fournisseur/sup/fournisseurLocal/{flId}");
			request.AddParameter("flId", fournisseurId, ParameterType.UrlSegment);
			var retour = ExecuteSansRetour(request);
			return retour;
		}

		/// <summary>
		/// Obtenir les données utilisateur pour un établissement donné.
		/// </summary>
		/// <param name="user">utilisateur pour lequel il faut récupérer l'établissement</param>
		/// <param name="etablissementId">établissement demandé</param>
		/// <returns>Etablissement pour l'utilisateur passé en paramètre.</returns>
		public Etablissement ObtenirEtablissement(IUtilisateur user, int etablissementId)
		{
			RestRequest request = CreerRequete(Method.GET, "utilisateur/etab/{ide}");
			request.AddParameter("ide", etablissementId, ParameterType.UrlSegment);

			var retour = Execute<Etablissement>(request);

			// The establishment is filled with the user and its suppliers before being returned.
			// This makes a second request for the suppliers.
			retour.Resultat.Hydrater(user, ObtenirFournisseurs(etablissementId));

			return retour.Resultat;
		}

		/// <summary>
		/// Obtenir les établissements pour un utilisateur donné.
		/// </summary>
		/// <param name="user">utilisateur pour lequel il faut récupérer les établissements</param>
		/// <returns>Une collection d'UtilisateurEtablissement pour l'utilisateur passé en paramètre.</returns>
		public List<Etablissement> ObtenirEtablissements(IUtilisateur user)
		{
			RestRequest request = CreerRequete(Method.GET, "utilisateur/etablissements/{userId}");
			request.AddParameter("userId", user.UtilisateurId, ParameterType.UrlSegment);
			return Execute<List<Etablissement>>(request).Resultat;
		}

		/// <summary>
		/// Retourner la commande à ajouter au serveur OU aller chercher sur le serveur (mise à jour) si déjà existante.
		/// </summary>
		/// <param name="commandeId">L'id de la commande</param>
		/// <returns>La commande demandée</returns>
		public VueCommandeDetaillee ObtenirCommandeDetaillee(string commandeId)
		{
			return ExecuterGetPourId<VueCommandeDetaillee>(commandeId, "commandeId", "commande/details/{commandeId}");
		}

		/// <summary>
		/// Retourner la commande à ajouter au serveur OU aller chercher sur le serveur (mise à jour) si déjà existante.
		/// </summary>
		/// <param name="commandeId">L'id de la commande</param>
		/// <returns>La commande demandée</returns>
		public VueCommandeDetaillee MaJEtObtenirCommandeDetaillee(string commandeId)
		{
			return ExecuterGetPourId<VueCommandeDetaillee>(commandeId, "commandeId", $"commande/detailsajour/{{commandeId}}");
		}

		/// <summary>
		/// Obtenir les fournisseurs standards (uniquement).
		/// </summary>
		/// <returns>Les fournisseurs standards</returns>
		public override List<Fournisseur> ObtenirFournisseurs()
		{
			RestRequest request = CreerRequete(Method.GET, $"fournisseur/standards");
			return Execute<List<Fournisseur>>(request).Resultat;
		}

		/// <summary>
		/// Obtenir les fournisseurs pour un établissement.
		/// </summary>
		/// <returns>Les fournisseurs pour l'établissement passé en paramètre.</returns>
		public override List<FournisseurAbstrait> ObtenirFournisseurs(int etablissementId)
		{
			// The establishment id is appended directly to the end of the route constant.
			RestRequest request = CreerRequete(Method.GET, ConstantesURL.ObtenirFournisseurPourEtab + etablissementId.ToString());
			return Execute<List<FournisseurAbstrait>>(request).Resultat;
		}

		/// <summary>
		/// Obtenir un fournisseur minimum (mercuriale)
		/// </summary>
		/// <param name="fournisseurId"></param>
		/// <returns></returns>
		public virtual FournisseurMinimum ObtenirFournisseurMinimum(int fournisseurId)
		{
			RestRequest request = CreerRequete(Method.GET, string.Format(ConstantesURL.FournisseurMinimum, fournisseurId));
			return Execute<FournisseurMinimum>(request).Resultat;
		}

		/// <summary>
		/// Obtenir les fournisseurs minimum (mercuriale)
		/// </summary>
		/// <returns></returns>
		public override List<FournisseurMinimum> ObtenirFournisseursMinimums(int? etabId)
		{
			// A null establishment is sent as 0 in the formatted URL.
			RestRequest request = CreerRequete(Method.GET, string.Format(ConstantesURL.FournisseursMinimums, etabId ?? 0));
			return Execute<List<FournisseurMinimum>>(request).Resultat;
		}

		/// <summary>
		/// Crée un fournisseur local sur le serveur.
		/// </summary>
		/// <param name="fl">Fournisseur à ajouter</param>
		/// <returns>L'identifiant Mercudyn du fournisseur créé.</returns>
		public int AjouterFournisseurLocal(FournisseurLocal fl)
		{
			RestRequest request = CreerRequete(Method.POST, "fournisseur/ajout/fournisseurLocal");
			request.AddBody(fl);
			RetourDomaine<int> retour = Execute<int>(request);

			// Validation errors are shown on the local supplier. On error the id returned is the
			// default result of RetourDomaine.
			if (retour.AUneErreur)
			{
				fl.RemplirValidationPar(retour.Erreur.Liste);
			}
			else
			{
				fl.EffacerErreurValidationMetier();
			}

			return retour.Resultat;
		}

		/// <summary>
		/// Crée un dépot fournisseur sur le serveur.
		/// </summary>
		/// <param name="df">Dépôt fournisseur à ajouter</param>
		/// <returns>L'identifiant Mercudyn du dépôt fournisseur créé.</returns>
		public int AjouterDepot(DepotFournisseur df)
		{
			RestRequest request = CreerRequete(Method.POST, "fournisseur/ajout/depot");
			request.AddBody(df);
			return Execute<int>(request).Resultat;
		}

		/// <summary>
		/// Affecter un fournisseur local à un établissement sur le serveur
		/// </summary>
		/// <param name="flId">Fournisseur à affecter</param>
		/// <param name="etabId">Etablissement à qui est destiné le fournisseur</param>
		public void AffecterFournisseurLocal(int flId, int etabId)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/affecterFournisseurLocal/{flId}/{etabId}");
			request.AddParameter("flId", flId, ParameterType.UrlSegment);
			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Affecter un fournisseur local à des établissements sur le serveur
		/// </summary>
		/// <param name="flId">Fournisseur à affecter</param>
		/// <param name="etabsId">Etablissements à qui est destiné le fournisseur</param>
		public void AffecterFournisseurLocal(int flId, List<int> etabsId)
		{
			RestRequest request = CreerRequete(Method.POST, "utilisateur/affecterFournisseurLocal/{flId}");
			request.AddParameter("flId", flId, ParameterType.UrlSegment);
			request.AddBody(etabsId);
			ExecuteSansRetour(request);
		}

		public void RemplacerReferencementFamillePar(List<object> familles, int fournId)
		{
			RestRequest request = CreerRequete(Method.POST, "fournisseur/remplacerReferencementFamillePar/{fournId}");
			request.AddParameter("fournId", fournId, ParameterType.UrlSegment);
			request.AddBody(familles);
			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Obtenir les lignes liées à une commande.
		/// </summary>
		/// <param name="commandeId"></param>
		/// <returns></returns>
		public List<VueLigneCommande> ObtenirLignes(string commandeId)
		{
			return ExecuterGetPourId<List<VueLigneCommande>>(commandeId, "commandeId", $"commande/lignes/{{commandeId}}");
		}

		/// <summary>
		/// Obtient la mercuriale client
		/// </summary>
		/// <param name="fog"></param>
		/// <param name="etablissementId"></param>
		/// <returns></returns>
		public DonneesMercuriale ObtenirMercurialeClient(FamilleOuGamme fog, int etablissementId, bool sansFournisseur)
		{
			RestRequest request = CreerRequete(Method.GET, "mercuriale/client/{familleId}/{estGamme}/{etablissementId}");
			request.AddParameter("familleId", fog.Id, ParameterType.UrlSegment);
			request.AddParameter("estGamme", fog.EstGamme, ParameterType.UrlSegment);
			request.AddParameter("etablissementId", etablissementId, ParameterType.UrlSegment);

			return new DonneesMercuriale(Execute<VueMercuriale>(request).Resultat, sansFournisseur);
		}

		/// <summary>
		/// Télécharger un produit client sur le serveur.
		/// </summary>
		/// <param name="produitId">Le numéro mercudyn de produit</param>
		/// <returns>Le produit demandé</returns>
		public ProduitClient ObtenirProduitClient(string produitId)
		{
			return ExecuterGetPourId<ProduitClient>(produitId, "produitId", $"mercuriale/produitClient/{{produitId}}");
		}

		/// <summary>
		/// Télécharger un produit hors marché sur le serveur.
		/// </summary>
		/// <param name="produitId">Le numéro mercudyn de produit</param>
		/// <returns>Le produit demandé</returns>
		public virtual ProduitMinimum ObtenirProduitMinimum(string produitId)
		{
			return ExecuterGetPourId<ProduitMinimum>(produitId, "produitId", $"{ConstantesURL.ObtenirProduitMinimum}{{produitId}}");
		}

		/// <summary>
		/// Obtenir tous les noms de produit pour la recherche toutes familles.
		/// </summary>
		/// <returns></returns>
		public virtual List<VueRechercheToutesFamilles> ObtenirProduitsPourRechercheToutesFamilles()
		{
			RestRequest request = CreerRequete(Method.GET, $"mercuriale/produits/");
			return Execute<List<VueRechercheToutesFamilles>>(request).Resultat;
		}

		/// <summary>
		/// Offres pour un produit
		/// </summary>
		/// <param name="produitId"></param>
		/// <param name="qteDemandee"></param>
		/// <param name="etablissementId"></param>
		/// <returns></returns>
		public OffresProduit OffrePourProduit(string produitId, decimal qteDemandee, int etablissementId)
		{
			RestRequest request = CreerRequete(Method.GET, $"mercuriale/offreProduit/{{produitId}}/{{qteDemandee}}/{{etablissementId}}");
			request.AddParameter("produitId", produitId, ParameterType.UrlSegment);
			request.AddParameter("etablissementId", etablissementId, ParameterType.UrlSegment);
			// The quantity is formatted with the invariant culture so the decimal separator is
			// always a dot. For example, 2,5 typed under a French culture is sent as 2.5 in the
			// path.
			request.AddParameter("qteDemandee", qteDemandee.ToString(CultureInfo.InvariantCulture), ParameterType.UrlSegment);

			return Execute<OffresProduit>(request).Resultat;
		}

		/// <summary>
		/// Retourner le mieux disant pour une liste de produits
		/// </summary>
		/// <param name="lignesProduitsValides">Lignes des produits dont il faut obtenir les offres</param>
		/// <param name="etablissementId">id de l'établissement pour qui les offres doivent être renvoyées</param>
		/// <param name="idFournisseursExclus">Fournisseurs à exclure</param>
		/// <returns></returns>
		public List<DetailOffreFournisseurParProduit> ObtenirMieuxDisantPour(IEnumerable<VueLigneCommande> lignesProduitsValides, int etablissementId, IEnumerable<int> idFournisseursExclus)
		{
			RestRequest request = CreerRequete(Method.POST, $"mercuriale/mieuxdisant");

			var body = new VueOptimisationMieuxdisant()
			{
				EtablissementId = etablissementId,
				Lignes = lignesProduitsValides.ToList(),
				IdFournisseursExclus = idFournisseursExclus != null ? idFournisseursExclus.ToList() : new List<int>()
			};
			request.AddBody(body);
			return Execute<List<DetailOffreFournisseurParProduit>>(request).Resultat;
		}

		/// <summary>
		/// Retournement du meilleur scénario pour chaque produits
		/// </summary>
		public List<DetailOffreFournisseurParProduit> OptimiserMieuxDisantPour(IEnumerable<VueLigneCommande> lignesProduitsValides, int etablissementId, IEnumerable<int> idFournisseursExclus)
		{
			RestRequest request = CreerRequete(Method.POST, $"mercuriale/mieuxdisantoptim");

			var body = new VueOptimisationMieuxdisant()
			{
				EtablissementId = etablissementId,
				Lignes = lignesProduitsValides.ToList(),
				IdFournisseursExclus = idFournisseursExclus != null ? idFournisseursExclus.ToList() : new List<int>()
			};
			request.AddBody(body);
			return Execute<List<DetailOffreFournisseurParProduit>>(request).Resultat;
		}

		/// <summary>
		/// Affecter fournisseur spécifié en tant que mieux disant pour chaque produits
		/// </summary>
		public List<DetailOffreFournisseurParProduit> AffecterFournisseurA(int idFournisseur, IEnumerable<VueLigneCommande> lignesProduitsValides, int etablissementId, IEnumerable<int> idFournisseursExclus)
		{
			RestRequest request = CreerRequete(Method.POST, $"mercuriale/affecterFournisseurA/{{idFournisseur}}");

			var body = new VueOptimisationMieuxdisant()
			{
				EtablissementId = etablissementId,
				Lignes = lignesProduitsValides.ToList(),
				IdFournisseursExclus = idFournisseursExclus != null ? idFournisseursExclus.ToList() : new List<int>()
			};

			request.AddParameter("idFournisseur", idFournisseur, ParameterType.UrlSegment);
			request.AddBody(body);
			return Execute<List<DetailOffreFournisseurParProduit>>(request).Resultat;
		}

		/// <summary>
		/// Vérifier l'existence d'une modification sur une commande.
		/// </summary>
		/// <param name="commandeId">Id de commande à vérifier.</param>
		/// <param name="hashCode">HashCode de la commande actuelle.</param>
		/// <returns></returns>
		public string ObtenirModifieurConcurrent(string commandeId, int hashCode)
		{
			// The local hash is sent so the server can compare it with its own version of the
			// order.
			RestRequest request = CreerRequete(Method.GET, $"commande/obtenirModifieurConcurrent/{{commandeId}}/{{hashCode}}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			request.AddParameter("hashCode", hashCode, ParameterType.UrlSegment);
			return ExecuteRetourneChaine(request).Resultat;
		}

		/// <summary>
		/// Envoyer la commande au fournisseur.
		/// </summary>
		/// <param name="commandeId">Identifiant de la commande à envoyer</param>
		public void EnvoyerBDC(string commandeId, ParametresEnvoiBDC parametres)
		{
			RestRequest request = CreerRequete(Method.POST, $"commande/EnvoyerBdc/{{commandeId}}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			request.AddBody(parametres);

			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Obtenir le script de mise à jour
		/// </summary>
		/// <returns></returns>
		public string ObtenirScriptSynchroDuServeur()
		{
			var client = ObtenirClient();
			var jsonReponse = "";
			Stopwatch chrono = new Stopwatch();
			chrono.Start();

			// The request is built directly and sent with DownloadData, because the response is a
			// raw zip archive and not JSON.
			RestRequest request = new RestRequest("utilisateur/synchro", Method.GET);

			var datasName = client.DownloadData(request);

			// The size is logged in whole kilobytes using integer division. For example, 5000
			// bytes is logged as 4 Kb.
			Globals.Logger.LogInfo($"Synchro - récupération : {datasName.Length / 1024} Kb ", new ContexteLog(Globals.CurrentUser));

			using (var myzip = ZipFile.Read(new MemoryStream(datasName)))
			{
				// Only the first entry of the archive is read. It holds the synchronisation JSON.
				var z = myzip.Entries.First();

				// Accès direct au stream du zip
				using (var ms = new MemoryStream())
				{
					z.Extract(ms);
					// The stream is rewound after extraction so the reader starts at the beginning
					// of the content.
					ms.Position = 0;
					jsonReponse = (new StreamReader(ms)).ReadToEnd();
				}
				chrono.Stop();
				Globals.Logger.LogDebug($"Temps de récupération synchro {chrono.ElapsedMilliseconds} ms", new ContexteLog(Globals.CurrentUser));

				// In full debug mode the archive received is also kept in the application's
				// temporary folder.
				if (Globals.FullDebug)
				{
					// The file name carries the time of saving so successive archives do not
					// overwrite each other.
					myzip.Name = Path.Combine(Globals.ParametresStandard.CheminTemporaireApp, $"sync{DateTime.Now.ToString("yyMMdd-hhmmss")}.zip");
					myzip.Save(myzip.Name);
				}
			}

			return jsonReponse;
		}

		/// <summary>
		/// Envoyer les modifications sur le serveur.
		/// </summary>
		/// <param name="elements">élements modifiés.</param>
		public void EnvoyerSynchro(ASynchroniser elements)
		{
			var stream = elements.SerializeToMemoryStream();
			// The archive name carries the date and minute, and the same name is used on disk and
			// when sending.
			string nomZip = $"MiseAJour-{DateTime.Now.ToString("yyMMdd_HHmm")}.zip";
			var ms = new MemoryStream();

			using (var zip = new ZipFile() { Name = nomZip, CompressionLevel = Ionic.Zlib.CompressionLevel.Level9 })
			{
				// The serialised stream is rewound before it is added, otherwise the entry would
				// start from the current position.
				stream.Seek(0, SeekOrigin.Begin);
				zip.AddEntry("synchro.xml", stream);

				var path = Path.Combine(Globals.ParametresStandard.CheminTemporaireApp, nomZip);
				// A copy is written to disk in the temporary folder, and a second copy is written
				// to memory to be sent.
				zip.Save(path);

				// backup en RAM
				zip.Save(ms);
			}

			// The memory stream is rewound before ToArray and sending.
			ms.Seek(0, SeekOrigin.Begin);

			var client = ObtenirClient();

			RestRequest request = CreerRequete(Method.POST, "utilisateur/synchro");
			request.AddFileBytes("fichier", ms.ToArray(), nomZip, "application/x-gzip");

			// The client is called directly and its response is passed to GererResultatReponse for
			// error handling.
			var response = client.Execute(request);

			GererResultatReponse(response);
		}

		/// <summary>
		/// Exporter le document mercu papier au format PDF.
		/// </summary>
		/// <param name="etabId"></param>
		/// <param name="dateMercu"></param>
		/// <returns></returns>
		public virtual MemoryStream ExporterMercuPapier(int etabId, DateTime dateMercu)
		{
			RestRequest request = CreerRequete(Method.POST, $"document/mercuPapier/{{etabId}}/{{dateMercu}}");
			request.AddParameter("dateMercu", dateMercu.ToString("yyyyMMdd"), ParameterType.UrlSegment);
			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);
			// The bytes received are wrapped in a new MemoryStream at position 0, ready to be
			// read.
			return new MemoryStream(ExecuteRetourneStream(request).Resultat);
		}

		/// <summary>
		/// Envoyer la demande d'import d'un fichier d'inventaire.
		/// </summary>
		/// <param name="path">Le chemin du fichier d'import.</param>
		/// <returns></returns>
		public virtual RetourDomaine<VueInventaire> ImporterInventaire(string path, int etabId)
		{
			MemoryStream ms = new MemoryStream();

			FileStream fs = null;
			try
			{
				// A file that cannot be opened is returned as a domain error whose message is the
				// exception text, and no exception is raised.
				fs = new FileStream(path, FileMode.Open);
			}
			catch (Exception ex)
			{
				return new RetourDomaine<VueInventaire>() { Erreur = new JsonErreur("\n- " + ex.Message) };
			}
			// The file is copied fully into memory and then closed before the request is sent.
			using (fs)
			{
				fs.CopyTo(ms);
			}
			ms.Seek(0, SeekOrigin.Begin);

			RestRequest request = CreerRequete(Method.POST, $"document/importerInventaire/{{etabId}}");
			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);
			// The file's path is used as the name of the file sent.
			request.AddFileBytes("buffer", ms.ToArray(), path, "application/x-gzip");
			return Execute<VueInventaire>(request);
		}

		/// <summary>
		/// Exporter l'inventaire au format PDF ou EXCEL.
		/// </summary>
		/// <returns></returns>
		public virtual MemoryStream ExporterInventaire(VueInventaire vi, bool pdf = false)
		{
			string req = "document/exporterInventaire";

			// The PDF variant is chosen by suffixing the route. Without the flag the spreadsheet
			// export route is used.
			if (pdf)
			{
				req += "PDF";
			}

			RestRequest request = CreerRequete(Method.POST, req);

			request.AddBody(vi);

			// As with the other exports, the response bytes become a readable stream.
			return new MemoryStream(ExecuteRetourneStream(request).Resultat);
		}

		/// <summary>
		/// Obtenir les fournisseurs d'un ensemble d' établissement (séparés par des virgules)
		/// </summary>
		/// <returns></returns>
		public List<FournisseurAbstrait> ObtenirFournisseursPour(string idSeparesParVirgule)
		{
			// The comma-separated ids are appended as they are to the end of the path.
			RestRequest request = CreerRequete(Method.GET, $"fournisseur/PourEtablissements/" + idSeparesParVirgule);
			return Execute<List<FournisseurAbstrait>>(request).Resultat;
		}

		/// <summary>
		/// Exporter le statistique sur les commandes
		/// </summary>
		/// <param name="commandesId"></param>
		/// <returns></returns>
		public virtual MemoryStream ExporterStatsCommandes(List<string> commandesId)
		{
			string req = "document/ObtenirExportStatsCommandes";

			RestRequest request = CreerRequete(Method.POST, req);

			request.AddBody(commandesId);

			// The order ids are sent in the body and the response file is returned as a stream.
			return new MemoryStream(ExecuteRetourneStream(request).Resultat);
		}

		/// <summary>
		/// Effectuer le transfert des informations fournisseurs en provenance d'HODIS
		/// </summary>
		public RetourDomaine<byte[]> TransfererHodis(int etabId)
		{
			RestRequest request = CreerRequete(Method.POST, $"integration/transfererHodis/{{etabId}}");

			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);

			// The raw domain result is returned so the caller can check for an error before using
			// the bytes.
			return ExecuteRetourneStream(request);
		}

		/// <summary>
		/// Effectuer le transfert des informations fournisseurs en provenance d'HODIS sur les commandes
		/// </summary>
		public RetourDomaine<bool> ValiderTransfertHodisSurCommandes(int etabId)
		{
			RestRequest request = CreerRequete(Method.POST, $"commande/validerTransfertHodisSurCommandes/{{etabId}}");

			request.AddParameter("etabId", etabId, ParameterType.UrlSegment);

			return ExecuteSansRetour(request);
		}

		/// <summary>
		/// Annuler le transfert Hodis sur une commande
		/// </summary>
		public void AnnulerTransfertHodisSurCommande(string commandeId)
		{
			RestRequest request = CreerRequete(Method.GET, $"commande/annulerTransfertHodisSurCommande/{{commandeId}}");

			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);

			ExecuteSansRetour(request);
		}

		/// <summary>
		/// Savoir si une commande est terminée
		/// </summary>
		public bool CommandeEstTerminee(string commandeId)
		{
			RestRequest request = CreerRequete(Method.GET, $"commande/CommandeEstTerminee/{{commandeId}}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			return Execute<bool>(request).Resultat;
		}

		/// <summary>
		/// Savoir si une commande est en validation
		/// </summary>
		public bool CommandeEstEnValidation(string commandeId)
		{
			RestRequest request = CreerRequete(Method.GET, $"commande/CommandeEstEnValidation/{{commandeId}}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			return Execute<bool>(request).Resultat;
		}

		/// <summary>
		/// Signaler que la liste de produits spécifiés sont manquants dans HODIS
		/// </summary>
		public bool AffectationsHodisManquantes(List<string> idProduits)
		{
			RestRequest request = CreerRequete(Method.POST, $"commande/AffectationsHodisManquantes/");
			request.AddBody(idProduits);
			return Execute<bool>(request).Resultat;
		}

		/// <summary>
		/// Demander une validation de la commande
		/// </summary>
		public RetourDomaine<bool> DemanderValidationCommande(string commandeId)
		{
			RestRequest request = CreerRequete(Method.GET, $"commande/DemanderValidationCommande/{{commandeId}}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			return ExecuteSansRetour(request);
		}

		/// <summary>
		/// Valider la commande spécifiée
		/// </summary>
		public RetourDomaine<bool> ValiderCommande(string commandeId, int fournisseurId, string numeroEngagement)
		{
			// The three values are placed in the path. The engagement number therefore has to be
			// valid as a URL segment.
			RestRequest request = CreerRequete(Method.GET, $"commande/ValiderCommande/{{commandeId}}/{{fournisseurId}}/{{numeroEngagement}}");
			request.AddParameter("commandeId", commandeId, ParameterType.UrlSegment);
			request.AddParameter("fournisseurId", fournisseurId, ParameterType.UrlSegment);
			request.AddParameter("numeroEngagement", numeroEngagement, ParameterType.UrlSegment);
			return ExecuteSansRetour(request);
		}

		/// <summary>
		/// Retourner la liste des spéciaux en fonction du département spécifié.
		/// </summary>
		public List<VueSpeciaux> ObtenirListSpeciaux(int departement)
		{
			RestRequest request = CreerRequete(Method.GET, "Document/Speciaux/ObtenirListeSpeciaux/{departement}");
			request.AddParameter("departement", departement, ParameterType.UrlSegment);
			return Execute<List<VueSpeciaux>>(request).Resultat;
		}

		/// <summary>
		/// Retourner la liste des images en fonction que la liste de (id)fournisseurs reçue.
		/// </summary>
		public List<FournisseurImage> ObtenirImagesFournisseurs(List<int> fournisseurs)
		{
			RestRequest request = CreerRequete(Method.POST, "fournisseur/ObtenirImagesFournisseurs");
			request.AddBody(fournisseurs);

			// Supplier images are sorted by file name to give a stable order.
			return Execute<List<FournisseurImage>>(request).Resultat.OrderBy(x => x.NomFichier).ToList();
		}

		/// <summary>
		/// On récupère les logos des fournisseur visible en accueil
		/// </summary>
		/// <returns></returns>
		public List<FournisseurImage> ObtenirLogosFournisseurPourAccueil()
		{
			RestRequest request = CreerRequete(Method.GET, "fournisseur/ObtenirLogosFournisseurPourAccueil");

			// Home page logos are also sorted by file name.
			return Execute<List<FournisseurImage>>(request).Resultat.OrderBy(x => x.NomFichier).ToList();
		}

		/// <summary>
		/// Incrémenter le compteur du speciaux spécifié
		/// </summary>
		public RetourDomaine<bool> IncrementerCompteurSpeciaux(int speciauxId)
		{
			RestRequest request = CreerRequete(Method.GET, "document/IncrementerCompteurSpeciaux");
			// The special's id is passed as an ordinary GET parameter.
			request.AddParameter("speciauxId", speciauxId);
			return ExecuteSansRetour(request);
		}

		/// <summary>
		/// Obtenir une liste d'informations pour l'encart sur la page
		/// </summary>
		public List<InformationAccueil> ObtenirInformationsAccueil()
		{
			RestRequest request = CreerRequete(Method.GET, "document/ObtenirInformationsAccueil");

			// Home information is sorted from the most recent start date to the oldest.
			return Execute<List<InformationAccueil>>(request).Resultat.OrderByDescending(x => x.DateDebut).ToList();
		}
	}
}
