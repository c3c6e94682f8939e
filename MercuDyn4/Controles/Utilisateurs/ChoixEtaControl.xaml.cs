/*
 * Lets the current user pick one of their establishments before working. The constructor
 * preselects the establishment whose id matches the last one remembered in Parametres, or the
 * first one when none matches. Confirming stores the choice in Globals and Parametres and closes
 * the dialog session, while cancelling shuts the application down.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using MercuDyn4.Annotations;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDyn4.Controles.Utilisateurs
{
    public partial class ChoixEtaControl : MercudynUserControl
    {
        public bool NePlusAfficherChoixEtab
        {
            get { return Parametres.NePlusAfficherChoixEtab; }
            set
            {
                // Returns early when nothing changed, so Parametres.Sauver is called and the
                // change raised only on a real change.
                if (value == Parametres.NePlusAfficherChoixEtab) return;
                Parametres.NePlusAfficherChoixEtab = value;
                Parametres.Sauver();

                OnPropertyChanged();
            }
        }

        public ChoixEtaControl()
        {
            InitializeComponent();
            EtablissementSelectionne = Globals.CurrentUser.UtilisateurMercudyn.Etablissements.FirstOrDefault(x => x.EtablissementId == Parametres.DernierIdEtablissement);
            if (EtablissementSelectionne == null)
                EtablissementSelectionne = Globals.CurrentUser.UtilisateurMercudyn.Etablissements.First();

        }
        public ICollection<Etablissement> Etablissements => Globals.CurrentUser.UtilisateurMercudyn.Etablissements;

        private Etablissement _etablissementSelectionne;
        public Etablissement EtablissementSelectionne
        {
            get { return _etablissementSelectionne; }
            set
            {
                if (Equals(value, _etablissementSelectionne)) return;
                _etablissementSelectionne = value;
                OnPropertyChanged();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Globals.EtablissementChoisi = EtablissementSelectionne;
            // The stored id is what the constructor matches against the next time this dialog
            // opens.
            Parametres.DernierIdEtablissement = EtablissementSelectionne.EtablissementId;
            Parametres.Sauver();
            DialogSession.Close();
        }

        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
