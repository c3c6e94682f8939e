using IxneRo;
using IxneRo.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxneRo.Identite
{
    /// <summary>
    /// Classe de base pour tous les services d'identité 
    /// </summary>
    public abstract class BaseIdentiteService : IIdentityService
    {
        /// <summary>
        /// Id de l'utilisateur courant
        /// NB: les classes filles DOIVENT implémenter cette valeur
        /// </summary>
        public virtual int IdentityUserId
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Rôles de l'utilisateur
        /// NB: les classes filles DOIVENT implémenter cette valeur
        /// </summary>
        public virtual List<string> Roles
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public bool EstAPI
        {
            // These flags read Roles, so they throw NotSupportedException unless a subclass
            // overrides Roles.
            get { return RolesDef.UserEstAPI(this.Roles); }
        }

        public bool EstAdminSurMercu
        {
            get { return RolesDef.UserEstAdminSurMercudyn(this.Roles); }
        }

        public bool EstSuperAdmin
        {
            get { return RolesDef.UserEstSuperAdmin(this.Roles); }
        }

        public bool AUnAccesFournisseur
        {
            get { return RolesDef.AUnAccesFournisseur(this.Roles); }
        }

        public bool PeutGererUserSurMercu
        {
            get { return RolesDef.PeutGererUserSurMercu(this.Roles); }
        }

        public bool PeutGererSpeciauxSurMercu
        {
            // True for any one of admin, super admin or supplier access.
            get { return this.EstAdminSurMercu || this.EstSuperAdmin || this.AUnAccesFournisseur; }
        }

        /// <summary>
        /// Retourne la vue identityUser représentant l'utilisateur courant
        /// </summary>
        public virtual VueIdentityUser ObtenirIdentityPourUserCourant()
        {
            // This and the virtual members below throw NotSupportedException until a subclass
            // overrides them.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Retourne la vue identityUser représentant l'utilisateur associé à l'id passé
        /// </summary>
        public virtual VueIdentityUser ObtenirIdentityPourUser(int userId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Créé l'identité avec les infos passées
        /// </summary>
        public virtual int CreerIdentite(string userName, string password, string email, List<string> roles, int? parentId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Permet de modifier les infos de l'identite avec les parametres fournis
        /// </summary>
        public virtual int? ModifierIdentite(int id, string userName, string password, string email, List<string> roles, int? parentId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Obtenir l'identité pour le user login
        /// </summary>
        public virtual VueIdentityUser ObtenirIdentityPourUser(string login)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Permet de remplir les informations de l'indentité à partir de l'id
        /// </summary>
        public virtual IVueIdentityUser ObtenirIdentityPourUser(int id, IVueIdentityUser vueARemplir)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Supprime l'utilisateur de l'idnentité
        /// </summary>
        public virtual void SupprimerIdentite(int userId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Retourne les id des comptes fils du compte principal
        /// </summary>
        public virtual List<int> IdSousComptes()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Permet à toutes les classes d'avoir la propriété disponible (retour null)
        /// </summary>
        public virtual int? IdentityParentUserId
        {
            // Without an override this stays null, meaning no parent account.
            get;
        }

        public int UtilisateurPrincipalId
        {
            get
            {
                // ?? evaluates IdentityUserId only when there is no parent. Example: parent null
                // and own id 42 give 42, while parent 7 gives 7.
                int? idUserParent = IdentityParentUserId ?? IdentityUserId;
                return idUserParent.GetValueOrDefault();
            }
        }

        public virtual bool IsParentFor(int utilisateurId)
        {
            // Throws NotSupportedException unless IdSousComptes is overridden.
            return IdSousComptes().Contains(utilisateurId);
        }
    }
}
