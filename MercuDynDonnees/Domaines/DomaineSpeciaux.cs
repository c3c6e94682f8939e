/*
 * Manages special supplier documents: listing them according to the caller's role, creating or
 * updating them under permission and date rules, linking them to rates, closing them and counting
 * their views. All methods share the database context and identity service given to the base
 * Domaine. Listing for the current user chooses one of three sources from the identity flags, then
 * applies the activity, moderation and department filters in memory and sorts by name.
 * SupprimerDocumentSpeciaux reads an untracked copy, strips its supplier name prefix and sends it
 * back through CreerOuMajSpeciaux, which adds the prefix again. AffecterTaux compares current rate
 * links with the requested ones and hands each add or removal to GererTauxnPour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using IxneRo.Interface;
using IxneRo.Exceptions.Metier;
using AutoMapper;
using IxneRo.Infrastructure;
using IxneRo.Helpers;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Domaines
{
  public class DomaineSpeciaux : Domaine
  {
    public DomaineSpeciaux(MercuDynContexte contexteDb, IIdentityService identiteService) : base(contexteDb, identiteService) { }

    /// <summary>
    /// Each flag adds one filter to a single query, which runs at ToList. Active means DateDebut
    /// &lt;= now &lt; DateFin. lectureSeul adds AsNoTracking, so the context does not track the
    /// returned entities.
    /// </summary>
    public List<Speciaux> ObtenirListeSpeciaux(bool actifSeulement, bool lectureSeul, bool aModererSeulement)
    {
      var speciaux = ContexteDb.Speciaux
                      .Include(x => x.Fournisseur)
                      .Include(x => x.MercurialesAffectees);

      if (actifSeulement)
        speciaux = speciaux.Where(x => x.DateDebut <= DateTimeOffset.Now && x.DateFin > DateTimeOffset.Now);

      if (aModererSeulement)
        speciaux = speciaux.Where(x => x.AModerer);

      if (lectureSeul)
        speciaux = speciaux.AsNoTracking();

      return speciaux.ToList();
    }

    // Pour un fournisseur donné
    public List<Speciaux> ObtenirListeSpeciaux(int fournId, bool actifSeulement, bool lectureSeul)
    {
      var speciaux = ContexteDb.Speciaux
                      .Include(x => x.Fournisseur)
                      .Where(x => x.FournisseurId == fournId);

      if (actifSeulement)
        speciaux = speciaux.Where(x => x.DateDebut <= DateTimeOffset.Now && x.DateFin > DateTimeOffset.Now);

      if (lectureSeul)
        speciaux = speciaux.AsNoTracking();

      return speciaux.ToList();
    }

    /// <summary>
    /// Liste des documents spéciaux pour la conso
    /// </summary>
    /// <param name="departement"> Filtrage des spéciaux par département, -1 si aucun filtrage</param>
    public List<VueSpeciaux> ObtenirListeVueSpeciauxPourUtilisateurCourant(int departement = -1)
    {
      // Asks for active documents without the moderation filter, then drops those flagged AModerer
      // before mapping them to views.
      return Mapper.Map<List<VueSpeciaux>>(ObtenirListeSpeciauxPourUtilisateurCourant(true, false, departement).Where(x => !x.AModerer).ToList());
    }

    public List<Speciaux> ObtenirListeSpeciauxPourUtilisateurCourant(bool actifSeulement, bool aModererOnly, int departement = -1)
    {
      var speciauxFinaux = new List<Speciaux>();

      // Admins return early. Documents come from the general list with filtering in the query, so
      // this path skips both the department filter and the sort by name.
      if (IdentiteService.EstAdminSurMercu)
        return Mapper.Map<List<Speciaux>>(ObtenirListeSpeciaux(actifSeulement, true, aModererOnly));

      if (IdentiteService.PeutGererSpeciauxSurMercu)
      {
        // Loads the suppliers the current user manages, then runs one untracked query per supplier
        // with no date filter. Date filtering happens afterwards in memory.
        var listeFourn = ContexteDb.FournisseursGeresPar
                          .Where(x => x.UtilisateurFournisseurId == IdentiteService.IdentityUserId)
                          .Select(x => x.Fournisseur).ToList();

        foreach (var fourn in listeFourn)
        {
          var liste = ContexteDb.Speciaux
                        .Include(x => x.Fournisseur)
                        .Include(x => x.MercurialesAffectees)
                        .Where(x => x.FournisseurId == fourn.FournisseurId)
                        .AsNoTracking()
                        .ToList();

          speciauxFinaux.AddRange(liste);
        }
      }
      else if (IdentiteService.Roles.Contains("UtilisateurMercu") || IdentiteService.Roles.Contains("UtilisateurMercuAvance"))
      {
          // Single throws if the current user has no row or has more than one. Only documents
          // linked to this user's rate are kept.
          var tauxId = ContexteDb.Utilisateurs.Single(z => z.UtilisateurId == IdentiteService.IdentityUserId).TauxId;
          speciauxFinaux = ContexteDb.Speciaux
                            .Include(x => x.Fournisseur)
                            .Include(x => x.MercurialesAffectees)
                            .Where(x => x.DateDebut <= DateTimeOffset.Now && (x.DateFin >= DateTimeOffset.Now || (!x.AModerer)) // on vérifie que les spéciaux soumis à modération n'apparaissent pas en conso
                                     && (x.MercurialesAffectees.Any(y => y.TauxId == tauxId)))
                            .ToList();
      }
      else
        throw new UnauthorizedAccessException("Vous n'avez pas les droits pour accéder à cette fonctionnalité");

      // Applied in memory to whichever list was built above. The end bound is strict here, unlike
      // the >= used in the user query.
      if (actifSeulement)
        speciauxFinaux = speciauxFinaux.Where(x => (DateTimeOffset)x.DateDebut <= DateTimeOffset.Now && (DateTimeOffset)x.DateFin > DateTimeOffset.Now).ToList();

      if (aModererOnly)
        speciauxFinaux = speciauxFinaux.Where(x => x.AModerer).ToList();

      // A department of zero or below, such as the default -1, skips this filter. Otherwise it is
      // matched as text against the ListeDepartements of the supplier's depots.
      if (departement > 0)
        speciauxFinaux = speciauxFinaux.Where(x => x.Fournisseur.DepotFournisseurs.Any(z => z.ListeDepartements.Contains(departement.ToString()))).ToList();

      return speciauxFinaux.OrderBy(x => x.Nom).ToList();
    }

    /// <summary>
    /// Création ou modification d'un document spécial
    /// </summary>
    /// <param name="suppression"> 
    /// Si passé à true, le nom du document est préfixé par SUPPRIME
    /// </param>
    public int CreerOuMajSpeciaux(Speciaux speciaux, bool suppression = false)
    {
      // Checks run in this order. A deletion requires admin rights. Single throws if the supplier
      // does not exist. Admins may save a start date later than the end date, but no one may save
      // an end date before today.
      if (!IdentiteService.PeutGererSpeciauxSurMercu)
        throw new UnauthorizedAccessException("Vous n'avez pas l'autorisation de créer ou modifier ce document");

      if (!IdentiteService.EstAdminSurMercu && suppression)
        throw new UnauthorizedAccessException("Vous n'avez pas l'autorisation de supprimer ce document");

      if (speciaux == null)
        throw new ArgumentNullException("Le document en argument est null");

      if (speciaux.FournisseurId == 0)
        throw new ArgumentNullException("Un fournisseur doit être associé au document");

      if (!ContexteDb.Fournisseurs.Single(x => x.FournisseurId == speciaux.FournisseurId).ASpeciaux)
        throw new UnauthorizedAccessException("Le fournisseur associé au document ne peut pas gérer les documents spéciaux");

      if (!IdentiteService.EstAdminSurMercu && speciaux.DateDebut > speciaux.DateFin)
        throw new ErreurMetierException("La date de fin est antérieure à la date de début");

      if (speciaux.DateFin < DateTime.Today)
        throw new ErreurMetierException("La date de fin ne peut pas être antérieure à la date du jour");

      // An id with no matching row, such as 0 for a new document, produces an insert of the given
      // object. Otherwise the listed fields are copied onto the tracked entity, and fields not
      // copied, such as DateCreation and NombreDeVues, keep their stored values.
      var aModifier = ContexteDb.Speciaux.SingleOrDefault(x => x.SpeciauxId == speciaux.SpeciauxId);
      var estNouveau = false;

      if (aModifier == null)
      {
        estNouveau = true;
        aModifier = speciaux;
        aModifier.FournisseurId = speciaux.FournisseurId;
        aModifier.DateCreation = DateTimeOffset.Now;
      }
      else
      {
        aModifier.Nom = speciaux.Nom;
        aModifier.FournisseurId = speciaux.FournisseurId;
        aModifier.AModerer = speciaux.AModerer;
        aModifier.Commentaire = speciaux.Commentaire;
        aModifier.DateDebut = speciaux.DateDebut;
        aModifier.DateFin = speciaux.DateFin;
        aModifier.LienVideo = speciaux.LienVideo;
        aModifier.Section = speciaux.Section;
      }

      var fournisseur = ContexteDb.Fournisseurs.AsNoTracking().Single(x => x.FournisseurId == speciaux.FournisseurId);
      aModifier.DateDerniereModif = DateTimeOffset.Now;

      // This runs after the field copy, so it overrides whatever AModerer value the caller sent.
      if (IdentiteService.AUnAccesFournisseur)
      {
        // Un accès fournisseur force la mise "à moderer"
        aModifier.AModerer = true;
      }

      // The name becomes the supplier's RaisonSociale (upper case, "+" removed, "/" turned into a
      // space) followed by " - " and the sanitised name. If that prefix is already in the name, it
      // is removed first, so it is never doubled. For example, supplier "Ab+C/d" with name "ABC D
      // - Promo" gives "ABC D - Promo" again. The caller's object receives the final name too.
      speciaux.Nom = aModifier.Nom = fournisseur.RaisonSociale.ToUpperInvariant().Replace("+", "").Replace("/", " ") + " - " + FileSystemHelper.RendreNomFichierValide(speciaux.Nom, "_").Replace(fournisseur.RaisonSociale.ToUpperInvariant().Replace("+", "").Replace("/", " ") + " - ", "").Replace("+", "_").Replace("/", "_").Replace("%", "_");

      // The deletion marker goes in front of the supplier prefix.
      if (suppression)
        speciaux.Nom = aModifier.Nom = "SUPPRIME " + aModifier.Nom;

      // Names must be unique among all other documents. This runs before Add, so a new document
      // with id 0 is compared against every existing row.
      if (ContexteDb.Speciaux.Where(x => x.SpeciauxId != aModifier.SpeciauxId).Any(x => x.Nom == aModifier.Nom))
        throw new ErreurMetierException("Il y a déjà un document avec ce nom : " + aModifier.Nom);

      // Only a new entity needs Add. An existing one is already tracked, so SaveChanges persists
      // the copied fields, and the returned id is the one set after saving.
      if (estNouveau)
        ContexteDb.Speciaux.Add(aModifier);

      ContexteDb.SaveChanges();

      return aModifier.SpeciauxId;
    }

    /// <summary>
    /// Obtenir la liste des sections des fournisseurs gérés par l'utilisateur
    /// </summary>
    public List<string> ObtenirListeSection(List<FournisseurAbstrait> fournisseurs)
    {
      var sections = new List<string>();

      foreach (var fourn in fournisseurs)
      {
        foreach (var s in ObtenirListeSection(fourn))
          sections.Add(s);
      }

      // Null and empty sections are dropped, and duplicates across suppliers are merged.
      return sections.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
    }

    public List<string> ObtenirListeSection(FournisseurAbstrait fournisseurs)
    {
      var fournId = fournisseurs.FournisseurId;
      return ContexteDb.Speciaux.Where(x => x.FournisseurId == fournId).Select(x => x.Section).Distinct().ToList();
    }

    /// <summary>
    /// This gate accepts supplier, admin or super admin access, but each change also goes through
    /// GererTauxnPour, which requires PeutGererSpeciauxSurMercu. A null array removes every link.
    /// Example: current {A,B} and requested {B,C} removes A, leaves B alone because it exists, and
    /// adds C. Each change saves separately.
    /// </summary>
    public void AffecterTaux(int speciauxId, params string[] taux)
    {
      if (!IdentiteService.AUnAccesFournisseur && !IdentiteService.EstAdminSurMercu && !IdentiteService.EstSuperAdmin)
        throw new UnauthorizedAccessException();

      var currentTaux = TauxAffectesA(speciauxId);

      if (taux == null)
        taux = new string[0];

      // Tout ceux qui sont là mais plus dans le new taux on retire
      foreach (var item in currentTaux.Where(x => !taux.Contains(x)))
        GererTauxnPour(speciauxId, item, false);

      // Tout ceux qui sont dans le new taux et pas dans le current on ajoute
      foreach (var item in taux)
        GererTauxnPour(speciauxId, item, true);
    }

    public IReadOnlyList<string> TauxAffectesA(int speciauxId)
    {
      return ContexteDb.TauxSpeciaux.AsNoTracking()
                      .Where(x => x.SpeciauxId == speciauxId)
                      .Select(x => x.TauxId)
                      .ToList();
    }

    /// <summary>
    /// Idempotent: removing a missing link or adding an existing one does nothing. SingleOrDefault
    /// throws if the pair appears twice.
    /// </summary>
    public void GererTauxnPour(int speciauxId, string tauxId, bool doitAffecter)
    {
      if (!IdentiteService.PeutGererSpeciauxSurMercu)
        throw new UnauthorizedAccessException();

      var ancienTauxPdr = ContexteDb.TauxSpeciaux.SingleOrDefault(x => x.TauxId == tauxId && x.SpeciauxId == speciauxId);

      if (!doitAffecter)
      {
        if (ancienTauxPdr != null)
        {
          ContexteDb.TauxSpeciaux.Remove(ancienTauxPdr);
          ContexteDb.SaveChanges();
        }
      }
      else
      {
        if (ancienTauxPdr == null)
        {
          ancienTauxPdr = new SpeciauxMercuriale(tauxId, speciauxId);
          ContexteDb.TauxSpeciaux.Add(ancienTauxPdr);
          ContexteDb.SaveChanges();
        }
      }
    }

    /// <summary>
    /// Obtient le document spécial avec son fournisseur
    /// </summary>
    /// <param name="speciauxId">Id Speciaux</param>
    public Speciaux ObtenirDocumentSpeciaux(int speciauxId, bool avecMercu)
    {
      // Untracked read. Single throws when the id does not exist.
      var entreesObjet = ContexteDb.Speciaux.AsNoTracking().Where(x => x.SpeciauxId == speciauxId).Include(x => x.Fournisseur);

      if (avecMercu)
        entreesObjet = entreesObjet.Include(x => x.MercurialesAffectees);

      return entreesObjet.Single();
    }

    /// <param name="id">SpeciauxId</param>
    /// <param name="definitivement">
    /// S'il faut supprimer de BDD ou si c'est juste un "shut"
    /// </param>
    public Speciaux SupprimerDocumentSpeciaux(int id, bool definitivement)
    {
      if (!IdentiteService.PeutGererSpeciauxSurMercu)
        throw new UnauthorizedAccessException();

      // Closes the document by setting its end date to now. If that falls before the start date,
      // the start moves to one day earlier so the dates stay ordered. The row is never deleted:
      // definitivement goes in as suppression, which requires admin rights and adds the "SUPPRIME
      // " prefix.
      var speciaux = ObtenirDocumentSpeciaux(id, true);

      // Faire une mise à jour de la date de fin à la date du jour
      speciaux.DateFin = DateTimeOffset.Now.LocalDateTime;

      if (speciaux.DateFin < speciaux.DateDebut)
        speciaux.DateDebut = speciaux.DateFin.AddDays(-1);

      // Retirer le préfixe du fournisseur, remis à l'enregistrement
      speciaux.Nom = speciaux.Nom.Replace(speciaux.Nom.Split('-').First() + "- ", "");

      CreerOuMajSpeciaux(speciaux, definitivement);

      ContexteDb.SaveChanges();

      return speciaux;
    }

    #region Compteurs de consultation

    /// <summary>
    /// Loads a tracked entity, adds one view and saves. An unknown id throws, so the returned
    /// result is always true.
    /// </summary>
    public RetourDomaine<bool> IncrementerCompteurSpeciaux(int speciauxId)
    {
      // On vérifie la présence du document
      var ope = ContexteDb.Speciaux.SingleOrDefault(x => x.SpeciauxId == speciauxId);

      if (ope == null)
        throw new ArgumentNullException("Aucun document ne correspond à cet ID");

      ope.NombreDeVues++;
      ContexteDb.SaveChanges();

      return new RetourDomaine<bool>(null, true);
    }

    #endregion
  }
}
