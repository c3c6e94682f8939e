/*
 * Lets RestSharp both write request bodies and read responses through one configured Newtonsoft
 * JsonSerializer. Serialize writes the object into a string writer and returns its text.
 * Deserialize reads the response body with the same serializer. Default builds a new instance on
 * every access, with null values omitted and TypeNameHandling.Auto, so type names are written only
 * where the declared type differs and are honoured when reading back.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace MercuDyn4.Classes.API {
    /// <summary>
    /// Default JSON serializer for request bodies.
    /// Doesn't currently use the SerializeAs attribute, defers to Newtonsoft's attributes.
    /// </summary>
    public class NewtonsoftJsonSerializer : ISerializer, IDeserializer {
        private readonly Newtonsoft.Json.JsonSerializer serializer;

        public NewtonsoftJsonSerializer(Newtonsoft.Json.JsonSerializer serializer) {
            this.serializer = serializer;
        }

        /// <summary>
        /// Always reports JSON; the setter accepts a value but discards it.
        /// </summary>
        public string ContentType {
            get {
                return "application/json";
            }

            set {
            }
        }

        public string DateFormat { get; set; }

        public string Namespace { get; set; }

        public string RootElement { get; set; }

        public string Serialize(object obj) {
            using (var stringWriter = new StringWriter()) {
                using (var jsonTextWriter = new JsonTextWriter(stringWriter)) {
                    serializer.Serialize(jsonTextWriter, obj);

                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Le code posté ici semble ne plus fonctionner: http://stackoverflow.com/a/16619081
        /// Testé avec Fiddler
        /// </summary>
        public T Deserialize<T>(IRestResponse response) {
            var content = response.Content;

            T resultat;

            // A 500 response yields default(T) without parsing the body.
            if (response.StatusCode == HttpStatusCode.InternalServerError) {
                resultat = default(T);
            }
            else {
                using (var stringReader = new StringReader(content)) {
                    using (var jsonTextReader = new JsonTextReader(stringReader)) {
                        resultat = serializer.Deserialize<T>(jsonTextReader);
                    }
                }
            }

            return resultat;
        }

        /// <summary>
        /// Each access returns a separate serializer and settings object.
        /// </summary>
        public static NewtonsoftJsonSerializer Default {
            get {
                return new NewtonsoftJsonSerializer(new Newtonsoft.Json.JsonSerializer() {
                    NullValueHandling = NullValueHandling.Ignore,
                    TypeNameHandling = TypeNameHandling.Auto
                });
            }
        }
    }
}
