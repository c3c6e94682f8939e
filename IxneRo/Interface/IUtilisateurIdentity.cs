using System.Collections.Generic;

namespace IxneRo.Interface
{
    /// <summary>
    /// Identité d'un utilisateur connecté
    /// </summary>
    public interface IUtilisateurIdentity
    {
        int Id { get; }
        string UserName { get; set; }
        List<string> Roles { get; }
    }
}
