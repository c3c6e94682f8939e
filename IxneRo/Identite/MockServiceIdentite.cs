/*
 * In-memory identity service: the user id given at construction or to ChangerUserId sets the
 * current roles from a fixed table, and CreerIdentite stores new identities in a dictionary that
 * ObtenirIdentityPourUser reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IxneRo.Identite
{

    /// <summary>
    /// Mock pour simuler ce que fait le AspNetService
    /// </summary>
    public class MockServiceIdentite : BaseIdentiteService
    {
        int _userId;
        /// <summary>
        /// Roles returns this same list instance, which is cleared on each user change, so a caller
        /// holding it sees the new roles.
        /// </summary>
        readonly List<string> _roles = new List<string>();
        /// <summary>
        /// Liste des identités
        /// Dictionnaire SQLID / Identité
        /// </summary>
        Dictionary<int, VueIdentityUser> _identites = new Dictionary<int, VueIdentityUser>();

        /// <summary>
        /// Permet de mocker le User
        /// </summary>
        public MockServiceIdentite(int userId)
        {
            RemplirMock(userId);
        }

        /// <summary>
        /// Permet de changer le user en cours
        /// </summary>
        public void ChangerUserId(int newUserId)
        {
            RemplirMock(newUserId);
        }

        void RemplirMock(int userId)
        {
            _userId = userId;
            _roles.Clear();

            // Id 1 gets SuperAdmin and GestionnaireSites, 3 gets AdminMercu and 4 gets UserMercu;
            // 2 and any other id get no role.
            switch (_userId)
            {
                case 1:
                    _roles.Add(RolesDef.SuperAdmin);
                    _roles.Add(RolesDef.GestionnaireSites);
                    break;
                case 2:
                    break;

                case 3:
                    _roles.Add(RolesDef.AdminMercu);
                    break;

                case 4:
                    _roles.Add(RolesDef.UserMercu);
                    break;
                default:
                    break;
            }
        }

        public override int IdentityUserId => _userId;

        public override List<string> Roles => _roles;

        public override VueIdentityUser ObtenirIdentityPourUserCourant()
        {
            // Only the id is set; Roles stays null on this object.
            return new VueIdentityUser(_userId);
        }

        public override VueIdentityUser ObtenirIdentityPourUser(int userId)
        {
            if (_identites.ContainsKey(userId))
                return _identites[userId];
            else //Si on retourne pas d'identité c'est qu'on a pas d'accès !
                return new VueIdentityUser(userId);
        }

        public override void SupprimerIdentite(int userId)
        {

        }

        public override int CreerIdentite(string userName, string password, string email, List<string> roles, int? parentId)
        {
            if (_identites.Any(x => x.Value.UserName == userName))
                throw new DuplicateNameException("L'identite " + userName + " existe déjà");

            // The id is the 12-hour clock time as hhmmss followed by the current count: at
            // 02:15:30 with three stored identities, "021530" + "3" gives 215303. Two calls that
            // produce the same number make Add throw ArgumentException.
            VueIdentityUser utilisateur = new VueIdentityUser(System.Convert.ToInt32(DateTimeOffset.Now.ToString("hhmmss") + _identites.Count.ToString()), parentId)
            {
                UserName = userName,
                Password = password,
                Email = email,
                ParentId = parentId,
                Roles = new List<string>(roles)
            };

            _identites.Add(utilisateur.Id, utilisateur);

            return utilisateur.Id;
        }
    }
}
