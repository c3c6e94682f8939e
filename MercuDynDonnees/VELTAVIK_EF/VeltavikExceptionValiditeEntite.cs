using System;

namespace VELTAVIK_EF.Exceptions
{
    /// <summary>
    /// Levée à la sauvegarde quand une entité ne passe pas la validation ; le message liste les erreurs
    /// </summary>
    public class VeltavikExceptionValiditeEntite : Exception
    {
        public VeltavikExceptionValiditeEntite(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
