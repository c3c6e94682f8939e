/*
 * Wraps an identity record from the identity service together with a supplier-side application
 * user, and exposes both through the two interfaces. There are three constructors: one takes an
 * existing identity and user, one loads the identity for the user's id, and one loads it from a
 * login alone. The login-only one clears the password and email and sets no application user. Most
 * properties read or write the wrapped identity directly, so changes land on that shared object.
 */
using MercuDynDonnees.Modeles.Fournisseurs;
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
    [DebuggerDisplay("{Id} {UserName} {UtilisateurFournisseurMercudyn}")]
    public class UtilisateurFournisseurIdentiteMercudyn : IIdentiteUtilisateurFournisseurMercudyn, IUtilisateurIdentity
    {
        private readonly VueIdentityUser _identityUser;

        public UtilisateurFournisseurIdentiteMercudyn(VueIdentityUser model, UtilisateurFournisseur utilisateur)
        {
            this._identityUser = model;
            UtilisateurFournisseurMercudyn = utilisateur;
        }

        public UtilisateurFournisseurIdentiteMercudyn(IIdentityService identiteService, UtilisateurFournisseur user)
        {
            UtilisateurFournisseurMercudyn = user;
            _identityUser = identiteService.ObtenirIdentityPourUser(user.UtilisateurId);
        }

        /// <summary>
        /// UtilisateurFournisseurMercudyn stays null here and must be assigned before
        /// TexteFournisseurs is read.
        /// </summary>
        public UtilisateurFournisseurIdentiteMercudyn(IIdentityService identiteService, string login)
        {
            _identityUser = identiteService.ObtenirIdentityPourUser(login);
            _identityUser.Password = null;
            _identityUser.Email = null;
        }

        /// <summary>
        /// Joins the short names of the associated suppliers with commas, or returns empty when no
        /// association list is loaded. Each association's Fournisseur must be loaded.
        /// </summary>
        public string TexteFournisseurs
        {
            get
            {
                if (UtilisateurFournisseurMercudyn.AssociationFournisseurs != null)
                    return string.Join(", ", UtilisateurFournisseurMercudyn.AssociationFournisseurs.Select(x => x.Fournisseur.NomCourt));
                return string.Empty;
            }
        }

        public string UserName { get { return _identityUser.UserName; } set { _identityUser.UserName = value; } }

        public int Id => _identityUser.Id;
        public int? UserParentId => _identityUser.ParentId;
        public string Email => _identityUser.Email;

        [Display(Name = "Rôles")]
        public List<string> Roles => _identityUser.Roles;
        public string Password => _identityUser.Password;

        public void SetPassword(string password)
        {
            _identityUser.Password = password;
        }


        public bool EstEditeur => _identityUser.EstEditeurMercuDyn;

        public bool EstUtilisateurAvance => _identityUser.EstUtilisateurAvance;

        public IUtilisateurFournisseur UtilisateurFournisseurMercudyn { get; set; }

        /// <summary>
        /// Excluded from JSON. Each role name is shortened by RolesDef.ReduireNom before the names
        /// are joined.
        /// </summary>
        [JsonIgnore]
        public string ChaineRoles => string.Join(", ", Roles.Select(RolesDef.ReduireNom));

        /// <summary>
        /// Super admins also count as application admins.
        /// </summary>
        public bool EstAdminMercu => _identityUser.EstSuperAdmin || _identityUser.EstAdminMercudyn;
        public bool EstSuperAdmin => _identityUser.EstSuperAdmin;
        /// <summary>
        /// An identity with no parent is a main account.
        /// </summary>
        public bool EstUtilisateurPrincipal => !_identityUser.ParentId.HasValue;
        /// <summary>
        /// Access to the supplier space depends on the exact, case-sensitive role name
        /// AccesFournisseur.
        /// </summary>
        public bool AAccesEspaceFourn => Roles.Contains("AccesFournisseur");
    }
}
