/*
 * Serves the application's data requests from the local synchronised database: each public member
 * forwards to a domain object (user, supplier, order, mercuriale, specials, general, integration)
 * reached through one shared AccesDonnees. Either the second constructor creates AccesDonnees, or
 * ConnexionApplication does after the credentials constructor. ConnexionApplication also picks the
 * local user, sets UtilisateurCourant and installs the global identity, and many later calls read
 * UtilisateurCourant or Globals.CurrentUser. Several members throw NotSupportedException, and a
 * few turn business or entity-validation exceptions into a RetourDomaine carrying the message.
 * Synchronisation goes through a DomaineSynchro that is created on first use and then kept.
 */
using IxneRo.Infrastructure;
using IxneRo.Identite;
using VELTAVIK_EF.Exceptions;
using AutoMapper;
using Dapper;
using MercuDyn_Synchro;
using MercuDynDonnees;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Infrastructure;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using IxneRo.Exceptions.Metier;
using IxneRo.Helpers;
using IxneRo.Interface;
using VELTAVIK_EF;
using System.IO;

namespace MercuDyn4.Classes.API
{
  /// <summary>
  /// Implements IMercudynAPI over the local database; every domain property reads through
  /// AccesDonnees, so none can be used until a constructor or ConnexionApplication has assigned it,
  /// otherwise reading it throws NullReferenceException.
  /// </summary>
  internal class LocalAPI : IMercudynAPI
  {
    #region Constructeurs
    /// <summary>
    /// Keeps the credentials for ConnexionApplication, which copies Password into the returned
    /// view. AutoMapper's static Mapper is initialised once, at start (App), since a second
    /// initialisation throws.
    /// </summary>
    public LocalAPI(string login, string password)
    {
      Login = login;
      Password = password;
    }

    /// <summary>
    /// Builds the data access at once, with the given identity service and a synchronisation
    /// context on the "ConnexionLocale" connection; effacerBaseDeSuite goes straight to that
    /// context. Login and Password stay null on this path.
    /// </summary>
    public LocalAPI(LocalIdentiteService serviceIdentite, bool effacerBaseDeSuite)
    {
      AccesDonnees = new AccesDonnees(serviceIdentite, new MercuDynSynchroContexte("ConnexionLocale", effacerBaseDeSuite), null);
    }

    #endregion

    #region Propriétés
    #region Propriétés métier
    public string Login;
    public string Password;

    /// <summary>
    /// Backing field for DomaineSynchro; null until the property is first read.
    /// </summary>
    private MercuDyn_Synchro.DomaineSynchro _domaineSynchro;

    /// <summary>
    /// Replaced wholesale by ConnexionApplication, so domains obtained through it before a
    /// reconnection belong to the previous context.
    /// </summary>
    private AccesDonnees AccesDonnees { get; set; }
    public DomaineUtilisateur DomaineUtilisateur => AccesDonnees.DomaineUtilisateur;
    public DomaineFournisseur DomaineFournisseur => AccesDonnees.DomaineFournisseur;
    public DomaineIntegrationTiers DomaineTiers => AccesDonnees.DomaineIntegration;
    public DomaineCommande DomaineCommande => AccesDonnees.DomaineCommande;
    public DomaineSpeciaux DomaineSpeciaux => AccesDonnees.DomaineSpeciaux;
    public DomaineGeneral DomaineGeneral => AccesDonnees.DomaineGeneral;
    /// <summary>
    /// Created on first read from the ContexteDb and ServiceIdentite current at that moment and
    /// reused afterwards; if AccesDonnees is later replaced, this cached instance keeps the context
    /// it was built with.
    /// </summary>
    public DomaineSynchro DomaineSynchro => _domaineSynchro ?? (_domaineSynchro = new DomaineSynchro(ContexteDb, AccesDonnees.ServiceIdentite));

    internal IList<string> ObtenirTexteDetailtASynchroniser(DateTime value)
    {
      return DomaineSynchro.ObtenirTexteDetailASynchroniser(value);
    }



    /// <summary>
    /// Static, so it works without a connected instance: it opens its own context (without deleting
    /// the base) and a parameterless LocalIdentiteService. It returns -1 when the local database
    /// does not exist, which lets a caller tell "no local base" apart from a base with 0 pending
    /// elements.
    /// </summary>
    internal static int ObtenirCompteElementsASynchroniser(DateTime value)
    {
      var ctxt = new MercuDynSynchroContexte("ConnexionLocale", false);
      if (!ctxt.Database.Exists())
        return -1;
      return new DomaineSynchro(ctxt, new LocalIdentiteService()).ObtenirElementsASynchroniser(value).Compte;
    }

    public DomaineMercuriale DomaineMercuriale => AccesDonnees.DomaineMercuriale;

    public MercuDynContexte ContexteDb => AccesDonnees.ContexteDb;

