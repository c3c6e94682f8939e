/*
 * Flattened view of one connection log entry: user, company name, machine, message and time.
 */
using System;
using MercuDynDonnees.Modeles;

namespace MercuDynDonnees.Vues.Utilisateur
{
    public class VueConnexion
    {
        public int LogId { get; set; }
        public int UtilisateurId { get; set; }
        public string Login { get; set; }
        public string RaisonSociale { get; set; }
        public string Message { get; set; }
        public string Machine { get; set; }
        public DateTimeOffset DateConnexion { get; set; }


        public VueConnexion()
        {
        }

    public VueConnexion(LogConnexion log)
        {
            LogId = log.LogId;
            UtilisateurId = log.UtilisateurId;
            Login = log.Utilisateur;
            // The company name is filled only when the linked user entity is loaded.
            if (log.UtilisateurEntite != null)
                RaisonSociale = log.UtilisateurEntite.RaisonSociale;
            DateConnexion = log.DateConnexion;
            Machine = log.Machine;
            Message = log.Message;
        }

        /// <summary>
        /// Returns null for a null log, where calling the constructor directly would throw.
        /// </summary>
        public static VueConnexion From(LogConnexion log)
        {
            if (log == null)
                return null;
            return new VueConnexion(log);
        }
    }
}
