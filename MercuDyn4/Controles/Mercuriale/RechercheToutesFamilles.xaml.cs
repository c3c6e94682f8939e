/*
 * Dialog content that searches products across every family. The constructor fetches the full
 * product list once, sorted by designation. Each edit of the search box refilters that in-memory
 * list to at most 30 matches. Double-clicking a cell closes the dialog with the family id and a
 * text, and cancel closes it with no result.
 */
using IxneRo;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Vues.Mercuriale;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MercuDyn4.Classes;
using System.Data;
using System.Windows.Input;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Utilisateur;
using IxneRo.Interface;
using IxneRo.Helpers;
using MercuDynDonnees.Vues.Utilisateur;
using DevExpress.Data.Filtering;
using Exception = System.Exception;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Enums;

namespace MercuDyn4.Controles.Mercuriale
{
    /// <summary>
    /// Interaction logic for RechercheToutesFamilles.xaml
    /// </summary>
    public partial class RechercheToutesFamilles : MercudynUserControl
    {
        private List<VueRechercheToutesFamilles> _produitsComplet;
        private List<VueRechercheToutesFamilles> _produits;
        /// <summary>
        /// Cap on the number of shown matches; because ProduitsComplet is sorted, these are the
        /// first matches in designation order.
        /// </summary>
        private readonly int maxProduit = 30;
        public List<VueRechercheToutesFamilles> ProduitsComplet
        {
            get { return _produitsComplet; }
            set { _produitsComplet = value; }
        }
        public List<VueRechercheToutesFamilles> Produits
        {
            get { return _produits; }
            set
            {
                // FindAll always returns a new list, so every refilter raises the notification.
                if (Equals(_produits, value)) return;
                _produits = value;
                OnPropertyChanged(nameof(Produits));
            }
        }
        public RechercheToutesFamilles(string recherche)
        {
            // recherche must not be null, because RemplirProduits lowercases it.
            ProduitsComplet = Globals.Api.ObtenirProduitsPourRechercheToutesFamilles().OrderBy(x=>x.DesignationProduit).ToList();
            RemplirProduits(recherche);
            InitializeComponent();
        }

        private void RemplirProduits(string recherche)
        {
            // Case-insensitive substring match, and an empty search matches every product; 45
            // matches keep the first 30, while 12 matches are all kept.
            var liste = ProduitsComplet.FindAll(x => x.DesignationProduit.ToLowerInvariant().Contains(recherche.ToLowerInvariant()));
            if (liste.Count > maxProduit)
            {
                Produits = liste.GetRange(0, maxProduit);
            }
            else
            {
                Produits = liste;
            }
        }

        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var c = (DataGridCell)sender;
            string s = "";
            var element = (VueRechercheToutesFamilles)c.DataContext;
            // A double-click in the Produits column returns that product's designation after the
            // family id and a semicolon, for example "12;tomate"; any other column returns the
            // typed search text instead.
            if (Convert.ToString(c.Column.Header) == "Produits")
            {
                s = element.IdFamille.ToString() + ";" + element.DesignationProduit;
            }
            else
            {
                s = element.IdFamille.ToString() + ";" + txtRecherche.Text;
            }
            
            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(s);
            }
                
        }

        private void txtRecherche_TextChanged(object sender, TextChangedEventArgs e)
        {
            RemplirProduits(txtRecherche.Text);
        }

        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            if (!DialogSession.IsEnded)
            {
                // Cancel closes without a result.
                DialogSession.Close();
            }
        }
    }
}