    /// <summary>
    /// Set by ConnexionApplication; order, selection and list methods below read its UtilisateurId
    /// and its options from here.
    /// </summary>
    public Utilisateur UtilisateurCourant { get; set; }
    #endregion

    #endregion

    public string AjouterProduitHorsMarche(ProduitClient produit)
    {
      return DomaineMercuriale.AjouterProduitHorsMarche(produit);
    }

    public string AjouterProduitLocal(ProduitLocal produit)
    {
      return DomaineMercuriale.AjouterProduitLocal(produit);
    }

    /// <summary>
    /// The domain takes the range ids first and the product id second, so the arguments are swapped
    /// on the way through.
    /// </summary>
    public int AffecterGammesDansProduit(string produitId, List<int> gammesIds)
    {
      return DomaineMercuriale.AffecterGammesDansProduit(gammesIds, produitId);
    }

    public void ModifGammesDansProduit(string produitId, List<int> gammesIds)
    {
      DomaineMercuriale.ModifGammesDansProduit(gammesIds, produitId);
    }

    public List<Gamme> ObtenirGammesDuProduit(string produitId)
    {
      // ToList materialises the domain's sequence into a new list before it leaves the API.
      return DomaineMercuriale.ObtenirGammesDansProduit(produitId, true).ToList();
    }

    public void SupprimerTarif(string tarifId)
    {
      DomaineFournisseur.SupprimerTarif(tarifId);
    }

    public string AjouterTarif(Tarif t)
    {
      return DomaineFournisseur.AjouterOuModifierTarif(t);
    }

    public void ModifierTarif(VueDetailOffre detailTarif)
    {
      DomaineMercuriale.ModifierOffrePourProduitClient(detailTarif);
    }

    public List<Famille> ObtenirFamilles()
    {
      return DomaineMercuriale.ObtenirFamilles(false).ToList();
    }

    public List<FamilleOuGamme> ObtenirFamillesEtGammes()
    {
      return DomaineMercuriale.ObtenirFamillesEtGammes(false).ToList();
    }

    /// <summary>
    /// Filtering is done for the connected user, so ConnexionApplication must have run first.
    /// </summary>
    public List<Famille> ObtenirFamillesPourEtab(int etabId)
    {
      return DomaineUtilisateur.ObtenirFamillesPourEtab(UtilisateurCourant, etabId).ToList();
    }

    public List<FamilleOuGamme> ObtenirFamillesEtGammesPourEtab(int etabId)
    {
      return DomaineUtilisateur.ObtenirFamillesEtGammesPourEtab(UtilisateurCourant, etabId).ToList();
    }

    /// <summary>
    /// A call with only the origin binds to this overload, because C# prefers a candidate that
    /// needs no default argument; it forwards with cnxMinimale set to false.
    /// </summary>
    public VueIdentityUtilisateurMercu ConnexionApplication(string origineConnexion)
    {
      return ConnexionApplication(origineConnexion, false);
    }

    public VueIdentityUtilisateurMercu ConnexionApplication(string origineConnexion, bool cnxMinimale = false)
    {
      //on force la création des schemats de la base mercudyn et synchromig
      Database.SetInitializer<MercuDynSynchroContexte>(new CreateOrMigrateDatabaseInitializer<MercuDynContexte, ConfigurationMigLocale>(true));
      // The initializer registered just above applies to this context type, so the first use of
      // this context creates or migrates the schemas; false keeps the existing base.
      var ctxt = new MercuDynSynchroContexte("ConnexionLocale", false);

      //création des domaines
      AccesDonnees = new AccesDonnees(new MockServiceIdentite(1), ctxt, null);     
      
      // The local base has no login check: the user id is the first row read from UTILISATEURs
      // with Dapper, on its own SqlConnection built from the context's connection string.
      int identifiant;
      // The using block closes and disposes the connection as soon as the scalar has been read.
      using (SqlConnection cnx = new SqlConnection(ContexteDb.ConnexionString))
      {
        identifiant = cnx.ExecuteScalar<int>("SELECT TOP 1 UtilisateurId from UTILISATEURs");
      }

      // Loads the full user, with its establishments, which are needed below to look up suppliers.
      var selectedUser = DomaineUtilisateur.ObtenirUtilisateurComplet(identifiant, true);
      
      // Stored before the view is built and before the supplier lookup, since both the view and
      // the later methods work from UtilisateurCourant.
      UtilisateurCourant = selectedUser;
      // The view receives the Password kept by the credentials constructor and a single fixed
      // role, "UtilisateurMercu".
      var vueConnexion = new VueIdentityUtilisateurMercu(selectedUser.UtilisateurId, null)
      { Password = Password, UtilisateurMercudyn = UtilisateurCourant, Roles = new List<string>() { "UtilisateurMercu" } };
      // Replaces the MockServiceIdentite(1) used while AccesDonnees was created with an identity
      // for the real user id and roles; assigning it to AccesDonnees.ServiceIdentite makes later
      // domain calls run under that identity.
      Globals.LocalIdentite = new LocalIdentiteService(identifiant, vueConnexion.Roles);
      AccesDonnees.ServiceIdentite = Globals.LocalIdentite;
      // The establishment ids are joined into one comma-separated string, for example
      // establishments 3 and 7 give "3,7", and the request goes through Globals.Api rather than
      // this instance; ObtenirFournisseursPour splits the string back into integers.
      var fous = Globals.Api.ObtenirFournisseursPour(string.Join(",", UtilisateurCourant.Etablissements.Select(x => x.EtablissementId)));
      
      // Attaches the suppliers just fetched to the user's establishments before the view is
      // returned.
      UtilisateurCourant.HydraterEtablissements(fous);
      
      return vueConnexion;
    }
    
    

