/*
 * Main application window: shows one page at a time in the content control CcPrincipal and drives
 * startup after login. The navigation toggle buttons route through BtnNavChecked to NaviguerVers,
 * which reuses pages cached in Globals.PagesEnMemoire by type name and then calls
 * CheckerLeBonBouton to sync the buttons with the shown page. Startup runs in this order:
 * ContentRendered opens the login, FermetureLogin may show the pending offline sync dialog
 * (ApresSynchro), then the establishment choice (OuvrirChoixEtab), and finally
 * FinirOuvertureApplication. Closing is cancelled while an order or the inventory has unsaved
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using IxneRo.Identite;
using IxneRo.Interface;
using IxneRo.Loggers;
using AutoUpdaterDotNET;
using DevExpress.Mvvm;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Classes;
using MercuDyn4.Classes.API;
using MercuDyn4.Classes.Messages;
using MercuDyn4.Classes.UI;
using MercuDyn4.Controles;
using MercuDyn4.Controles.Utilisateurs;
using MercuDyn4.Pages;
using MercuDyn4.Pages.Accueil;
using MercuDyn4.Pages.Commandes;
using MercuDyn4.Pages.Mercuriale;
using MercuDyn4.Pages.Speciaux;
using MercuDyn4.Pages.Utilisateur;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Commande;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.MessageBox;

namespace MercuDyn4.Fenetres
{
 public partial class FenetrePrincipale : MercuDynDxWindow, IDisposable
 {
  /// <summary>
  /// Maps each navigation button's XAML Name to the button. CheckerLeBonBouton checks the button
  /// whose key equals the shown page's Tag, so pages must carry a button name as Tag; pages here
  /// receive btn.Name in their constructor.
  /// </summary>
  private readonly Dictionary<string, ToggleButton> _boutonsNavigation;
  public ObservableCollection<Item> MesItems = new ObservableCollection<Item>();

  /// <summary>
  /// Set to true around every programmatic IsChecked change so that BtnNavChecked and
  /// BtnNavUnchecked ignore the events they raise. It must be reset to false right after, or every
  /// later button click is ignored.
  /// </summary>
  private bool _manualCheckUncheck;


  public FenetrePrincipale()
   : base(null)
  {
   // Dispose removes this registration.
   Messenger.Default.Register<EntiteMessage<VueCommandeDetaillee>>(this, OnCommandeModifiee);
   InitializeComponent();
   InitialisationPostComponent();
   // Bindings inside CcPrincipal resolve against this window's properties, such as
   // NomCommandeEnCours and EstPasEnCoursModif.
   CcPrincipal.DataContext = this;


   MesItems.Add(new Item("LuMa", null, "Lu,Ma"));
   MesItems.Add(new Item("VeSa", DateTime.Now.AddMonths(1), "Ve,Sa"));
   MesItems.Add(new Item("MeSa", DateTime.Now, "Me,Sa"));
   // Keys come from the XAML names, so they match the string cases tested in BtnNavChecked.
   _boutonsNavigation = new Dictionary<string, ToggleButton>
      {
       {BtnNavHome.Name, BtnNavHome},
       {BtnNavSpeciaux.Name, BtnNavSpeciaux},
       {BtnNavMercuriales.Name, BtnNavMercuriales},
       {BtnNavCommandes.Name, BtnNavCommandes},
       {BtnNavInventaire.Name, BtnNavInventaire},
       {BtnNavFournisseurs.Name, BtnNavFournisseurs},
       {BtnEditerEtablissement.Name, BtnEditerEtablissement},
       {BtnNavMonCompte.Name, BtnNavMonCompte},
       {BtnModeDeconnecte.Name, BtnModeDeconnecte},
       {BtnNavCommandeCours.Name, BtnNavCommandeCours}
      };

   if (!Parametres.BaseUrl.Contains("localhost") && !Parametres.BaseUrl.Contains("127.0.0.1") &&
       Debugger.IsAttached)
   {
    WindowTitleBrush = Brushes.Red;
   }
   Application.Current.MainWindow = this;
   // The auto-updater runs only for installs that are not network deployed and only outside the
   // debugger. Skip and remind-later choices are hidden, the reminder is fixed at 1 minute, and
   // the feed URL comes from the UrlMiseAJour app setting.
   if (!System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed && !Debugger.IsAttached)
   {
    AutoUpdater.ShowSkipButton = false;
    AutoUpdater.LetUserSelectRemindLater = false;
    AutoUpdater.RemindLaterTimeSpan = RemindLaterFormat.Minutes;
    AutoUpdater.RemindLaterAt = 1;
    AutoUpdater.Start(System.Configuration.ConfigurationManager.AppSettings["UrlMiseAJour"]);
   }
  }

  public string NomCommandeEnCours => Globals.PageLigneCommande?.NomCommande;

    /// <summary>
    /// True when no order-lines page exists, or when it is not both in edit mode and modified.
    /// Navigation and closing check it.
    /// </summary>
    public bool EstPasEnCoursModif =>
   Globals.PageLigneCommande == null
    ? true
    : !(Globals.PageLigneCommande.ModeEdition && Globals.PageLigneCommande.AModifications);

  /// <summary>
  /// Caps the establishment name at 50 characters; a 62-character name shows its first 50. With no
  /// establishment chosen it yields an empty string.
  /// </summary>
  public string TxtBtnEtablissement =>
   (Globals.EtablissementChoisi?.RaisonSociale ?? "").Length <= 50
    ? Globals.EtablissementChoisi?.RaisonSociale ?? ""
    : Globals.EtablissementChoisi.RaisonSociale.Substring(0, 50);

  /// <summary>
  /// Forwards to Globals and notifies only when the new value differs by Equals.
  /// </summary>
  public Etablissement EtablissementChoisi
  {
   get => Globals.EtablissementChoisi;
   set
   {
    if (Equals(value, Globals.EtablissementChoisi)) return;
    Globals.EtablissementChoisi = value;
    OnPropertyChanged();
   }
  }

  /// <summary>
  /// Lets the shown page prepare before the window closes.
  /// </summary>
  public void FermerLaPageActuelle()
  {
   ((IMercudynPage)CcPrincipal.Content)?.PreparerFermeture();
  }

  private List<Etablissement> _etablissements;


  public List<Etablissement> Etablissements
  {
   get => _etablissements;
   set
   {
    if (Equals(value, _etablissements)) return;
    _etablissements = value;
    OnPropertyChanged();
   }
  }

  /// <summary>
  ///  Vrai si on a déjà lancé la page d'inventaire et qu'il y a eu des modifs, ca se sauvegarde directement sur le serveur
  /// </summary>
  public bool InventaireAEteModifie
  {
   get
   {
    // Any other page, or no content, gives false.
    var page = (CcPrincipal?.Content as IMercudynPage) as InventairePage;
    if (page == null) return false;
    return page.AEteModifie;
   }
  }

  public bool SynchroPossible => Parametres.AUneSynchroValide;

  /// <summary>
  /// Fournisseurs needs online mode, while Speciaux is also allowed offline; both are refused for
  /// users limited to generic products.
  /// </summary>
  public bool PeutAccederAFournisseurs =>
   !ModeDeconnecte && Globals.CurrentUser != null && !Globals.CurrentUser.UtilisateurMercudyn.AProduitGeneriqueUniquement;
  public bool PeutAccederASpeciaux => Globals.CurrentUser != null && !Globals.CurrentUser.UtilisateurMercudyn.AProduitGeneriqueUniquement;

  /// <summary>
  /// Re-raises every state-dependent binding after login, reconnection or an establishment change,
  /// then returns to the home page.
  /// </summary>
  public void RafraichirTitresEtRepartirAccueil()
  {
   OnPropertyChanged(nameof(EtablissementChoisi));
   OnPropertyChanged(nameof(TxtBtnEtablissement));
   OnPropertyChanged(nameof(Titre));
   OnPropertyChanged(nameof(SynchroPossible));
   OnPropertyChanged(nameof(ModeDeconnecte));
   OnPropertyChanged(nameof(PeutAccederASpeciaux));
   OnPropertyChanged(nameof(PeutAccederAFournisseurs));
   NaviguerVersAccueil();
  }

  public void NotifierCommandeEncours()
  {
   OnPropertyChanged(nameof(NomCommandeEnCours));
  }

  private void AffichageDebug(object sender, ExecutedRoutedEventArgs e)
  {
   VeltavikDebug.Visibility = VeltavikDebug.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// False when nothing is shown yet. Otherwise it compares runtime type names, e.g.
  /// "MercurialePage" against the shown page's class name.
  /// </summary>
  private bool PeutAllerVers(string pageActuelle)
  {
   if (CcPrincipal.Content == null) return false;
   return CcPrincipal.Content.GetType().Name != pageActuelle;
  }

  private void BtnNavChecked(object sender, RoutedEventArgs e)
  {
   // Checked can fire while the XAML loads, before CcPrincipal exists.
   if (CcPrincipal == null) return;
   if (_manualCheckUncheck) return;
   var btn = (ToggleButton) sender;

   switch (btn.Name)
   {
    case "BtnNavHome":
     NaviguerVersAccueil();
     break;
    case "BtnNavSpeciaux":
     NaviguerVersSpeciaux();
     break;
    case "BtnNavMercuriales":
     // Refuses only when Mercuriale is already shown and the order-lines page is not; the button
     // is then unchecked without running the handlers.
     if (CcPrincipal.Content.GetType().Name != "CommandeLignesPage" && !PeutAllerVers("MercurialePage"))
     {
      _manualCheckUncheck = true;
      BtnNavMercuriales.IsChecked = false;
      _manualCheckUncheck = false;
      break;
     }
     // The order argument only reaches a newly created page; a cached MercurialePage is reused as
     // it stands.
     NaviguerVersMercuriale(Globals.CommandeEnCours);
     break;

    case "BtnNavCommandes":
     if (!PeutAllerVers("CommandesPage")) break;
     // With unsaved order lines, the user is sent back to the order-lines page instead. The null
     // factory means that page must already be in Globals.PagesEnMemoire.
     if (Globals.PageLigneCommande != null && Globals.PageLigneCommande.AModifications)
     {
      NaviguerVers("CommandeLignesPage", null);
      e.Handled = true;
      break;
     }
     NaviguerVersCommandes(btn.Name);

     break;

    case "BtnNavInventaire":
     if (!PeutAllerVers("InventairePage")) break;
     // The inventory is fetched for the current establishment only when the page is first created.
     NaviguerVers("InventairePage", () => new InventairePage(btn.Name,  Globals.Api.ObtenirInventaire(EtablissementChoisi.EtablissementId)));
     break;

    case "BtnNavCommandeCours":
     // Acts as a push button: it is unchecked at once without triggering the handlers, and it
     // opens the order-lines page only if one exists.
     _manualCheckUncheck = true;
     BtnNavCommandeCours.IsChecked = false;
     _manualCheckUncheck = false;
     if (Globals.PageLigneCommande == null) break;
     NaviguerVers("CommandeLignesPage", null);
     break;

    case "BtnNavFournisseurs":
     if (!PeutAllerVers("ChoixFourniParEtabEtFamPage")) break;
     NaviguerVers("ChoixFourniParEtabEtFamPage", () => new ChoixFourniParEtabEtFamPage(btn.Name));
     break;

    case "BtnModeDeconnecte":
     if (!PeutAllerVers("SynchroPage")) break;
     NaviguerVers("SynchroPage", () => new SynchroPage(btn.Name));
     break;

    case "BtnEditerEtablissement":
     if (!PeutAllerVers("MonEtablissementPage")) break;
     NaviguerVers("MonEtablissementPage", () => new MonEtablissementPage(btn.Name) );
     break;

    case "BtnNavMonCompte":
     if (!PeutAllerVers("MonComptePage")) break;
     NaviguerVers("MonComptePage", () => new MonComptePage(btn.Name));
     break;
   }
  }


  /// <summary>
  /// Runs after the toggle. When Commandes ends up checked while the order-lines page is shown, it
  /// switches to the orders list.
  /// </summary>
  private void BtnNavCommandesClick(object sender, RoutedEventArgs e)
  {
   if (!PeutAllerVers("CommandesPage")) return;
   if (BtnNavCommandes.IsChecked != null)
    if (BtnNavCommandes.IsChecked.Value && CcPrincipal.Content != null &&
        CcPrincipal.Content.GetType().Name == "CommandeLignesPage")
     NaviguerVers("CommandesPage", () => new CommandesPage("BtnNavCommandes"));
  }

  /// <summary>
  /// Clicking the active button would uncheck it; this re-checks it under the flag, so no
  /// navigation occurs.
  /// </summary>
  private void BtnNavUnchecked(object sender, RoutedEventArgs e)
  {
   if (_manualCheckUncheck) return;

   var btn = (ToggleButton) sender;
   _manualCheckUncheck = true;
   btn.IsChecked = true;
   _manualCheckUncheck = false;
  }

  private void MercuDynDxWindow_Closed(object sender, EventArgs e)
  {
   Globals.ParametresStandard.NettoyerDossiers();
  }

  /// <summary>
  /// Even when closing is cancelled, the page still gets PreparerFermeture and the settings are
  /// saved. Size and maximized state are kept only when both dimensions exceed the window minimums.
  /// </summary>
  private void MercuDynDxWindow_Closing(object sender, CancelEventArgs e)
  {
   if (InventaireAEteModifie || !EstPasEnCoursModif)
    e.Cancel = true;
   FermerLaPageActuelle();
   if (Height > MinHeight && Width > MinWidth)
   {
    Parametres.EstMaximise = WindowState == WindowState.Maximized;
    if (Height != Parametres.Hauteur || Width != Parametres.Largeur)
    {
     Parametres.Largeur = Width;
     Parametres.Hauteur = Height;
    }

    Parametres.Sauver();
   }

  }

  /// <summary>
  /// Pushes local changes made since the last sync, then pulls the server script. It reads
  /// DateDerniereSynchro.Value, so a sync date must be set.
  /// </summary>
  private void EnvoyeesDonneesServeur()
  {
   var l = new LocalAPI(Globals.CurrentUser.UserName, Globals.CurrentUser.Password);
   var appName = "Mercudyn WPF";
   if (!App.EstClickOnce)
    appName += " (MSI)";
   // A non-ClickOnce install over http reports itself as "Mercudyn WPF (MSI) HHTP".
   if (Parametres.BaseUrl.StartsWith("http:", true, CultureInfo.CurrentCulture)) appName += " HHTP";

   l.ConnexionApplication(appName, true);
   var cacheController = new CacheFirstAccess(l.Login, l.Password, Parametres.BaseUrl);
   var synchro = l.ObtenirElementsASynchroniser(Parametres.DateDerniereSynchro.Value);
   cacheController.EnvoyerSynchro(synchro);
   RecupererDonneesServeur();
  }

  private void RecupererDonneesServeur()
  {
   // Toujours localAPI car ici on boucle en local sur la base...
   var apiLocal = new LocalAPI(new LocalIdentiteService(Globals.CurrentUser.Id, Globals.CurrentUser.Roles), true);
   var script = new RestAccess(Globals.CurrentUser.UserName, Globals.CurrentUser.Password, Parametres.BaseUrl).ObtenirScriptSynchroDuServeur();
   var sw = new Stopwatch();
   sw.Start();

   // Only the SQL application of the script is timed; the download above is excluded.
   apiLocal.AppliquerSynchroDistante(script);

   sw.Stop();
   Globals.Logger.LogDebug("Temps Application SQL " + sw.ElapsedMilliseconds + " ms", new ContexteLog(Globals.CurrentUser));

   // On décale une date butoir de 5 secondes pour couvrir le cas de syncho qui se produise là maintenant
   Parametres.DateDerniereSynchro = DateTime.Now.AddSeconds(5);
   Parametres.Sauver();
  }

  private void ConnectionDeconnecté()
  {
   // A null result ends the application.
   var connectionSucces = LoginControl.TenterConnection(Globals.CurrentUser.UserName, Globals.CurrentUser.Password, true);
   if (connectionSucces == null)
   {
    MessageBox.Show("Erreur de reconnection, l'application va se terminer.", "Erreur", MessageBoxButton.OK,
     MessageBoxImage.Hand);
    Application.Current.Shutdown();
   }
   RafraichirTitresEtRepartirAccueil();
  }

  /// <summary>
  /// With the "don't ask again" option, the last establishment is selected silently; if it no
  /// longer exists, the option is cleared so the dialog appears. The dialog only opens when there
  /// is more than one establishment.
  /// </summary>
  private void OuvrirChoixEtab(DialogClosingEventArgs eventArgs)
  {
   if (Parametres.NePlusAfficherChoixEtab)
   {
    var etab = Etablissements.FirstOrDefault(x => x.EtablissementId == Parametres.DernierIdEtablissement);
    if (etab != null)
     Globals.ChangerEtablissementEnCours(etab);
    else
     Parametres.NePlusAfficherChoixEtab = false;
   }
   if (Etablissements.Count > 1 && !Parametres.NePlusAfficherChoixEtab)
   {
    // The "etab" tag tells ApresSynchro that the establishment step has already been reached.
    DlgHost.Tag = "etab";
    if (eventArgs == null)
     Globals.OuvrirDialogue(new ChoixEtaControl(), ApresChoixEtab);
    else
    {
     // When coming from the sync dialog's closing, the close is cancelled and the same dialog
     // session shows the establishment choice, so no second dialog is opened.
     eventArgs.Cancel();
     eventArgs.Session.UpdateContent(new ChoixEtaControl { DialogSession = eventArgs.Session });
    }

    return;
   }
   FinirOuvertureApplication();
  }


  /// <summary>
  /// Startup continues whatever the dialog returned.
  /// </summary>
  private void ApresChoixEtab(object sender, DialogClosingEventArgs eventArgs)
  {
   FinirOuvertureApplication();
  }


  /// <summary>
  /// Returns true when it opened the sync dialog, which makes FermetureLogin stop there;
  /// ApresSynchro then resumes startup. For nbTotal 1 the text reads "1 modification n'a pas été
  /// synchronisée… l'envoyer"; for 3 it reads "3 modifications n'ont pas été synchronisées… les
  /// envoyer".
  /// </summary>
  private bool AfficherFenetreSynchro()
  {
   if (Parametres.AUneSynchroValide && !ModeDeconnecte)
   {
    var nbTotal = LocalAPI.ObtenirCompteElementsASynchroniser(Parametres.DateDerniereSynchro.Value);
    if (nbTotal > 0)
    {
     Globals.OuvrirDialogue(
      new MercuMessageBox(
       $"{nbTotal} modification{(nbTotal > 1 ? "s" : "")} n'{(nbTotal > 1 ? "ont" : "a")} pas été synchronisée{(nbTotal > 1 ? "s" : "")} " +
       "sur nos serveurs. Si vous souhaitez " + (nbTotal > 1 ? "les " : "l'") +
       "envoyer, cliquez sur oui. Si vous voulez " + (nbTotal > 1 ? "les " : "l'") +
       "effacer, cliquez sur non. Si vous voulez continuer à travailler en mode déconnecté, cliquez sur annuler.",
       null,
       MessageBoxButton.YesNoCancel, EnumTypeDialog.Warning, null), ApresSynchro);
     return true;
    }
   }
   return false;
  }

  private void ApresSynchro(object sender, DialogClosingEventArgs eventArgs)
  {
   // A null parameter (dialog closed without a button) skips all sync actions.
   if (eventArgs.Parameter != null)
   {
    var res = (MessageBoxResult) eventArgs.Parameter;
    switch (res)
    {
     case MessageBoxResult.Yes:
      // On envoie les synchros

      using (new WaitCursor())
      {
       EnvoyeesDonneesServeur();
      }

      MessageBox.Show("Vos modifications ont bien été envoyées, votre base locale est à jour.", "Opération réussie",
       MessageBoxButton.OK, MessageBoxImage.Asterisk);

      break;
     case MessageBoxResult.No:
      // Clearing the sync date drops the pending changes from future sync checks.
      Parametres.DateDerniereSynchro = null;
      Parametres.Sauver();
      break;
     case MessageBoxResult.Cancel:
      ConnectionDeconnecté();
      break;
    }
   }

   // This handler runs twice when the establishment choice reuses the session: first to open the
   // choice, then, with the tag set to "etab", to finish startup.
   if ((string) DlgHost.Tag != "etab") OuvrirChoixEtab(eventArgs);
   else FinirOuvertureApplication();
  }


  /// <summary>
  /// Last startup step. It saves the login name, shows the home page and offers to recover an order
  /// saved to disk, unless several instances are running.
  /// </summary>
  private void FinirOuvertureApplication()
  {
   Parametres.DernierLogin = Globals.CurrentUser.UserName;
   Parametres.Sauver();
   Globals.Logger.LogInfo("Connexion de " + Globals.CurrentUser.UserName, new ContexteLog(Globals.CurrentUser));
   RafraichirTitresEtRepartirAccueil();

   if (File.Exists(Outils.NomCommandeSauvegardee) && !Globals.MultiInstance)
   {
    var commande = Outils.ChargerCommandeSauvegardee();
    if (commande != null && commande.LignesCommande.Any())
    {
     var res = Outils.OuvrirMessageBoxWindows("J'ai trouvé une commande  non sauvegardée, à priori sur une fermeture brutale de l'application." +
                                              Environment.NewLine + "Cette commande s'appelle : " + commande.NomCommande +
                                              Environment.NewLine + "Voulez-vous la reprendre ?", "Récupération d'une commande",
      MessageBoxButton.YesNo, MessageBoxImage.Hand);
     // The saved file is deleted before the answer is used, so the offer appears only once
     // whatever is chosen.
     Outils.SupprimerCommandeSauvegardee();
     if (res == MessageBoxResult.Yes)
     {
      // Basket orders become Globals.Panier; other orders open in the order-lines window.
      if (commande.EstPanier)
       Globals.Panier = commande;
      else
       Outils.OuvrirFenetreLigneCommande(commande);
     }
    }
   }
  }

  private void MercuDynDxWindow_ContentRendered(object sender, EventArgs e)
  {
   // An Id of -1 means no user is logged in.
   if (Globals.CurrentUser.Id == -1)
    new LoginControl(FermetureLogin).Show();
  }

  private void FermetureLogin(object sender, EventArgs e)
  {
   // Login closed without success: the menu stays hidden.
   if (Globals.CurrentUser.Id == -1)
    return;

   Globals.ParametrageGlobal = Globals.Api.ObtenirParametrageGlobal();
   DpMenu.Visibility = Visibility.Visible;

   Etablissements = Globals.CurrentUser.UtilisateurMercudyn.Etablissements;

   if (AfficherFenetreSynchro())
    return;


   OuvrirChoixEtab(null);
  }

  /// <summary>
  /// By default a navigation command is blocked while an order is being edited or the inventory is
  /// modified. Button tags relax this: "Commande" and "CommandeEnCours" are blocked only by
  /// inventory changes, and "Inventaire" only by order edits.
  /// </summary>
  private void PeutNaviguerSiPasModifCommande(object sender, CanExecuteRoutedEventArgs e)
  {
   e.CanExecute = EstPasEnCoursModif &&!InventaireAEteModifie;

   if (e.OriginalSource is ToggleButton bouton)
    if (bouton.Tag != null)
    {
     if (bouton.Tag.Equals("Commande")) e.CanExecute = !InventaireAEteModifie;

     if (bouton.Tag.Equals("CommandeEnCours"))
     {
      e.CanExecute = !InventaireAEteModifie; return;
     }
     if (bouton.Tag.Equals("Inventaire")) e.CanExecute = EstPasEnCoursModif;
    }
  }

  #region Trucs du VELTAVIK

  /// <summary>
  /// Opens the person list in the right flyout, then unchecks the button so it behaves as a push
  /// button.
  /// </summary>
  private void BtnPersonnes_OnChecked(object sender, RoutedEventArgs e)
  {
   FlyOutDroite2.Content = new ListePersonne();
   FlyOutDroite2.Header = "Liste des personnes";
   FlyOutDroite2.IsOpen = true;
   BtnPersonnes.IsChecked = false;
  }



  #endregion

  private void OnCommandeModifiee(EntiteMessage<VueCommandeDetaillee> obj)
  {
  }


  private void GenererErreur(object sender, ExecutedRoutedEventArgs e)
  {
   throw new NotImplementedException("Erreur pour tester Gestion erreurs");
  }

  /// <summary>
  /// Keeps the Mercuriale tooltip aligned when the window moves.
  /// </summary>
  private void MercuDynDxWindow_LocationChanged(object sender, EventArgs e)
  {
   var mp = (MercudynPage) CcPrincipal.Content;
   if (mp != null)
    if (mp.GetType() == typeof(MercurialePage))
     ((MercurialePage) (object) mp).PositionnerTooltip();
  }

  #region Accelerateur

  private void NaviguerSynchro(object sender, ExecutedRoutedEventArgs e)
  {
   // The origin name is passed as a shortcut identifier, not a navigation button name.
   NaviguerVers("SynchroPage", () => new SynchroPage("CTRLS"));
  }

  private void NaviguerParametres(object sender, ExecutedRoutedEventArgs e)
  {
   NaviguerVers("ParametresPage", () => new ParametresPage("CTRLF1"));
  }
  #endregion

  #region NavigationCcPrincipale

  public void NaviguerVersMercuriale(VueCommandeDetaillee commande)
  {
   NaviguerVers("MercurialePage", () => new MercurialePage(commande, "BtnNavMercuriales"));
  }

  public void NaviguerVersSpeciaux(FournisseurAbstrait fournisseur = null)
  {
   NaviguerVers("SpeciauxPage", () => new SpeciauxPage(BtnNavSpeciaux.Name), fournisseur);
  }

  public void NaviguerVersAccueil()
  {
   NaviguerVers("AccueilPage", () => new AccueilPage(BtnNavHome.Name));
  }

  public void NaviguerVersCommandes(string buttonName)
  {
   if (buttonName == null) buttonName = BtnNavCommandes.Name;
   NaviguerVers("CommandesPage", () => new CommandesPage(buttonName));
  }


  /// <summary>
  ///  Navigue vers la page du type indiqué, en la créant si elle n'est pas encore en mémoire
  /// </summary>
  /// <param name="nomTypePage"></param>
  /// <param name="creerPage"></param>
  /// <param name="fournisseur"></param>
  internal void NaviguerVers(
   string nomTypePage,
   Func<IMercudynPage> creerPage,
   FournisseurAbstrait fournisseur = null)
  {
   if (CcPrincipal.Content != null)
    if (CcPrincipal.Content.GetType() != typeof(ContentControl))
    {

     // Saves the designation column width before Mercuriale is hidden.
     if ((CcPrincipal.Content as IMercudynPage)?.GetType() == typeof(MercurialePage))
      (CcPrincipal.Content as MercurialePage)?.SauverLargeurDesignation();
    }

   // Pages are cached by type-name key, so each name has one instance for the window's lifetime.
   // The factory is called only on the first visit.
   CcPrincipal.Content = null;
   Globals.PagesEnMemoire.TryGetValue(nomTypePage, out IMercudynPage page);
   if (page == null)
   {
    page = creerPage();
    Globals.PagesEnMemoire.Add(nomTypePage, page);
   }
   // A supplier is only valid for SpeciauxPage because of the cast.
   if (fournisseur != null)
    ((SpeciauxPage) page).OuvrirPageFournisseur(fournisseur);

   CcPrincipal.Content = page;
   (CcPrincipal.Content as IMercudynPage)?.ApresNavigationSur();
   CheckerLeBonBouton();
  }

  #endregion

  #region Navigation

  private void CheckerLeBonBouton()
  {
   _manualCheckUncheck = true;
   foreach (var kvp in _boutonsNavigation)
    kvp.Value.IsChecked = kvp.Key.Equals(((FrameworkElement) CcPrincipal.Content).Tag);
   _manualCheckUncheck = false;
  }

  #endregion

  public void Dispose()
  {
   // Removes the messenger registration made in the constructor.
   Messenger.Default.Unregister(this);
  }
 }
}
