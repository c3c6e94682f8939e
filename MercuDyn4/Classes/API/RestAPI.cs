using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Security;
using IxneRo.Exceptions;
using IxneRo.Infrastructure;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using MercuDyn4.Annotations;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Vues.Mercuriale;

namespace MercuDyn4.Classes.API {
	/// <summary>
	/// Préfère utiliser les méthodes de cette classe plutôt que de créer un HttpClient à chaque opération : https://stackoverflow.com/a/22561368
	/// </summary>
	public abstract class RestAPI {
		protected readonly string _baseUrl;

		protected string Login;

		private string _password;

		public abstract List<Fournisseur> ObtenirFournisseurs();
		public abstract List<FournisseurMinimum> ObtenirFournisseursMinimums(int? etabId);
		public abstract DonneesMercuriale ObtenirMercuriale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale, bool sansFournisseurs);
		public abstract List<FournisseurAbstrait> ObtenirFournisseurs(int etablissementId);
		
		/// <summary>
		/// baseUrl must be an absolute URI, because each client builds new Uri(_baseUrl).
		/// </summary>
		protected RestAPI(string login, string password, string baseUrl) {
			Login = login;
			_password = password;
			_baseUrl = baseUrl;
		}

		/// <summary>
		/// Takes effect on the next call, since every call builds a new client with the current
		/// credentials.
		/// </summary>
		public void ChangeUser(string login, string password) {
			Login = login;
			_password = password;
		}

		internal RestClient ObtenirClient() {
			RestClient restClient = new RestClient {
				BaseUrl = new Uri(_baseUrl),
				Authenticator = new HttpBasicAuthenticator(Login, _password)
			};

			// The same Newtonsoft settings handle every JSON content type the server may send.
			restClient.AddHandler("application/json", NewtonsoftJsonSerializer.Default);
			restClient.AddHandler("text/json", NewtonsoftJsonSerializer.Default);
			restClient.AddHandler("text/x-json", NewtonsoftJsonSerializer.Default);
			restClient.AddHandler("text/javascript", NewtonsoftJsonSerializer.Default);
			restClient.AddHandler("*+json", NewtonsoftJsonSerializer.Default);

			// A missing setting converts to false. A value other than true or false throws
			// FormatException.
			if (Convert.ToBoolean(ConfigurationManager.AppSettings["UseFiddler"])) {
				// to capture request going out in Fiddler
				restClient.BaseUrl = new Uri(_baseUrl.Replace("localhost", "localhost.fiddler"));
			}

			return restClient;
		}

		protected static RestRequest CreerRequete(Method methode, string url) {
			return new RestRequest(methode) {
				Resource = url,
				RequestFormat = DataFormat.Json,
				JsonSerializer = NewtonsoftJsonSerializer.Default
			};
		}

		protected static RestRequest CreerRequetePostAvecBody(string url) {
			return new RestRequest(Method.POST) {
				Resource = url
			};
		}

		/// <summary>
		/// Resultat is true exactly when no error was returned. Thrown errors propagate.
		/// </summary>
		internal RetourDomaine<bool> ExecuteSansRetour(RestRequest requete) {
			var client = ObtenirClient();
			Tracer(requete, client);

			var repRest = client.Execute(requete);

			var erreur = GererResultatReponse(repRest);

			return new RetourDomaine<bool>(erreur, erreur == null);
		}

		protected RetourDomaine<T> Execute<T>(RestRequest requete) where T : new() {
			var client = ObtenirClient();

			RetourDomaine<T> r = new RetourDomaine<T>();

			Tracer(requete, client);

			var repRest = client.Execute<T>(requete);

			r.Erreur = GererResultatReponse(repRest);

			// Resultat stays default(T) whenever an error is returned.
			r.Resultat = default(T);

			if (r.Erreur == null) {
				// The value returned is parsed here from Content with TypeNameHandling.Auto.
				r.Resultat = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(repRest.Content, new Newtonsoft.Json.JsonSerializerSettings { TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto });
			}

			return r;
		}

		internal void Tracer(RestRequest requete, RestClient client) {
			// Only the path and query are logged, except for /famille/toutes, which logs the full
			// URI.
			string url = client.BuildUri(requete).PathAndQuery;

			if (url.EndsWith("/famille/toutes")) {
				url = client.BuildUri(requete).AbsoluteUri;
			}

			Outils.LoggerAppelService($"{requete.Method} {url}");
		}

		/// <summary>
		/// Pour une méthode POST retournant un Entier.
		/// </summary>
		/// <remarks>
		/// Non testé car pas de POST retournant simplement un entier dans cette API.
		/// </remarks>
		protected int Execute(RestRequest requete) {
			RestClient client = ObtenirClient();

			Tracer(requete, client);

			var repRest = client.Execute(requete);

			GererResultatReponse(repRest);

			// A null body converts to 0. A non-numeric body throws FormatException.
			return Convert.ToInt32(repRest.Content);
		}

		protected RetourDomaine<string> ExecuteRetourneChaine(RestRequest requete) {
			var client = ObtenirClient();

			Tracer(requete, client);

			var r = new RetourDomaine<string>();

			var repRest = client.Execute(requete);

			r.Erreur = GererResultatReponse(repRest);

			r.Resultat = null;

			if (r.Erreur == null) {
				r.Resultat = repRest.Content;

				// Sans le nettoyage ci-dessous la chaine serait entouré de "" ce qui empêche d'appeler l'URL dans un navigateur.
				if (r.Resultat.StartsWith("\"")) {
					// Drops the first and last characters, so "\"abc\"" becomes abc.
					r.Resultat = r.Resultat.Substring(1, r.Resultat.Length - 2);
				}
			}

			return r;
		}