    /// <summary>
    /// The connected user's id is recorded as the order's creator.
    /// </summary>
    public string CreerCommande(string nom, int etablissementId)
    {
      var commandeId = DomaineCommande.CreerCommande(nom, etablissementId, UtilisateurCourant.UtilisateurId);
      return commandeId;
    }

    /// <summary>
    /// This and the other members that throw NotSupportedException have no local implementation;
    /// callers get the exception at once.
    /// </summary>
    public int CreerEtablissement(Etablissement eta)
    {
      throw new NotSupportedException();
    }

    public string CreerEtSauverSelection(VueSelection vue)
    {
      var idCree = DomaineUtilisateur.CreerSelection(vue, UtilisateurCourant.UtilisateurId);
      return idCree;
    }

    /// <summary>
    /// The domain receives the whole current user rather than just its id, together with the target
    /// establishment.
    /// </summary>
    public string DupliquerCommande(string nom, string commandeId, bool dupQ, bool dupPrix,int idEtab)
    {
     return DomaineCommande.DupliquerCommande(commandeId, nom, dupQ, dupPrix, UtilisateurCourant,idEtab);
    }

    public void CreerEtabInfosFournisseurs(int fournId, int depotId, List<int> etabsId)
    {
      throw new NotSupportedException();
    }

    public void MajEtabInfosFournisseurs(VueModifierInfoFournisseurParEtab vue)
    {
      throw new NotSupportedException();
    }

    public List<VueModifierInfoFournisseurParEtab> ObtenirInfoNonExclueFourEtab(Etablissement e)
    {
      throw new NotSupportedException();
    }

    public List<VueModifierInfoFournisseurParEtab> ObtenirInfoFourEtab(Etablissement e)
    {
      throw new NotSupportedException();
    }

    public VueModifierInfoFournisseurParEtab ObtenirInfoFourEtab(int etablissementId, int fournisseurId)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Only business and entity-validation errors become a failed result carrying their message;
    /// success is RetourDomaine with no error and true, and any other exception reaches the caller.
    /// </summary>
    public RetourDomaine<bool> MajEtablissement(Etablissement eta)
    {
      try
      {
        DomaineUtilisateur.MettreAJourEtablissement(eta);
        return new RetourDomaine<bool>(null, true);
      }
      catch (ErreurMetierException ex)
      {
        return new RetourDomaine<bool>(new JsonErreur(ex.Message), false);
      }
      catch (VeltavikExceptionValiditeEntite ex)
      {
        return new RetourDomaine<bool>(new JsonErreur(ex.Message), false);
      }
    }

    /// <summary>
    /// Same error mapping as MajEtablissement: business and validation failures give false plus the
    /// message, other exceptions propagate.
    /// </summary>
    public RetourDomaine<bool> SupprimerEtablissement(Etablissement eta)
    {
      try
      {
        DomaineUtilisateur.SupprimerEtablissement(eta);
        return new RetourDomaine<bool>(null, true);
      }
      catch (ErreurMetierException ex)
      {
        return new RetourDomaine<bool>(new JsonErreur(ex.Message), false);
      }
      catch (VeltavikExceptionValiditeEntite ex)
      {
        return new RetourDomaine<bool>(new JsonErreur(ex.Message), false);
      }
    }

    public RetourDomaine<bool> SupprimerFournisseurLocal(int fournisseurId)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// The domain takes the modified lines and supplier details first and the order id last.
    /// </summary>
    public void MajLignes(string commandeId, List<VueLigneCommande> lignesModifiees, List<VueCommandeFournisseur> detailFournisseurs)
    {
      DomaineCommande.MajLignes(lignesModifiees, detailFournisseurs, commandeId);
    }

    public void MajPrefFournisseur(VueChoixFournisseur vue)
    {
      throw new NotSupportedException();
    }

