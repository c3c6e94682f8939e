/*
 * Names the role strings used by the identity code and answers role questions about a list of role
 * names. Each predicate uses List.Contains, an exact, case-sensitive match on the string value, so
 * UserGPAO matches only "UtilisateurGPAO". Two shared lists group the ERP and GPAO roles.
 */
using System.Collections.Generic;

namespace IxneRo.Identite
{
    public static class RolesDef
    {
        public const string BOMGestionUser = "BOMGestionUser";
        public const string SuperAdmin = "SuperAdmin";
        public const string AdminGPAO = "AdminGPAO";
        public const string AdminERP = "AdminERP";
        public const string UserGPAO = "UtilisateurGPAO";
        public const string LecteurGPAO = "LecteurGPAO";
        public const string UserERP = "UtilisateurERP";
        public const string AdminMercu = "AdminMercu";
        public const string GestionnaireSites = "GestionnaireSites";
        public const string UserMercu = "UtilisateurMercu";
        public const string AccesAPIMercu = "AccesAPIMercu";
        public const string UserMercuAvance = "UtilisateurMercuAvance";
        public const string AccesMercuA = "AccesMercuA";
        public const string AccesMercuP = "AccesMercuP";
        public const string AccesMercuM = "AccesMercuM";
        public const string AccesMercuC = "AccesMercuC";
        public const string AccesMercuD = "AccesMercuD";
        public const string AccesMercuE = "AccesMercuE";
        public const string AccesBase100 = "AccesBase100";
        public const string AccesFournisseur = "AccesFournisseur";
        public const string Fournisseur = "Fournisseur";
        public const string DirectionErp = "DirectionERP";
        public const string FacturationErp = "FacturationERP";
        public const string CommercialErp = "CommercialERP";

        /// <summary>
        /// Shortens AccesMercu roles to "Mercu" plus their last letter, so "AccesMercuA" becomes
        /// "MercuA"; other names such as "AccesBase100" come back unchanged, and null throws.
        /// </summary>
        public static string ReduireNom(string s)
        {
            if (s.StartsWith("AccesMercu"))
                return "Mercu" + s.Substring(s.Length - 1);

            return s;
        }

        /// <summary>
        /// SuperAdmin also passes this check and the advanced-user, user-management and API checks;
        /// UserEstEditeurMercuDyn and AUnAccesFournisseur test only their own role.
        /// </summary>
        public static bool UserEstAdminSurMercudyn(List<string> roles)
        {
            return roles.Contains(AdminMercu) || roles.Contains(SuperAdmin);
        }

        public static bool UserEstAvanceSurMercudyn(List<string> roles)
        {
            return roles.Contains(AdminMercu) || roles.Contains(SuperAdmin) || roles.Contains(UserMercuAvance);
        }

        public static bool UserEstSuperAdmin(List<string> roles)
        {
            return roles.Contains(SuperAdmin);
        }

        /// <summary>
        /// Only AdminMercu passes here; VueIdentityUser.EstEditeurMercuDyn adds SuperAdmin on top
        /// of this check.
        /// </summary>
        public static bool UserEstEditeurMercuDyn(List<string> roles)
        {
            return roles.Contains(AdminMercu);
        }

        public static bool AUnAccesFournisseur(List<string> roles)
        {
            return roles.Contains(AccesFournisseur);
        }

        public static bool PeutGererUserSurMercu(List<string> roles)
        {
            return roles.Contains(AdminMercu) || roles.Contains(SuperAdmin) || roles.Contains(BOMGestionUser);
        }

        public static bool UserEstAPI(List<string> roles)
        {
            return roles.Contains(AccesAPIMercu) || roles.Contains(SuperAdmin);
        }

        /// <summary>
        /// Readonly guards the field, not the list: Add or Remove on it changes the set for every
        /// caller. SuperAdmin is listed among the GPAO roles but not among the ERP roles.
        /// </summary>
        public static readonly List<string> ListRolesERP = new List<string>()
        {
            AdminERP,
            UserERP,
            DirectionErp,
            FacturationErp,
            CommercialErp
        };

        public static readonly List<string> ListRolesGPAO = new List<string>()
        {
            AdminGPAO,
            UserGPAO,
            LecteurGPAO,
            SuperAdmin

        };


    }

}
