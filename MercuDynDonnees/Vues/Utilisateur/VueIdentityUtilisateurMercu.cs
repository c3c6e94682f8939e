/*
 * Identity record extended with the application user it belongs to. That user is serialized as a
 * data member, and both constructors pass straight through to the base.
 */
using System.Runtime.Serialization;
using IxneRo.Identite;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Vues.Utilisateur
{
    public class VueIdentityUtilisateurMercu : VueIdentityUser
    {
        public VueIdentityUtilisateurMercu(int id, int? parentId) : base(id, parentId)
        {
        }

        public VueIdentityUtilisateurMercu()
        {
        }

        [DataMember]
        public MercuDynDonnees.Modeles.Utilisateur.Utilisateur UtilisateurMercudyn { get; set; }
    }
}