    public void MajSelection(VueSelection vue)
    {
      DomaineUtilisateur.MettreAJourSelection(vue);
    }

    public void MajUtilisateur(string raisonSociale)
    {
      throw new NotSupportedException();
    }

    public RetourDomaine<bool> ModifierProduit(ProduitMinimum produit)
    {
      throw new NotSupportedException();
    }

    public List<CommandePourListe> ObtenirDernieresCommandes(int nbCommandes = 10)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// ObtenirParametrageGlobal is read on every call to supply the technical-sheet URL, and the
    /// lookup is made for the current user.
    /// </summary>
    public VueDetailOffre ObtenirDetailOffre(string tarifId)
    {
      //on essaie de récupérer le tarif :
      return DomaineMercuriale.ObtenirDetailOffre(tarifId,UtilisateurCourant, ObtenirParametrageGlobal().UrlFichesTechniques);//pour pas perturber l'usage établissement courant de la vue mercuriale en mode dégradé, on cherche les infos en temps réel.

    }
    /// <summary>
    /// Same lookup with an explicit establishment passed to the domain instead of leaving it to the
    /// domain's default.
    /// </summary>
    public VueDetailOffre ObtenirDetailOffre(string tarifId, int etablissementId)
    {
      //on essaie de récupérer le tarif :
      return DomaineMercuriale.ObtenirDetailOffre(tarifId, etablissementId, UtilisateurCourant, ObtenirParametrageGlobal().UrlFichesTechniques);//pour pas perturber l'usage établissement courant de la vue mercuriale en mode dégradé, on cherche les infos en temps réel.

    }

    public Etablissement ObtenirEtablissement(IUtilisateur user, int etablissementId)
    {
      return DomaineUtilisateur.ObtenirEtablissement(etablissementId, true);
    }

    /// <summary>
    /// Lists the establishments of the user passed in, not necessarily UtilisateurCourant.
    /// </summary>
    public List<Etablissement> ObtenirEtablissements(IUtilisateur user)
    {
      return DomaineUtilisateur.ObtenirListeEtablissements(user.UtilisateurId, false).ToList();
    }

    public List<FournisseurAbstrait> ObtenirFournisseurs(int etabId)
    {
      return DomaineFournisseur.ObtenirFournisseursLocauxEtStandards(etabId, false, true, false);
    }

    public List<Fournisseur> ObtenirFournisseurs()
    {
      return DomaineFournisseur.ObtenirFournisseurs(false, true, false, false).ToList();
    }

    public List<FournisseurMinimum> ObtenirFournisseursMinimums(int? etabId)
    {
      return DomaineFournisseur.ObtenirFournisseursMinimum(etabId, false);
    }

    public int AjouterFournisseurLocal(FournisseurLocal fl)
    {
      var flCree = DomaineFournisseur.CreerFournisseurLocal(fl);
      return flCree;
    }

    public int AjouterDepot(DepotFournisseur df)
    {
      return DomaineFournisseur.AjouterDepot(df);
    }

    public ObservableCollection<CommandePourListe> ObtenirListeCommande(DateTime? debut, DateTime? fin, int etablissementId, int nbCommandes)
    {
      // Wrapped in an ObservableCollection for data binding; the user's "others' orders invisible"
      // option is passed so the domain can filter by it.
      var coll = new ObservableCollection<CommandePourListe>(DomaineCommande.ObtenirListeCommande(debut, fin, UtilisateurCourant.UtilisateurId, etablissementId, nbCommandes, (UtilisateurCourant.AOPtionCommandesAutruiInvisibles)));
      return coll;
    }

    public ObservableCollection<CommandePourListe> ObtenirListeCommandeParSemaine(DateTime debut, DateTime fin, int etablissementId)
    {

      // The count argument is fixed at -1 here, the same value ObtenirListeCommandeMinimale takes
      // when no count is given.
      var coll = new ObservableCollection<CommandePourListe>(DomaineCommande.ObtenirListeCommandeParSemaine(debut, fin, UtilisateurCourant.UtilisateurId, etablissementId, -1, UtilisateurCourant.AOPtionCommandesAutruiInvisibles));
      return coll;
    }

    public List<CommandeMinimale> ObtenirListeCommandeMinimale(int etablissementId, int nbCommandes = -1)
    {
      return DomaineCommande.ObtenirListeDernieresCommandesMinimales(UtilisateurCourant.UtilisateurId, etablissementId, nbCommandes, (UtilisateurCourant.AOPtionCommandesAutruiInvisibles));
    }

    public void ModifierIndiceProduitsClients(List<VueProduitSelectionne> produits)
    {
      DomaineMercuriale.ModifierIndiceProduitsClients(produits);
    }

    public void ModifierIndiceProduitsLocaux(List<VueProduitSelectionne> produits)
    {
      DomaineMercuriale.ModifierIndiceProduitsLocaux(produits);
    }

