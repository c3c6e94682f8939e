/*
 * Two identity contracts based on IUtilisateurIdentity, one for MercuDyn users and one for
 * supplier users. Both expose a password and role flags. The MercuDyn one also adds a user object
 * that may be null and Web3 credentials.
 */
using IxneRo.Interface;
using MercuDynDonnees.Properties;

namespace MercuDynDonnees.Interfaces
{
  public interface IIdentiteMercudyn: IUtilisateurIdentity
  {
    string Password { get; }
    bool EstUtilisateurAvance { get; }
    bool EstEditeur { get; }
  [CanBeNull]
    IUtilisateur UtilisateurMercudyn { get; set; }
    string LoginPourWeb3 { get; }
    string MdpPourWeb3 { get; }
    bool EstUtilisateurPrincipal { get; }
  }

  public interface IIdentiteUtilisateurFournisseurMercudyn : IUtilisateurIdentity
  {
    string Password { get; }
    bool EstUtilisateurAvance { get; }
    bool EstEditeur { get; }
    IUtilisateurFournisseur UtilisateurFournisseurMercudyn { get; set; }
    bool EstUtilisateurPrincipal { get; }
  }
}