		protected RetourDomaine<byte[]> ExecuteRetourneStream(RestRequest requete) {
			var client = ObtenirClient();

			Tracer(requete, client);

			var r = new RetourDomaine<byte[]>();

			var repRest = client.Execute(requete);

			r.Erreur = GererResultatReponse(repRest);

			r.Resultat = null;

			if (r.Erreur == null) {
				// The raw body bytes, with no parsing.
				r.Resultat = repRest.RawBytes;
			}

			return r;
		}

		/// <summary>
		/// Appelle l'url spécifié avec les paramètres fournis pour récupérer un objet où <paramref name="id" /> est une des propriétés de type <typeparamref name="TRetour" />.<br/>
		/// Ex : GET api/utilisateurs/100 doit retourner un Utilisateur
		/// </summary>
		protected TRetour ExecuterGetPourId<TRetour>(object id, string nomParametreId, string url) where TRetour : new() {
			var requete = CreerRequete(Method.GET, url);

			// Fills the {nomParametreId} segment of url. For example, api/utilisateurs/{id} with
			// 100 gives api/utilisateurs/100.
			requete.AddParameter(nomParametreId, id, ParameterType.UrlSegment);

			return Execute<TRetour>(requete).Resultat;
		}

		/// <summary>
		/// Returns null on success and returns a JsonErreur for errors shown to the user or for a
		/// 401. All other failures throw.
		/// </summary>
		protected JsonErreur GererResultatReponse(IRestResponse response) {
			switch (response.StatusCode) {
				case HttpStatusCode.InternalServerError:
				case HttpStatusCode.MethodNotAllowed:
				case HttpStatusCode.UnsupportedMediaType:
					var exception = response.ErrorException;

					string messageUtilisateur = "Erreur interne au Serveur";

					JsonErreur messageErreur = null;
					try {
						// JsonErreur throws JsonReaderException when the body is not JSON, for
						// example an HTML error page.
						messageErreur = new JsonErreur(response);
					}
					catch (JsonReaderException) {
						// Surement une erreur html dont pas géré par newtonsoft et donc affichée dans le navigateur. On utilise le <title> pour le message d'erreur.
						var idx = response.Content.IndexOf("<title>", StringComparison.OrdinalIgnoreCase);
						if (idx >= 0) {
							// 7 is the length of "<title>". For "<title>Oops</title>", idx becomes
							// 7 and idxFin 11, so Substring(7, 4) gives "Oops".
							idx += 7;
							var idxFin = response.Content.IndexOf("</title>", StringComparison.OrdinalIgnoreCase);
							messageErreur = new JsonErreur(response.Content.Substring(idx, idxFin - idx));
							exception = null; // On envoi pas d'exception avec l'erreur html qui pollu le stack trace dans le message.
						}
					}

					// Only exception types starting with "IxneRo.Exceptions.Metier" are returned
					// to the caller. Every other error is thrown.
					if (messageErreur != null && messageErreur.EstExceptionAfficheUtilisateur) {
						// Retourne l'erreur à l'appelant qui indiquera à l'utilisateur l'erreur sans lever d'exception donc sans faire crasher l'appli.
						return messageErreur;
					}

					// The business message falls back from the parsed error, to the status
					// description, to the status code name.
					var messageMetier = messageErreur?.ObtenirMessageErreur() ?? response.StatusDescription ?? response.StatusCode.ToString();
					throw new ExceptionVELTAVIK(messageUtilisateur, messageMetier, exception);

				case HttpStatusCode.Unauthorized:
					// tester response.ResponseUri qui est plus fiable que response.ErrorMessage sur mono
					string message;

					// A 401 on a URI ending in "amercudyn" means bad credentials and throws. Any
					// other 401 is returned as an error.
					if (response.ResponseUri.AbsoluteUri.EndsWith("amercudyn")) {
						message = "Login et/ou mot de passe invalide";

						throw new SecurityException(message);
					}

					message = "Vous n'êtes pas autorisé pour cette action";

					JsonErreur erreur;

					// An empty body or a non-JSON body both give the fixed message.
					if (!string.IsNullOrWhiteSpace(response.Content)) {
						try {
							erreur = new JsonErreur(response);
						}
						catch (JsonReaderException) {
							erreur = new JsonErreur(message);
						}
					}
					else {
						erreur = new JsonErreur(message);
					}

					return erreur;

				case HttpStatusCode.NotFound:
					throw new Exception("Point d'entrée non trouvé : " + response.ResponseUri);
			}

			// Transport errors and 400 responses throw. A WebException is rethrown as is.
			if (response.ErrorException != null || response.StatusCode == HttpStatusCode.BadRequest) {
				var webException = response.ErrorException as WebException;

				if (webException != null) {
					throw webException;
				}

				if (response.ErrorException != null) {
					throw response.ErrorException;
				}

				// Only a 400 without a transport error reaches this line. The body goes into the
				// message.
				throw new ApplicationException($"Erreur {response.ResponseUri}: " + response.Content, response.ErrorException);
			}

			// Any status not handled above, including 2xx and other 4xx codes, counts as success.
			return null;
		}
	}
}