    public void AffecterFournisseurLocal(int flId, int etabId)
    {
      DomaineUtilisateur.AffecterFournisseurLocal(flId, etabId);
    }

    public void AffecterFournisseurLocal(int flId, List<int> etabsId)
    {
      DomaineUtilisateur.AffecterFournisseurLocal(flId, etabsId);
    }

    public void RemplacerReferencementFamillePar(List<object> famId, int fournId)
    {
      // A null list is treated as empty; each element goes through Convert.ToInt32, so an int 12,
      // a long 12 or the string "12" all give 12, while a non-numeric string throws
      // FormatException.
      var famillesIds = (famId ?? new List<object>()).Select(x => Convert.ToInt32(x)).ToList();
      DomaineFournisseur.RemplacerReferencementFamillesPar(famillesIds, fournId);
    }
    #region Mercuriale

    /// <summary>
    /// The standard suppliers' offers are used, with brand and reference columns; sansFournisseurs only
    /// affects how DonneesMercuriale is built.
    /// </summary>
    public DonneesMercuriale ObtenirMercuriale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale, bool sansFournisseurs)
    {

      // The family-or-range id and its EstGamme flag tell the domain which kind of grouping to
      // read.
      var mercuriale = DomaineMercuriale.ObtenirMercuriale(famille.Id, famille.EstGamme, UtilisateurCourant, etablissementId, dateMercuriale,
        new ParametreCreationMercuriale(ParametreCreationMercuriale.EnumColonnes.AvecMarqueEtRef, TypeFournisseur.Standard));

      return new DonneesMercuriale(mercuriale,sansFournisseurs);
    }

