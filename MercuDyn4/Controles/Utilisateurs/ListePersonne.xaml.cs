/*
 * User control that shows the current user's people by binding Personnes to the list held on that
 * user's account.
 */
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Modeles;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MercuDyn4.Controles.Utilisateurs
{
    /// <summary>
    /// Logique d'interaction pour ListePersonne.xaml
    /// </summary>
    public partial class ListePersonne : MercudynUserControl
    {
        private List<Personne> _personnes;
        public ListePersonne()
        {
            InitializeComponent();
            Personnes = Globals.CurrentUser.UtilisateurMercudyn.Personnes;
        }

        public List<MercuDynDonnees.Modeles.Personne> Personnes
        {
            get { return _personnes; }
            set
            {
                // List<T> does not override Equals, so this compares references and a changed list
                // of the same instance raises no notification.
                if (Equals(value, _personnes)) return;
                _personnes = value;
                OnPropertyChanged("Personnes");
            }
        }
    }
}
