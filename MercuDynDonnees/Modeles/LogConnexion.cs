using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles
{
    /// <summary>
    /// One login to the application: who (id and login name), from where (source message, machine,
    /// IP, client version) and when.
    /// </summary>
    [DebuggerDisplay("{LogId} {Utilisateur} {Message} {DateConnexion}")]
    public class LogConnexion
    {
        [Key]
        public int LogId { get; set; }

        public int UtilisateurId { get; set; }

        /// <summary>
        /// Login name of the identity at the time of the connection.
        /// </summary>
        public string Utilisateur { get; set; }

        /// <summary>
        /// Source of the connection, for example "Connexion MercuDyn WPF ..."; callers cut it to
        /// 50 characters.
        /// </summary>
        [StringLength(50)]
        public string Message { get; set; }

        public string Machine { get; set; }

        public string IP { get; set; }

        public DateTimeOffset DateConnexion { get; set; }

        public string DateVersion { get; set; }

        /// <summary>
        /// The user record behind UtilisateurId, for its company name.
        /// </summary>
        [JsonIgnore]
        [ForeignKey("UtilisateurId")]
        public virtual Utilisateur.Utilisateur UtilisateurEntite { get; set; }
    }
}