    public DonneesMercuriale ObtenirMercurialeLocale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale = null)
    {
      // Same as ObtenirMercuriale but restricted to local suppliers, and the result is always
      // built with sansFournisseurs set to false.
      var mercuriale = DomaineMercuriale.ObtenirMercuriale(famille.Id, famille.EstGamme, UtilisateurCourant, etablissementId, dateMercuriale,
        new ParametreCreationMercuriale(ParametreCreationMercuriale.EnumColonnes.AvecMarqueEtRef, TypeFournisseur.Local));
      return new DonneesMercuriale(mercuriale, false);
    }

    public DonneesMercuriale ObtenirMercurialeClient(FamilleOuGamme fog, int etablissementId, bool sansFournisseurs)
    {
      // No date is passed for client products; the same column and standard-supplier settings as
      // the main mercuriale are used.
      var mercuriale = DomaineMercuriale.ObtenirMercurialeProduitsClient(fog.Id, fog.EstGamme, etablissementId, UtilisateurCourant,
        null, new ParametreCreationMercuriale(ParametreCreationMercuriale.EnumColonnes.AvecMarqueEtRef, TypeFournisseur.Standard));
      return new DonneesMercuriale(mercuriale,sansFournisseurs);
    }

    public DonneesMercuriale ObtenirMercurialePourSelection(int etablissementId, DateTime? dateMercuriale,string selectionId, bool sansFournisseurs)
    {
      // Reads the user from Globals.CurrentUser, not UtilisateurCourant; the date is sent as an
      // eight-digit year-month-day string, and a null date gives a null string through the ?.
      // operator.
      var mercuriale = DomaineMercuriale.ObtenirMercurialeSelection(Globals.CurrentUser.UtilisateurMercudyn, etablissementId, selectionId, dateMercuriale?.ToString("yyyyMMdd"), ParametreCreationMercuriale.EnumColonnes.AvecMarqueEtRef);
      return new DonneesMercuriale(mercuriale,sansFournisseurs);
    }
    #endregion
    
    #region Mon marché, Optimisation du coût de la  commande, 
    public List<DetailOffreFournisseurParProduit> ObtenirMieuxDisantPour(IEnumerable<VueLigneCommande> lignesProduitsValides,int etablissementId, IEnumerable<int> idFournisseursAutorises)
    {
      // The full establishment is loaded first because the domain needs the establishment object,
      // not only its id.
      var etab = ObtenirEtablissement(UtilisateurCourant, etablissementId);
      return DomaineMercuriale.ObtenirMieuxDisantPour(lignesProduitsValides, etab, idFournisseursAutorises);
    }

    public List<DetailOffreFournisseurParProduit> OptimiserMieuxDisantPour(IEnumerable<VueLigneCommande> lignesProduitsValides, int etablissementId,
      IEnumerable<int> idFournisseursAutorises)
    {
      var etab = ObtenirEtablissement(UtilisateurCourant, etablissementId);
      return DomaineMercuriale.OptimiserMieuxDisantPour(lignesProduitsValides, etab, idFournisseursAutorises);
    }

    /// <summary>
    /// Forces the given supplier onto the lines, still limited to the authorised suppliers of the
    /// loaded establishment.
    /// </summary>
    public List<DetailOffreFournisseurParProduit> AffecterFournisseurA(int idFournisseur, IEnumerable<VueLigneCommande> lignesProduitsValides,int etablissementId,
      IEnumerable<int> idFournisseursAutorises)
    {
      var etab = ObtenirEtablissement(UtilisateurCourant, etablissementId);
      return DomaineMercuriale.AffecterFournisseurA(idFournisseur, lignesProduitsValides, etab, idFournisseursAutorises);
    }
    #endregion

    public string ObtenirModifieurConcurrent(string commandeId, int hashCode)
    {
      // The caller's hash code is forwarded unchanged for the domain to compare against the stored
      // order.
      return DomaineCommande.ObtenirModifieurConcurrent(commandeId, hashCode);
    }

    public VueCommandeDetaillee ObtenirCommandeDetaillee(string commandeId)
    {
      return DomaineCommande.ObtenirCommandeDetaillee(commandeId, Globals.CurrentUser.UtilisateurMercudyn);
    }

    public void AffecterEtatCommande(string commandeId,  string etatId)
    {
      DomaineCommande.AffecterEtatACommande(commandeId, etatId);
    }

    public EtatParCommande ObtenirEtatCommande(string commandeId)
    {
      return DomaineCommande.ObtenirEtatEnCours(commandeId);

    }

    /// <summary>
    /// Tariffs are refreshed and the order returned in one call; null is passed as the domain's
    /// second argument.
    /// </summary>
    public VueCommandeDetaillee MaJEtObtenirCommandeDetaillee(string commandeId)
    {
      return DomaineCommande.MajTarifEtRenvoie(commandeId, null);
    }

    /// <summary>
    /// Loads the order and its establishment once, then sends one email per supplier id listed in
    /// the parameters, in order; an exception while building or sending stops the remaining
    /// suppliers.
    /// </summary>
    public void EnvoyerBDC(string commandeId, ParametresEnvoiBDC parametres)
    {
      var commande = DomaineCommande.ObtenirCommandeDetaillee(commandeId, UtilisateurCourant);
      var etab = DomaineUtilisateur.ObtenirEtablissement(commande.EtablissementId, true);

      foreach (var fournisseurId in parametres.FournisseurIds)
      {
        // The recipient is the Email of the establishment's supplier entry whose FournisseurId
        // matches the current id.
        var adresseCible = etab.InfoFournisseurs.SingleOrDefault(x => x.FournisseurId == fournisseurId).Email;
        // A new parameter set is built per supplier, copying every option from the caller but
        // carrying this supplier's id and the print date converted to local time.
        var p = new ParametresEnvoiBDC(fournisseurId, parametres.A3, parametres.TrierAlpha, parametres.ImprimerTitreCommande,
          parametres.ImprimerControleAReception, parametres.DateImpression.LocalDateTime, parametres.SortieEnPDF, parametres.SortieXlsx,
          parametres.CheminDocument, parametres.ImprimerTVA,
          parametres.Emetteur, parametres.Message );


        // The generator is chosen from those parameters, and the sender is passed as both of the
        // two sender arguments.
        var mailToSend = GenerateurBonCommandeAbstrait.CreerGenerateurBDC(p)
          .GenererEmail(commande, etab, adresseCible, p.Emetteur, p.Emetteur, p.Message);
        EnvoiDeMail.EnvoiMail(mailToSend);
      }

    }

    public ProduitMinimum ObtenirProduitMinimum(string produitId)
    {
      return DomaineMercuriale.ObtenirProduit(produitId, false);
    }

    public virtual List<VueRechercheToutesFamilles> ObtenirProduitsPourRechercheToutesFamilles()
    {
      return DomaineMercuriale.ObtenirProduitsPourRechercheToutesFamilles();
    }

    public List<VueChoixFournisseurParFamille> ObtenirPreferenceFournisseur(int etablissementId)
    {
      // Supplier preferences are read from the loaded establishment object.
      var etablissement = ObtenirEtablissement(UtilisateurCourant, etablissementId);
      return DomaineUtilisateur.ObtenirChoixFournisseurs(etablissement);
    }

    public VueSelection ObtenirSelection(string selectionId)
    {
      return DomaineUtilisateur.ObtenirSelectionAvecProduits(selectionId);
    }

    public OffresProduit OffrePourProduit(string produitId, decimal qteDemandee, int etablissementId)
    {
      var etablissement = ObtenirEtablissement(UtilisateurCourant, etablissementId);
      return DomaineMercuriale.OffreFournisseursPour(produitId, qteDemandee, etablissement);
    }

    public IList<VueSelection> ObtenirSelections(int familleId)
    {
      return DomaineUtilisateur.ObtenirSelections(familleId);
    }

    /// <summary>
    /// No exception is caught here, so the result is always true when the call returns.
    /// </summary>
    public RetourDomaine<bool> SupprimerProduitclient(string produitId)
    {
      DomaineMercuriale.SupprimerProduitClient(produitId);
      return new RetourDomaine<bool>(null, true);
    }

    public void SupprimerProduitLocal(string produitId)
    {
      DomaineMercuriale.SupprimerProduitLocal(produitId);
    }

    public void SupprimerSelection(string selectionId)
    {
      // The disconnected-mode flag from Globals is passed so the domain can handle the deletion
      // accordingly; SupprimerCommande does the same.
      DomaineUtilisateur.SupprimerSelection(selectionId, Globals.ModeDeconnecte);
    }

    public ParametrageGlobal ObtenirParametrageGlobal()
    {
      return DomaineGeneral.ObtenirParametres();
    }

    public IReadOnlyList<OptionMercudyn> ObtenirOptionsMercudyn(bool avecInactifs)
    {
      return DomaineGeneral.ObtenirOptionMercudyn(avecInactifs);
    }

    public IReadOnlyList<OptionMercudyn> ObtenirOptionsAffecteesA(int idUtilisateur)
    {
      return DomaineGeneral.ObtenirOptionsAffecteesA(idUtilisateur);
    }

    public int AjoutOuModifierProduitTiers(string produitId, int? fourId, string tiersApp, string codeTiers)
    {
      throw new NotSupportedException();
    }

    public void ModifierIndiceProduitsClients(List<string> ids, int deplacement)
    {
      DomaineMercuriale.ModifierIndiceProduitsClients(ids, deplacement);
    }

    public void ModifierNomCommande(string id, string nom)
    {
      DomaineCommande.ModifierNom(id, nom);
    }


    public void SupprimerCommande(string commandeId)
    {
      DomaineCommande.SupprimerCommande(commandeId, Globals.ModeDeconnecte);
    }

    public int AppliquerSynchroDistante(string synchro)
    { 
      // Change tracking is turned off globally while the batch runs, so the incoming changes are
      // not logged as local changes and sent back at the next sync. The setting is turned back on
      // even if the command throws.
      TrackerEnabledDbContext.Common.Configuration.GlobalTrackingConfig.Enabled = false;
      try
      {
        // EnsureTransaction runs the whole script inside a transaction, so a failing statement
        // rolls back the batch; the value returned is the affected-row count reported by
        // ExecuteSqlCommand.
        return ContexteDb.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, synchro);
      }
      finally
      {
        TrackerEnabledDbContext.Common.Configuration.GlobalTrackingConfig.Enabled = true;
      }
    }

    public ASynchroniser ObtenirElementsASynchroniser(DateTime value)
    {
      return DomaineSynchro.ObtenirElementsASynchroniser(value);
    }


    #region Inventaire

    public VueInventaire ObtenirInventaire(int etabId)
    {
      var vue = DomaineUtilisateur.ObtenirVueInventaire(etabId);
      return vue;
    }

    public decimal? ObtenirPrixInventairePour(int etabId, string produitId)
    {
      // Only the id is filled; the stub is passed by ref, so the domain may replace it, and this
      // method does not read it afterwards.
      var etab= new Etablissement(){EtablissementId=etabId };

      return DomaineUtilisateur.DeterminePrixInventaire(ref etab, DomaineMercuriale, produitId);

    }

    public VueRetourMajPrix ObtenirPrixInventairePour(int etabId, string[] productId)
    {
      var etab = new Etablissement() { EtablissementId = etabId };
            
      // The array is turned into a list for the domain, which returns all prices in one result.
      return DomaineUtilisateur.DeterminePrixInventaire(ref etab, DomaineMercuriale, productId.ToList());
    }

    public string SauverInventaire(VueInventaire vueInventaire)
    {
      // The mercuriale domain is passed in so inventory prices can be looked up while saving.
      return DomaineUtilisateur.AjouterOuModifierInventaire(vueInventaire, AccesDonnees.DomaineMercuriale, false);
    }

    public MemoryStream ExporterMercuPapier(int etabId, DateTime dateMercu)
    {
      throw new NotSupportedException();
    }

    public virtual RetourDomaine<VueInventaire> ImporterInventaire(string path, int etabId)
    {
      throw new NotSupportedException();
    }

    public virtual MemoryStream ExporterInventaire(VueInventaire vi, bool pdf = false)
    {
      // The two format flags are derived from pdf so exactly one of them is true; documents are
      // written under the standard temporary folder.
      GenerateurInventaire generateur=new GenerateurInventaire(new ParametresCommuns(pdf,!pdf,Globals.ParametresStandard.CheminTemporaireDocuments));
      
        return generateur.Generer(DomaineUtilisateur, vi);
    }

    public virtual MemoryStream ExporterStatsCommandes(List<string> commandesId)
    {
      // The full user is reloaded from Globals.CurrentUser.Id instead of using UtilisateurCourant.
      var user = DomaineUtilisateur.ObtenirUtilisateurComplet(Globals.CurrentUser.Id, true);
      return DomaineCommande.ExporterStatsCommandes(commandesId, user);
    }


    #endregion

    public FournisseurMinimum ObtenirFournisseurMinimum(int fournisseurId)
    {
      return DomaineFournisseur.ObtenirFournisseurMinimum(fournisseurId, true);
      
    }

    public List<FournisseurAbstrait> ObtenirFournisseursPour(string idSeparesParVirgule)
    {
      // Empty entries are dropped, so "3,,7," gives 3 and 7 and an empty string gives no ids; the
      // Select is lazy, so a non-numeric entry throws FormatException only when the domain
      // enumerates it.
      IEnumerable<int> fournIdsInt = idSeparesParVirgule.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToInt32(x));

      // Whether local suppliers are included follows the connected user's AFournisseursLocaux
      // option.
      return DomaineFournisseur.ObtenirFournisseursPour(fournIdsInt, UtilisateurCourant.AFournisseursLocaux, false);
    }

    /// <summary>
    /// Business and validation errors give a failed result with null data; on success the generated
    /// stream is returned as a byte array.
    /// </summary>
    public RetourDomaine<byte[]> TransfererHodis(int etabId)
    {
      MemoryStream ms = null;
      try
      {
        ms = DomaineTiers.GenererPourHodis(etabId);
      }
      catch (ErreurMetierException ex)
      {
        return new RetourDomaine<byte[]>(new JsonErreur(ex.Message), null);
      }
      catch (VeltavikExceptionValiditeEntite ex)
      {
        return new RetourDomaine<byte[]>(new JsonErreur(ex.Message), null);
      }
      // ToArray copies only the written data, so the array length matches the content.
      return new RetourDomaine<byte[]>(null, ms.ToArray());
    }

    /// <summary>
    /// Exceptions from the domain are not caught here, so the result is true whenever the call
    /// returns; the same holds for DemanderValidationCommande and ValiderCommande.
    /// </summary>
    public RetourDomaine<bool> ValiderTransfertHodisSurCommandes(int etabId)
    {
      DomaineCommande.ValiderTransfertHodisSurCommandes(etabId);
      return new RetourDomaine<bool>(null, true);
    }

    public void AnnulerTransfertHodisSurCommande(string commandeId)
    {
      DomaineCommande.AnnulerTransfertHodisSurCommande(commandeId);
    }

    public bool CommandeEstTerminee(string commandeId)
    {
      return DomaineCommande.CommandeEstTerminee(commandeId);
    }

    public bool CommandeEstEnValidation(string commandeId)
    {
      return DomaineCommande.CommandeEstEnValidation(commandeId);
    }

    public bool AffectationsHodisManquantes(List<string> idProduits)
    {
      return DomaineCommande.AffectationsManquantes(idProduits);

    }

    public RetourDomaine<bool> DemanderValidationCommande(string commandeId)
    {
      DomaineCommande.DemanderValidationDetailFournisseur(commandeId);
      return new RetourDomaine<bool>(null, true);

    }

    /// <summary>
    /// Validation is recorded for one supplier's part of the order, together with the engagement
    /// number.
    /// </summary>
    public RetourDomaine<bool> ValiderCommande(string commandeId, int fournisseurId, string numeroEngagement)
    {
      DomaineCommande.ValiderDetailFournisseur(commandeId, fournisseurId, numeroEngagement);
      return new RetourDomaine<bool>(null, true);
    }

    public List<VueSpeciaux> ObtenirListSpeciaux(int departement)
    {
      // The domain selects the specials for the current user in the given department.
      return DomaineSpeciaux.ObtenirListeVueSpeciauxPourUtilisateurCourant(departement);
    }

    public List<FournisseurImage> ObtenirImagesFournisseurs(List<int> fournisseurs)
    {
      return DomaineFournisseur.ObtenirImagesFournisseurs(fournisseurs);
    }

    public List<FournisseurImage> ObtenirLogosFournisseurPourAccueil()
    {
      return DomaineFournisseur.ObtenirLogosFournisseurPourAccueil();
    }

    public RetourDomaine<bool> IncrementerCompteurSpeciaux(int speciauxId)
    {
      // The domain's own result is returned as is, including any error it reports.
      return DomaineSpeciaux.IncrementerCompteurSpeciaux(speciauxId);
    }

    public List<InformationAccueil> ObtenirInformationsAccueil()
    {
      return DomaineGeneral.ObtenirInformationsAccueil();
    }
  }
}
