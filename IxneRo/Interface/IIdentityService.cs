/*
 * Contract for the signed-in user's identity and for managing identities. Read-only properties
 * describe the current user and its roles. The ObtenirIdentityPourUser overloads look a user up by
 * id or by login. Creation, modification and deletion act on stored identities.
 */
using System.Collections.Generic;
using IxneRo.Identite;

namespace IxneRo.Interface
{
    /// <summary>
    /// Service d'identité : utilisateur courant, ses rôles et la gestion des identités
    /// </summary>
    public interface IIdentityService
    {
        int IdentityUserId { get; }
        List<string> Roles { get; }
        bool EstAPI { get; }
        bool EstAdminSurMercu { get; }
        bool EstSuperAdmin { get; }
        bool AUnAccesFournisseur { get; }
        bool PeutGererUserSurMercu { get; }
        bool PeutGererSpeciauxSurMercu { get; }
        int? IdentityParentUserId { get; }
        int UtilisateurPrincipalId { get; }

        VueIdentityUser ObtenirIdentityPourUserCourant();
        VueIdentityUser ObtenirIdentityPourUser(int userId);
        VueIdentityUser ObtenirIdentityPourUser(string login);
        /// <summary>
        /// Unlike the other overloads, this one fills a view supplied by the caller and returns it
        /// as the interface type.
        /// </summary>
        IVueIdentityUser ObtenirIdentityPourUser(int id, IVueIdentityUser vueARemplir);
        /// <summary>
        /// The parent id is nullable, so an identity can be created without a parent.
        /// </summary>
        int CreerIdentite(string userName, string password, string email, List<string> roles, int? parentId);
        int? ModifierIdentite(int id, string userName, string password, string email, List<string> roles, int? parentId);
        void SupprimerIdentite(int userId);
        List<int> IdSousComptes();
        bool IsParentFor(int utilisateurId);
    }
}
