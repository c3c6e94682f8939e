/*
 * Turns a failed REST response into an error record: a JSON body is read dynamically for Message,
 * ExceptionMessage, ExceptionType and StackTrace, otherwise the plain text becomes the message.
 * Only RuntimeBinderException is caught here, so a body that is not valid JSON lets
 * JsonReaderException reach the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using IxneRo.Interface;
using RestSharp;

namespace MercuDyn4.Classes.API {
    public class JsonErreur : IMessageErreur {
        public JsonErreur(IRestResponse response) {
            try {
                // When the body parses to something other than an object, the member reads below
                // throw RuntimeBinderException and the fallback runs.
                dynamic o = JsonConvert.DeserializeObject(response.Content);
                Message = o.Message;
                ExceptionMessage = o.ExceptionMessage;
                ExceptionType = o.ExceptionType;
                StackTrace = o.StackTrace;
            } catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) {
                // Falls back to the transport error message, then the raw body, then an empty
                // string.
                Message = response.ErrorMessage ?? response.Content ?? string.Empty;
            }
        }

        public JsonErreur(string texte) {
            Message = texte;
        }

        /// <summary>
        /// Obtenir/définir si l'erreur doit entrainer l'affichage d'une popup d'erreur, sinon doit lever une exception non gérée.
        /// </summary>
        public bool EstExceptionAfficheUtilisateur => !string.IsNullOrWhiteSpace(ExceptionType) && ExceptionType.StartsWith("IxneRo.Exceptions.Metier");

        public string ExceptionMessage { get; set; }

        public string ExceptionType { get; set; }

        /// <summary>
        /// With NewLine "\r\n", "a\r\n\r\nb" yields ["a", "b"], because empty entries are dropped.
        /// </summary>
        public List<string> Liste => (ExceptionMessage ?? Message).Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries).ToList();

        public string Message { get; set; }

        public string StackTrace { get; set; }

        /// <summary>
        /// Joins the non-empty parts, each later part on a new line; an empty Message makes the
        /// result start with a newline.
        /// </summary>
        internal string ObtenirMessageErreur() {
            string resultat = string.Empty;
            if (Message != "") {
                resultat = Message;
            }

            if (ExceptionMessage != "") {
                resultat += System.Environment.NewLine + ExceptionMessage;
            }

            if (StackTrace != "") {
                resultat += System.Environment.NewLine + StackTrace;
            }

            return resultat;
        }
    }
}
