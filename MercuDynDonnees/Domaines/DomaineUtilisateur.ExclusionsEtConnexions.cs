/*
 * Manages a user's establishment assignments, product exclusions, assigned options and connection
 * logs, and looks up a user's company name. Queries go through the shared ContexteDb or
 * UtilisateurRep. Assignment and exclusion changes are written to the database before the methods
 * return. Only ObtenirRaisonSociale checks the caller's rights.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IxneRo.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Inventaire;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Properties;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;
using EntityFramework.Extensions;

namespace MercuDynDonnees.Domaines
{
  public partial class DomaineUtilisateur : Domaine
  {
    public IReadOnlyList<string> OptionsAffectesA(int utilisateurd)
    {
      // AsNoTracking keeps the loaded rows out of the context's change tracking, since only the
      // option ids are read.
      return ContexteDb.OptionsAffectations.AsNoTracking().Where(x => x.UtilisateurId == utilisateurd).Select(x => x.OptionId).ToList();
    }

    public List<Etablissement> ObtenirEtablissementParent(int idValue)
    {
      var iden = ObtenirUtilisateurAvecIdentite(idValue);

      // A user with no parent gets an empty list, not null.
      if (!iden.UserParentId.HasValue)
      {
        return new List<Etablissement>();
      }

      // The parent's establishments are sorted by company name.
      return ObtenirListeEtablissements(iden.UserParentId.Value, false)
        .OrderBy(x => x.RaisonSociale)
        .ToList();
    }

    public List<int> ObtenirIdEtablissementsAffectes(int userId)
    {
      // The ids come back in ascending order.
      return ContexteDb.EtablissementParUtilisateurs.Where(x => x.UtilisateurId == userId)
        .OrderBy(x => x.EtablissementId)
        .Select(x => x.EtablissementId)
        .ToList();
    }

    /// <summary>
    /// Syncs the stored rows with the chosen ids. For example, stored {1,2} and chosen {2,3}
    /// removes 1, adds 3 and keeps 2.
    /// </summary>
    public void GererAffectationEtablissement(int userId, IList<int> idEtabsChoisis)
    {
      // This list is loaded before any change, so the second loop compares against the stored rows
      // and not against the removals.
      var idEtabs = ContexteDb.EtablissementParUtilisateurs.Where(x => x.UtilisateurId == userId).ToList();
      foreach (var e in idEtabs)
      {
        if (!idEtabsChoisis.Contains(e.EtablissementId))
        {
          ContexteDb.EtablissementParUtilisateurs.Remove(e);
        }
      }
      foreach (var id in idEtabsChoisis)
      {
        if (!idEtabs.Any(x => x.EtablissementId == id))
        {
          var userIden = new EtablissementParUtilisateur(id, userId);
          ContexteDb.EtablissementParUtilisateurs.Add(userIden);
        }
      }
      // One SaveChanges call commits both the removals and the additions.
      ContexteDb.SaveChanges();
    }

    public void DefinirExclusionProduits(int userId, [CanBeNull] List<string> produitsIdExclus)
    {
      // This bulk Delete runs in the database right away, without waiting for SaveChanges, so old
      // exclusions are gone even when no new list is given.
      ContexteDb.UtilisateurProduitExclusions.Where(x => x.UtilisateurId == userId).Delete();

      // A null list only clears the exclusions. An empty list does the same, plus a SaveChanges
      // with nothing to save.
      if (produitsIdExclus != null)
      {
        foreach (var produitId in produitsIdExclus)
        {
          var userProduitExclusion = new UtilisateurProduitExclusion(userId, produitId);
          ContexteDb.UtilisateurProduitExclusions.Add(userProduitExclusion);
        }

        ContexteDb.SaveChanges();
      }
    }

    public IQueryable<UtilisateurProduitExclusion> ObtenirProduitExclusions(int utilisateurId)
    {
      // The result is also filtered by the principal user of the current identity.
      var idUtilisateurPrincipal = IdentiteService.UtilisateurPrincipalId;
      return UtilisateurRep.ObtenirUtilisateurProduitExclusionPour(utilisateurId, idUtilisateurPrincipal);
    }

    public IQueryable<LogConnexion> ObtenirLogConnexionsMercudyn(DateTime date1, DateTime? date2, bool lectureSeule)
    {
      // Only log messages starting with this prefix are kept.
      return ObtenirLogConnexions(date1, date2, lectureSeule).Where(x => x.Message.StartsWith("Connexion MercuDyn WPF"));
    }

    public IQueryable<LogConnexion> ObtenirLogConnexions(DateTime date1, DateTime? date2, bool lectureSeule)
    {
      // Both date bounds are inclusive. A null date2 means there is no upper bound.
      var debut = UtilisateurRep.ObtenirConnexions(lectureSeule).Where(x => x.DateConnexion >= date1);
      if (date2 != null)
      {
        debut = debut.Where(x => x.DateConnexion <= date2);
      }
      return debut;
    }

    public string ObtenirRaisonSociale(int utilisateurId)
    {
      // The caller must be this user, the principal user, or have the right to manage users.
      // Otherwise an exception is thrown.
      if(IdentiteService.IdentityUserId != utilisateurId && IdentiteService.UtilisateurPrincipalId != utilisateurId && !IdentiteService.PeutGererUserSurMercu) {
        throw new UnauthorizedAccessException();
      }
      // Returns null when no user has this id.
      return ContexteDb.Utilisateurs.Where(x => x.UtilisateurId == utilisateurId).Select(x => x.RaisonSociale).FirstOrDefault();
    }
  }
}
