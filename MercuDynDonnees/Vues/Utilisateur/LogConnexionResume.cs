/*
 * Summary row of connection logs for one user: identity, company name, a message, a count and the
 * latest connection time.
 */
using System;

namespace MercuDynDonnees.Vues.Utilisateur
{
    public class LogConnexionResume
    {
        public string Utilisateur { get; set; }
        public string RaisonSociale { get; set; }
        public int UtilisateurId { get; set; }
        public string Message { get; set; }
        public int Nb { get; set; }
        public DateTimeOffset DerniereConnexion { get; set; }

        /// <summary>
        /// Year-first format, so sorting the strings sorts by time. Hours are 24-hour, in the
        /// value's own offset.
        /// </summary>
        public string ChaineDerniereConnexion => DerniereConnexion.ToString("yyyy/MM/dd HH:mm:ss");
    }
}
