using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDyn4.Pages.Mercuriale;
using MercuDynDonnees.Vues.Commande;

namespace MercuDyn4.Controles.Commandes
{
    /// <summary>
    /// Content of the main window's right flyout while the price list is shown: the site's recent
    /// orders, newest first, to make one of them the page's current order. Picking one hands its
    /// id to the page and closes the flyout.
    /// </summary>
    public partial class ListeCommande : MercudynUserControl
    {
        private readonly MercurialePage _page;
        private readonly Action<string> _surChoixCommande;
        private List<CommandePourListe> _commandes;

        public ListeCommande(MercurialePage page, Action<string> surChoixCommande)
        {
            _page = page;
            _surChoixCommande = surChoixCommande;
            InitializeComponent();
        }

        /// <summary>
        /// The orders other than the page's current one.
        /// </summary>
        public List<CommandePourListe> Commandes
        {
            get => _commandes;
            set
            {
                if (Equals(value, _commandes)) return;
                _commandes = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The list is read each time the flyout opens, so that orders created or renamed since
        /// show up; at most 10, as when the basket is added to an order.
        /// </summary>
        private void ListeCommande_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
                return;

            using (new WaitCursor())
            {
                Commandes = Globals.Api.ObtenirListeCommande(null, null, Globals.EtablissementChoisi.EtablissementId, 10)
                    .Where(x => x.CommandeId != _page.CommandeDetaillee?.CommandeId)
                    .OrderByDescending(x => x.DateCreation)
                    .ToList();
            }
        }

        private void BtnChoisirCommande_Click(object sender, RoutedEventArgs e)
        {
            var commande = (CommandePourListe)((Button)sender).DataContext;
            if (Parent is Flyout flyout)
                flyout.IsOpen = false;
            _surChoixCommande(commande.CommandeId);
        }
    }
}
