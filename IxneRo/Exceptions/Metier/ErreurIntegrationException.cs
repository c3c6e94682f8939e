using NLog;
using System;
using System.Collections.Generic;

namespace IxneRo.Exceptions.Metier
{
    /// <summary>
    /// Adds no members; the type alone lets a catch block tell integration errors apart from other
    /// ErreurMetierException.
    /// </summary>
    [Serializable]
    public class ErreurIntegrationException : ErreurMetierException
    {
        public ErreurIntegrationException() : base()
        {

        }

        //
        // Résumé :
        //     Initialise une nouvelle instance de la classe System.Exception avec un message d'erreur
        //     spécifié.
        //
        // Paramètres :
        //   message:
        //     Message décrivant l'erreur.
        public ErreurIntegrationException(string message) : base(message)
        {
        }

        public ErreurIntegrationException(List<string> messages) : base(messages)
        {
        }
    }

}
