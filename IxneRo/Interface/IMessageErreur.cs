using System.Collections.Generic;

namespace IxneRo.Interface
{
    /// <summary>
    /// Erreur retournée à l'appelant
    /// </summary>
    public interface IMessageErreur
    {
        string Message { get; }
        List<string> Liste { get; }
        bool EstExceptionAfficheUtilisateur { get; }
    }
}
