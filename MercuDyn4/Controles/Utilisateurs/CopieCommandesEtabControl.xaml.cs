/*
 * Lets the user pick orders from a list and copy them into another of their establishments. The
 * left grid shows the orders passed to the constructor, and the user moves selected ones into the
 * right list or takes them back out. On validation, each order in the right list is duplicated
 * through the API into the chosen establishment, using the quantity and tariff flags, and the
 * dialog then closes. Command CanExecute handlers enable moving, removing and saving from the grid
 * selections, the right list and the validation state of the whole control.
 */
using IxneRo.Loggers;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Data.Filtering;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.HitInfo;
using DevExpress.Xpf.Printing;
using MercuDyn4.Controles.Produits;

namespace MercuDyn4.Controles.Utilisateurs
{
  public partial class CopieCommandesEtabControl : MercudynUserControl
  {
    private List<CommandePourListe> _commandesDroite;
    private List<CommandePourListe> _commandesGauche;
    private Etablissement _etablissementChoisi;
    private string _filtreDesignation;

    /// <summary>
    /// Recomputed on every read: all of the current user's establishments except the one selected
    /// globally, so an order cannot be copied into the establishment it comes from.
    /// </summary>
    public List<Etablissement> Etablissements
    {
      get
      {
        return
          Globals.CurrentUser.UtilisateurMercudyn.Etablissements.Where(x => x != Globals.EtablissementChoisi).ToList();
      }
    }

    public Etablissement EtablissementChoisi
    {
      get { return _etablissementChoisi; }
      set
      {
        if(value == _etablissementChoisi)
          return;
        _etablissementChoisi = value;
        OnPropertyChanged(nameof(EtablissementChoisi));
      }
    }

    /// <summary>
    /// Both flags are passed unchanged to each duplication call in btnValider_Click.
    /// </summary>
    public bool DupliquerQuantite { get; set; }
    public bool DupliquerTarif { get; set; }


    public string FiltreDesignation
    {
      get { return _filtreDesignation; }
      set
      {
        // A null or empty value removes the left grid's filter. Any other text keeps only rows
        // whose Nom contains it; for example, "lait" keeps an order named "Commande lait".
        if(_filtreDesignation != value)
        {
          // ReSharper disable once UnusedVariable
          ColumnBase currentColumn = grdCommandesGauche.Columns.GetColumnByFieldName("Nom");
          _filtreDesignation = value;
          if(string.IsNullOrEmpty(value))
            grdCommandesGauche.FilterCriteria = null;
          else
          {
            grdCommandesGauche.FilterCriteria =
              new GroupOperator(GroupOperatorType.Or,
                new FunctionOperator(FunctionOperatorType.Contains,
                                     new OperandProperty("Nom"),
                                     _filtreDesignation),
                new FunctionOperator(FunctionOperatorType.Contains,
                                     new OperandProperty("Nom"),
                                     _filtreDesignation));
          }
          OnPropertyChanged(nameof(FiltreDesignation));
        }
      }
    }

    public List<CommandePourListe> CommandesGauche
    {
      get { return _commandesGauche; }
      set
      {
        if(_commandesGauche == value)
          return;
        _commandesGauche = value;
        OnPropertyChanged(nameof(CommandesGauche));
      }
    }

    /// <summary>
    /// The move and remove handlers change this list in place, so no property change is raised and
    /// they call RefreshData on the grid themselves.
    /// </summary>
    public List<CommandePourListe> CommandesDroite
    {
      get { return _commandesDroite; }
      set
      {
        if(_commandesDroite == value)
          return;
        _commandesDroite = value;
        OnPropertyChanged(nameof(CommandesDroite));
      }
    }

    public CopieCommandesEtabControl(List<CommandePourListe> commandes)
    {
      // The lists are assigned before InitializeComponent so bindings created during
      // initialization find them. The right list starts empty, which keeps saving disabled until
      // something is moved.
      CommandesGauche = commandes;
      CommandesDroite = new List<CommandePourListe>();
      InitializeComponent();
    }

    private void ADesSelectionsADroite(object sender, CanExecuteRoutedEventArgs e)
    {
      // The null check covers CanExecute being queried before the named grid field is assigned.
      e.CanExecute = grdCommandesDroite != null && grdCommandesDroite.SelectedItems.Count > 0;
    }

    private void PeutDeplacerVersDroite(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = grdCommandesGauche.SelectedItems.Count > 0;
    }

    private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
    {
      // Saving needs at least one order on the right and no validation error anywhere in the
      // control's logical tree.
      e.CanExecute = CommandesDroite != null && CommandesDroite.Count > 0 && IsValid(this);
    }

