/*
 * Carries a user's id, parent id, name, email and roles for transfer and role checks. DataContract
 * serialization includes only the DataMember properties, so Claims, Password, ConnectionString and
 * the computed flags are left out.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Security.Claims;

namespace IxneRo.Identite
{
    public interface IVueIdentityUser
    {
        int Id { get; set; }
        int? ParentId { get; set; }
        string UserName { get; set; }
        string Email { get; set; }
        bool EmailConfirmed { get; set; }

        List<string> Roles { get; set; }
    }

    [DataContract]
    [DebuggerDisplay("{Id} {UserName}")]
    public class VueIdentityUser : IVueIdentityUser
    {
        public VueIdentityUser(int id, int? parentId)
        {
            Id = id;
            ParentId = parentId;
        }

        public VueIdentityUser(int id) : this(id, null)
        {

        }

        /// <summary>
        /// Leaves Roles null; the Est properties then throw NullReferenceException until Roles is
        /// set.
        /// </summary>
        public VueIdentityUser()
        {

        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int? ParentId { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public bool EmailConfirmed { get; set; }

        [DataMember]
        public List<string> Roles { get; set; }

        public List<Claim> Claims { get; set; }

        /// <summary>
        /// True for AdminMercu or SuperAdmin, which is wider than RolesDef.UserEstEditeurMercuDyn
        /// alone.
        /// </summary>
        public bool EstEditeurMercuDyn =>
            RolesDef.UserEstEditeurMercuDyn(Roles) || EstSuperAdmin;

        public bool EstUtilisateurAvance =>
           RolesDef.UserEstAvanceSurMercudyn(Roles);

        public bool EstSuperAdmin =>
          Roles.Contains(RolesDef.SuperAdmin);

        /// <summary>
        /// Unlike RolesDef.UserEstAdminSurMercudyn, this tests AdminMercu only, so a SuperAdmin
        /// without AdminMercu gets false.
        /// </summary>
        public bool EstAdminMercudyn =>
          Roles.Contains(RolesDef.AdminMercu);

        //Pour l'API, permet de créer un client
        public string Password { get; set; }

        public string ConnectionString { get; set; }
    }
}
