/*
 * Same wrapper for establishment-side users: it combines an identity record with an application
 * user and also supplies the credentials used for the older web interface. IdentiteMercudynNull
 * represents a session with nobody connected. It returns fixed values and an empty
 * UtilisateurNull, so callers can use it like a real identity.
 */
using MercuDynDonnees.Modeles.Utilisateur;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using IxneRo.Identite;
using IxneRo.Interface;
using MercuDynDonnees.Interfaces;

namespace MercuDynDonnees.Vues.Utilisateur
{
    [DebuggerDisplay("{Id} {UserName} {UtilisateurMercudyn}")]
    public class UtilisateurIdentiteMercudyn : IIdentiteMercudyn, IUtilisateurIdentity
    {
        private readonly VueIdentityUser _identityUser;

        public UtilisateurIdentiteMercudyn(VueIdentityUser model, Modeles.Utilisateur.Utilisateur utilisateur)
        {
            this._identityUser = model;
            UtilisateurMercudyn = utilisateur;
        }

        public UtilisateurIdentiteMercudyn(IIdentityService identiteService, Modeles.Utilisateur.Utilisateur user)
        {
            UtilisateurMercudyn = user;
            _identityUser = identiteService.ObtenirIdentityPourUser(user.UtilisateurId);
        }

        /// <summary>
        /// No application user is set here, so the Web3 credentials fall back to the identity. The
        /// password is null after this constructor runs.
        /// </summary>
        public UtilisateurIdentiteMercudyn(IIdentityService identiteService, string login)
        {
            _identityUser = identiteService.ObtenirIdentityPourUser(login);
            _identityUser.Password = null;
            _identityUser.Email = null;
        }

        public string UserName { get { return _identityUser.UserName; } set { _identityUser.UserName = value; } }

        public int Id => _identityUser.Id;
        public int? UserParentId => _identityUser.ParentId;
        public string Email => _identityUser.Email;
        public List<string> Roles => _identityUser.Roles;
        public string Password => _identityUser.Password;

        public void SetPassword(string password)
        {
            _identityUser.Password = password;
        }

        public bool EstEditeur => _identityUser.EstEditeurMercuDyn;

        public bool EstUtilisateurAvance => _identityUser.EstUtilisateurAvance;

        public IUtilisateur UtilisateurMercudyn { get; set; }

        /// <summary>
        /// Excluded from JSON. Uses the user's old login when there is one, otherwise the identity
        /// user name, and lowercases either result. With no old login, UserName must not be null.
        /// Example: old login "ABC" gives "abc".
        /// </summary>
        [JsonIgnore]
        public string LoginPourWeb3 => (UtilisateurMercudyn?.AncienLogin ?? UserName).ToLower();

        /// <summary>
        /// Excluded from JSON. Uses the old password when present, otherwise the identity's current
        /// password.
        /// </summary>
        [JsonIgnore]
        public string MdpPourWeb3 => UtilisateurMercudyn?.AncienMotDePasse ?? Password;

        [JsonIgnore]
        public string ChaineRoles => string.Join(", ", Roles.Select(RolesDef.ReduireNom));

        public bool EstAdminMercu => _identityUser.EstSuperAdmin || _identityUser.EstAdminMercudyn;
        public bool EstSuperAdmin => _identityUser.EstSuperAdmin;
        public bool EstUtilisateurPrincipal => !_identityUser.ParentId.HasValue;
    }

    /// <summary>
    /// Used when nobody is connected: id -1, no roles, not an editor or advanced user, and treated
    /// as a main user.
    /// </summary>
    public class IdentiteMercudynNull : IIdentiteMercudyn, IUtilisateurIdentity
    {
        public IdentiteMercudynNull()
        {
            UtilisateurMercudyn = new UtilisateurNull();
        }

        /// <summary>
        /// The name is fixed, and assigning it throws NotSupportedException.
        /// </summary>
        public string UserName { get { return "Non connecté"; } set { throw new System.NotSupportedException(); } }
        /// <summary>
        /// Returns a new empty list on every read, so adding roles to it has no lasting effect.
        /// </summary>
        public List<string> Roles => new List<string>();
        public int Id => -1;
        public string Password { get; set; }

        public bool EstUtilisateurAvance => false;

        public bool EstEditeur => false;

        public bool EstUtilisateurPrincipal => true;

        public IUtilisateur UtilisateurMercudyn { get; set; }
        public string LoginPourWeb3 => null;
        public string MdpPourWeb3 => null;
    }
}