    private bool IsValid(DependencyObject obj)
    {
      // Walks the tree recursively: an element is valid if it has no error and every logical child
      // is valid. Children that are not DependencyObjects, such as plain text content, are skipped
      // by OfType.
      return !Validation.GetHasError(obj) && LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().All(IsValid);
    }


    private void TextBoxFilter_KeyDown(object sender, KeyEventArgs e)
    {
      if(Keyboard.IsKeyDown(Key.Escape))
        TextBoxFilter.Clear();
    }

    private void DeplacementADroite(object sender, ExecutedRoutedEventArgs e)
    {
      var ajoutEffectue = false;
      // Find compares by reference, so an order already on the right is not added twice. Selecting
      // only such orders adds nothing and skips the refresh.
      foreach(CommandePourListe commande in grdCommandesGauche.SelectedItems)
        if(CommandesDroite.Find(x => x == commande) == null)
        {
          CommandesDroite.Add(commande);
          ajoutEffectue = true;
        }

      if(ajoutEffectue)
        grdCommandesDroite.RefreshData();
    }

    private void SupprimerAGauche(object sender, ExecutedRoutedEventArgs e)
    {
      var suppressionEffectuee = false;
      // The flag is set for any selected item, so the grid refreshes whenever the selection was
      // non-empty.
      foreach(CommandePourListe commande in grdCommandesDroite.SelectedItems)
      {
        CommandesDroite.Remove(commande);
        suppressionEffectuee = true;
      }

      if(suppressionEffectuee)
        grdCommandesDroite.RefreshData();
    }

    private void btnValider_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Orders are duplicated one by one in grid order. If a call throws, the orders after it
        // are not attempted, and the error is logged and shown.
        foreach(CommandePourListe c in (List<CommandePourListe>)grdCommandesDroite.ItemsSource)
          Globals.Api.DupliquerCommande(c.Nom, c.CommandeId, DupliquerQuantite, DupliquerTarif,
                                        EtablissementChoisi.EtablissementId);
      }
      catch(Exception ex)
      {
        Globals.Logger.LogError("Erreur dans btnValider_Click/CopieCommandesEtabControl", new ContexteLog(Globals.CurrentUser), ex);
        Outils.OuvrirMessageBoxWindows("Une erreur est survenue : " + ex.Message, "Erreur techique",
                                       MessageBoxButton.OK, MessageBoxImage.Error);
      }
      finally
      {
        // Runs after success and after failure, so the dialog closes in both cases unless its
        // session has already ended.
        if(!DialogSession.IsEnded)
          DialogSession.Close();
      }
    }

    private void btnAnnuler_Click(object sender, RoutedEventArgs e)
    {
      // Cancelling closes with a null result, whereas validating calls Close without an argument.
      if(!DialogSession.IsEnded)
        DialogSession.Close(null);
    }

    private void grdCommandesGauche_AutoGeneratedColumns(object sender, RoutedEventArgs e)
    {
      var gc = (GridControl)sender;

      ColumnBase currentColumn = gc.Columns.GetColumnByFieldName("CommandeId");
      currentColumn.Visible = false;
      currentColumn = gc.Columns.GetColumnByFieldName("Etablissement");
      currentColumn.Visible = false;
      currentColumn = gc.Columns.GetColumnByFieldName("Etats");
      try
      {
        // Any exception while hiding Etats is written to the console and swallowed, so the
        // remaining columns are still configured.
        currentColumn.Visible = false;
      }
      catch(Exception exception)
      {
        Console.WriteLine(exception);
      }


      currentColumn = gc.Columns.GetColumnByFieldName("IntitulePourCombo");
      currentColumn.Visible = false;
      currentColumn = gc.Columns.GetColumnByFieldName("FiltreSurEtatHodis");
      currentColumn.Visible = false;
      currentColumn = gc.Columns.GetColumnByFieldName("NbLignes");
      currentColumn.Visible = false;
      currentColumn = gc.Columns.GetColumnByFieldName("TexteNbLignes");
      currentColumn.Visible = false;
      currentColumn = gc.Columns.GetColumnByFieldName("Total");
      currentColumn.Visible = false;
      GridColumn colNom = gc.Columns.GetColumnByFieldName("Nom");
      colNom.VisibleIndex = 0;
      colNom.AutoFilterCondition = AutoFilterCondition.Contains;
      var colTotalLignes = gc.Columns.GetColumnByFieldName("NbLignesTotal");
      colTotalLignes.Header = "Lignes";

      var colTotalFormate = gc.Columns.GetColumnByFieldName("TotalFormateAvecSymbole");
      colTotalFormate.Header = "Total";
      // Centers the content of whichever column sits at position 2 in the collection.
      gc.Columns[2].ActualEditSettings.HorizontalContentAlignment =
        DevExpress.Xpf.Editors.Settings.EditSettingsHorizontalAlignment.Center;
    }
  }
}
