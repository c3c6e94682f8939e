/*
 * Builds one validation error text: a header from the object's ToString, then each result's
 * ErrorMessage, each ending in a newline; an empty list yields only the header.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IxneRo.Exceptions
{
    public static class ExceptionHelper
    {
        public static string GenererMessageErreur(List<ValidationResult> results, object objetConcerne)
        {
            string messageErreur = "Erreur de validation sur " + objetConcerne.ToString() + Environment.NewLine;
            foreach (var res in results)
            {
                messageErreur += res.ErrorMessage + Environment.NewLine;
            }

            return messageErreur;
        }
    }
}
