/*
 * Dialog for creating, editing or deleting an establishment. PreparerPourModification or
 * PreparerPourAjouter sets up the edited object and the title before the dialog is used. Edits are
 * made on a shallow copy, and only after the API accepts an update are they copied back into the
 * source object. Save either deletes, updates, or for a new establishment closes straight away
 * with a true result and sets ACliqueSurOk.
 */
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Modeles.Utilisateur;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MercuDyn4.Controles.Utilisateurs
{
  public partial class EtablissementControl : MercudynUserControl
  {
    /// <summary>
    /// Set only on the successful save path, just before closing with true.
    /// </summary>
    public bool ACliqueSurOk;
    private Etablissement _etablissement;
    private bool _supprimerEtablissement;

    /// <summary>
    /// Deletion is offered only when the current user has more than one establishment. It is
    /// evaluated once, when the control is created, and is false if there is no current user.
    /// </summary>
    private bool _estSupprimable = (Globals.CurrentUser != null && Globals.CurrentUser.UtilisateurMercudyn.NbEtablissements > 1);

    public string CouleurSuppression
    {
      get
      {
        // Dark grey normally and dark red while deletion is checked; the setter of
        // SupprimerEtablissement raises this property and PoidsSuppression.
        if(!SupprimerEtablissement)
          return "#404040";
        return "#A00000";
      }
    }

    public string PoidsSuppression
    {
      get
      {
        if(!SupprimerEtablissement)
          return "Normal";
        return "Bold";
      }
    }

    public bool SupprimerEtablissement
    {
      get { return _supprimerEtablissement; }
      set
      {
        if(Equals(value, _supprimerEtablissement))
          return;
        _supprimerEtablissement = value;
        OnPropertyChanged(nameof(SupprimerEtablissement));
        OnPropertyChanged(nameof(CouleurSuppression));
        OnPropertyChanged(nameof(PoidsSuppression));
      }
    }


    public bool EstSupprimable
    {
      get { return _estSupprimable; }
      set
      {
        if(Equals(value, _estSupprimable))
          return;
        _estSupprimable = value;
        OnPropertyChanged(nameof(EstSupprimable));
      }
    }

    public Etablissement Etablissement
    {
      get { return _etablissement; }
      set
      {
        if(Equals(value, _etablissement))
          return;
        _etablissement = value;
        OnPropertyChanged(nameof(Etablissement));
      }
    }

    public EtablissementControl()
    {
      // In the designer, InitializeComponent is skipped.
      if(DesignerProperties.GetIsInDesignMode(this))
        return;
      InitializeComponent();
    }

    public void PreparerPourModification(Etablissement eta)
    {
      // The original is kept as EtaSource, and the bound object is a shallow copy, so cancelling
      // leaves the source untouched.
      EtaSource = eta;
      Etablissement = eta.ShallowCopy();
      Titre = Etablissement.RaisonSociale ?? "";

      if(Debugger.IsAttached)
        Titre += $" ID : {eta.EtablissementId}";
    }

    public Etablissement EtaSource { get; set; }


    private void Sauver(object sender, ExecutedRoutedEventArgs e)
    {
      if(!EstValide())
        return;

      if(DialogSession.IsEnded)
        return;

      // Only establishments with a positive id reach the API. One from PreparerPourAjouter goes
      // straight to the OK result.
      if(Etablissement.EtablissementId > 0)
      {
        if(SupprimerEtablissement)
        {
          if(Globals.Api.SupprimerEtablissement(Etablissement).AUneErreur)
          {
            // Re-raising the change and unchecking deletion refreshes the form and keeps the
            // dialog open for correction.
            OnPropertyChanged(nameof(Etablissement));
            SupprimerEtablissement = false;
            return; // ne surtout pas OK cette fenêtre sinon on est perdu
          }
        }
        else
        {
          Etablissement.Formater();
          if(Globals.Api.MajEtablissement(Etablissement).AUneErreur)
          {
            OnPropertyChanged(nameof(Etablissement));
            return; // on ne surtout pas OK cette fenêtre sinon on est perdu
          }
          // on recopie les données dans source
          int depSource = EtaSource.DepartementReference;
          EtaSource.CopierDe(Etablissement);
          // si il a changé de département il est possible qu'il doive également changer d'icone
          // on recharge intégralement l'établissement pour avoir le bon cachet
          if(depSource != Etablissement.DepartementReference)
          {
            // After a department change, EtaSource points to a freshly loaded object, not the one
            // passed to PreparerPourModification.
            EtaSource = Globals.Api.ObtenirEtablissement(Globals.CurrentUser.UtilisateurMercudyn, EtaSource.EtablissementId);
          }
        }
      }
      ACliqueSurOk = true;

      if(!DialogSession.IsEnded)
        DialogSession.Close(true);
    }

    private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = EstValide();
    }

    public void PreparerPourAjouter()
    {
      Etablissement = new Etablissement(Globals.CurrentUser.UtilisateurMercudyn.UtilisateurId);
      Titre = "Création d'un nouvel établissement";

      // A new establishment cannot be deleted.
      EstSupprimable = false;
    }
  }
}
