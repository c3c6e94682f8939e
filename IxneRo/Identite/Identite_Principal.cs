using IxneRo;
using IxneRo.Exceptions;
using IxneRo.Infrastructure;
using IxneRo.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace IxneRo.Identite
{
    public static class IdentiteExtensions
    {
        /// <summary>
        /// Permet d'indiquer si l'utilisateur peut voir mercu
        /// </summary>
        public static bool EstAutorisePourMercudyn(this IPrincipal user)
        {
            // Editors (AdminMercu or SuperAdmin) are always authorized too.
            return user.IsInRole("UtilisateurMercu") || user.IsInRole("UtilisateurMercuAvance") || user.EstEditeurPourMercudyn()|| user.IsInRole("GestionnaireSites");
        }

        /// <summary>
        /// Permet d'indiquer si l'utilisateur est autorisé sur l'admin de Mercu
        /// </summary>
        public static bool EstEditeurPourMercudyn(this IPrincipal user)
        {
            return user.IsInRole("AdminMercu") || user.IsInRole("SuperAdmin");
        }
    }

    /// <summary>
    /// Locale identite provider, permettant de tester l'appli sous une identité signifiée par une chaîne passée en parametre au météhod main
    /// </summary>
    public class LocalIdentiteService : BaseIdentiteService
    {
        public LocalIdentiteService(int userId, List<string> roles)
        {
            this.IdentityUserId = userId;
            // The list is kept as passed, not copied.
            this.Roles = roles;
        }

        /// <summary>
        /// Leaves IdentityUserId at 0 and Roles null.
        /// </summary>
        public LocalIdentiteService()
        {
        }

        /// <summary>
        /// Constructeur avec un string 'crypted'
        /// </summary>
        /// <param name="identifiants">chaine cryptée</param>
        public LocalIdentiteService(string identifiants)
        {
            LocalPasswordReversible passHandler = new LocalPasswordReversible();
            // The decrypted text must read "id,role1;role2". For example,
            // "12,AdminMercu;SuperAdmin" gives id 12 and two roles. Without a comma userEl[1]
            // throws IndexOutOfRangeException, and a non-numeric id throws FormatException.
            string[] userEl = passHandler.DecryptString(identifiants).Split(',');
            this.IdentityUserId = Convert.ToInt32(userEl[0]);
            this.Roles = userEl[1].Split(';').ToList();
        }

        /// <summary>
        /// Getter-only overrides, so they can only be assigned in the constructors.
        /// </summary>
        public override int IdentityUserId { get; }

        public override List<string> Roles { get; }
    }

    /// <summary>
    /// Permet de tester les droits utilisateurs sans les passer par le webservice
    /// </summary>
    public class TestServiceIdentite : BaseIdentiteService
    {
        /// <summary>
        /// Retourne l'id de l'utilisateur via l'objet de test
        /// </summary>
        public override int IdentityUserId
        {
            get
            {
                // Thread.CurrentPrincipal.Identity must be an AuthenticatedIdentity; otherwise the
                // as cast gives null and this throws NullReferenceException. Its service must not
                // itself be a TestServiceIdentite, or the call recurses.
                return (Thread.CurrentPrincipal.Identity as AuthenticatedIdentity).ServiceIdentite.IdentityUserId;
            }
        }

        /// <summary>
        /// Retourne les rôles de l'utilisateur via l'objet de test
        /// </summary>
        public override List<string> Roles
        {
            get
            {
                return (Thread.CurrentPrincipal.Identity as AuthenticatedIdentity).ServiceIdentite.Roles;
            }
        }


        public override VueIdentityUser ObtenirIdentityPourUserCourant()
        {
            return (Thread.CurrentPrincipal.Identity as AuthenticatedIdentity).ServiceIdentite.ObtenirIdentityPourUserCourant();
        }

        /// <summary>
        /// Unsupported here. Members not overridden also throw, from the base class.
        /// </summary>
        public override VueIdentityUser ObtenirIdentityPourUser(int userId)
        {
            throw new NotSupportedException();
        }

        public override void SupprimerIdentite(int userId)
        {
            throw new NotSupportedException();
        }

        public override int CreerIdentite(string userName, string password, string email, List<string> roles, int? parentId)
        {
            throw new NotSupportedException();
        }
    }
}
