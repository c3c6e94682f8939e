/*
 * Builds the home page from API data: up to six randomly chosen supplier logos shown as buttons,
 * and each announcement shown as an HTML panel that may be colored. For each logo,
 * _imagesFournisseurs records whether a current local copy exists. The constructor loads each logo
 * from that copy or from its remote address. A background worker then downloads every logo not
 * marked current into the local folder. A logo button opens a menu with site and special-documents
 * links, or goes straight to special documents when the supplier has no web link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxneRo.Loggers;
using MercuDyn4.Classes;
using MercuDynDonnees.Modeles.Fournisseurs;
using TheArtOfDev.HtmlRenderer.WPF;

namespace MercuDyn4.Pages.Accueil
{
    public partial class AccueilPage : MercudynPage
    {
        /// <summary>
        /// True when the cached file exists and is at least as recent as DerniereModif; false
        /// entries load from their remote address and are later downloaded by TelechargerImages.
        /// </summary>
        private readonly Dictionary<FournisseurImage, bool> _imagesFournisseurs;
        private readonly BackgroundWorker _backgroundWorker = new BackgroundWorker();

        public AccueilPage(string buttonName) : base(buttonName)
        {
            var informationAccueils = Globals.Api.ObtenirInformationsAccueil();
            var imagesFournisseur = Globals.Api.ObtenirLogosFournisseurPourAccueil();
            _imagesFournisseurs = new Dictionary<FournisseurImage, bool>();
            InitializeComponent();

            foreach (var imageFournisseur in imagesFournisseur)
            {
                var fichierLocal = new FileInfo(ObtenirCheminLocal(imageFournisseur));
                if (!fichierLocal.Exists)
                {
                    _imagesFournisseurs.Add(imageFournisseur, false);
                    continue;
                }

                _imagesFournisseurs.Add(imageFournisseur, fichierLocal.LastWriteTime >= imageFournisseur.DerniereModif);
            }

            // Draws distinct indexes until six are chosen or every logo is, e.g. 4 logos give all
            // 4 and 10 give 6; with no logos, Next(0) returns 0 once and the loop ends, and the
            // loop below places nothing.
            var equipementsHasard = new List<int>();
            var rnd = new Random();
            do
            {
                var index = rnd.Next(_imagesFournisseurs.Count);
                if (equipementsHasard.All(x => x != index))
                {
                    equipementsHasard.Add(index);
                }
            } while (equipementsHasard.Count < 6 && equipementsHasard.Count < _imagesFournisseurs.Count);

            // Advances only for chosen logos, so buttons fill columns 0 to n-1 in dictionary
            // order, not in draw order.
            var currentColumn = 0;
            
            for (int i = 0; i < _imagesFournisseurs.Count; i++)
            {
                if (equipementsHasard.Contains(i))
                {
                    GridLogos.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                    var imageFournisseur = _imagesFournisseurs.ElementAt(i);
                    MenuItem menuItemSite = null;
                    // A context menu is built only when the supplier has a web link; otherwise the
                    // button goes straight to the special-documents page.
                    if (!string.IsNullOrWhiteSpace(imageFournisseur.Key.Fournisseur.LienWeb))
                    {
                        menuItemSite = new MenuItem() { Header = "Aller vers le site web", DataContext = imageFournisseur.Key };
                        menuItemSite.Click += AllerVersSite;
                    }
                    var menuItemSpecial = new MenuItem() { Header = "Aller vers la page des documents spéciaux", DataContext = imageFournisseur.Key };

                    ContextMenu contextMenu = null;
                    if (menuItemSite != null)
                    {
                        contextMenu = new ContextMenu();
                        contextMenu.Items.Add(menuItemSite);
                        contextMenu.Items.Add(menuItemSpecial);
                    }

                    var image = new Image() { Height = 100, MaxWidth = 150, Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Center };

                    try
                    {
                        // True loads the cached file; false loads the remote address in
                        // NomFichier, and this page keeps that source even after the background
                        // download finishes.
                        image.Source = imageFournisseur.Value ? new BitmapImage(new Uri(ObtenirCheminLocal(imageFournisseur.Key))) : new BitmapImage(new Uri(imageFournisseur.Key.NomFichier));
                    }
                    catch (NotSupportedException e)
                    {
                        // A cached file that cannot be read is marked stale so TelechargerImages
                        // downloads it again, and the remote image is shown instead.
                        _imagesFournisseurs.Remove(_imagesFournisseurs.ElementAt(i).Key);
                        _imagesFournisseurs.Add(imageFournisseur.Key,  false);
                        image.Source = new BitmapImage(new Uri(imageFournisseur.Key.NomFichier));
                        Console.WriteLine(e);
                    }
                    catch (Exception e)
                    {
                        // Other failures are only logged; the button is still added, with an empty
                        // image.
                        Globals.LoggerErreur($"Erreur de chargement du logo fournisseur(id={imageFournisseur.Key.FournisseurId}) sur la page d'accueil", e);
                        Console.WriteLine(e);
                    }

                    var imageButton = new Button() { Background = Brushes.White, Content = image, Height = 100, Width = 150, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0), BorderBrush = Brushes.White };
                    Grid.SetColumn(imageButton, currentColumn++);
                    GridLogos.Children.Add(imageButton);

                    // In the menu case the MenuItems carry the supplier as DataContext, so the
                    // button needs none, and a left click opens the menu.
                    if (contextMenu != null)
                    {
                        menuItemSpecial.Click += AllerVersSpeciaux;
                        imageButton.ContextMenu = contextMenu;
                        imageButton.Click += OuvrirContextMenu;
                        continue;
                    }

                    // AllerVersSpeciaux reads the supplier from the sender's DataContext, so it
                    // has to be set on the button here.
                    imageButton.Click += AllerVersSpeciaux;
                    imageButton.DataContext = imageFournisseur.Key;
                }
            }

            if (!informationAccueils.Any())
            {
                Annonce.Visibility = Visibility.Collapsed;
            }
            
            foreach (var informationAccueil in informationAccueils)
            {
                // Message is rendered as HTML; the header joins the start date, in the current
                // culture's short format, with the title.
                var htmlViewer = new HtmlPanel {Text = informationAccueil.Message};

                var groupBox = new GroupBox
                { Header = informationAccueil.DateDebut.ToShortDateString() + " - " + informationAccueil.Titre, Content = htmlViewer };
                
                if (informationAccueil.Couleur != null)
                {
                    // FromHtml accepts forms such as "#FF0000" or color names; alpha is dropped,
                    // and the same opaque color fills both the border and the background.
                    var dnColor = System.Drawing.ColorTranslator.FromHtml(informationAccueil.Couleur);
                    var mwmColor = System.Windows.Media.Color.FromRgb(dnColor.R, dnColor.G, dnColor.B);

                    groupBox.BorderBrush = new System.Windows.Media.SolidColorBrush(mwmColor);
                    groupBox.Background = new System.Windows.Media.SolidColorBrush(mwmColor);
                }

                StackPanelNouvelles.Children.Add(groupBox);
            }

            // Downloads run off the UI thread, so the page shows before they finish; the files
            // they write are used the next time the page is built.
            _backgroundWorker.DoWork += TelechargerImages;
            _backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Lets a left click open the menu that would otherwise need a right click.
        /// </summary>
        private void OuvrirContextMenu(object sender, RoutedEventArgs e)
        {
            var sendeur = (Button)sender;
            var contextMenu = sendeur.ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.IsOpen = true;
            }
        }

        private void AllerVersSite(object sender, RoutedEventArgs e)
        {
            var imageFournisseur = (FournisseurImage) ((MenuItem)sender).DataContext;
            try
            {
                // Process.Start hands the address to the shell's default handler; any failure is
                // logged and reported to the user.
                Process.Start(imageFournisseur.Fournisseur.LienWeb);
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
                Globals.Logger.LogError($"Une erreur est survenue lors de l'ouverture du site web de {imageFournisseur.Fournisseur.RaisonSociale}, depuis la page d'accueil de MercuDyn.", new ContexteLog(Globals.CurrentUser));
                MessageBox.Show($"Une erreur est survenue lors de l'ouverture du site web de {imageFournisseur.Fournisseur.RaisonSociale}");
            }
        }

        private void AllerVersSpeciaux(object sender, RoutedEventArgs e)
        {
            // The sender is either the logo button or the special-documents MenuItem, and both
            // carry the FournisseurImage as DataContext.
            var imageFournisseur = (FournisseurImage)((FrameworkElement)sender).DataContext;

            try
            {
                Globals.FenetrePrincipale.NaviguerVersSpeciaux(imageFournisseur.Fournisseur);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Globals.Logger.LogError($"Une erreur est survenue lors de l'ouverture de la page des documents spéciaux de {imageFournisseur.Fournisseur.RaisonSociale}, depuis la page d'accueil de MercuDyn.", new ContexteLog(Globals.CurrentUser));
                MessageBox.Show($"Une erreur est survenue lors de la page des documents spéciaux de {imageFournisseur.Fournisseur.RaisonSociale}");
            }
        }

        private string ObtenirCheminLocal(FournisseurImage imageFournisseur)
        {
            // For example, TypeImage X and FournisseurId 42 give X_42.png in the temporary images
            // folder; the constructor and the downloader both use this path.
            return Path.Combine(Globals.ParametresStandard.CheminTemporaireImages, $"{imageFournisseur.TypeImage}_{imageFournisseur.FournisseurId}.png");
        }
        
        private void TelechargerImages(object sender, DoWorkEventArgs e)
        {
            using (var webClient = new WebClient())
            {
                // ToList takes a copy of the keys first, because setting a dictionary value below
                // while enumerating that dictionary would throw.
                foreach (var imageFournisseur in _imagesFournisseurs.Where(x => !x.Value).Select(x => x.Key).ToList())
                {
                    try
                    {
                        webClient.DownloadFile(new Uri(imageFournisseur.NomFichier), ObtenirCheminLocal(imageFournisseur));
                        _imagesFournisseurs[imageFournisseur] = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        Globals.Logger.LogError($"Erreur lors du téléchargement du logos de {imageFournisseur.Fournisseur.RaisonSociale}, depuis la page d'accueil de MercuDyn.", new ContexteLog(Globals.CurrentUser));
                        // Rethrowing ends the loop, so later logos are not downloaded, and the
                        // BackgroundWorker keeps the exception for its completion event.
                        throw;
                    }
                }
            }
        }

        private void BtnVisionnerVideo_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens a fixed video address with the shell's default handler.
            System.Diagnostics.Process.Start("https://www.youtube.com/watch?v=hka_m_jyUI8");
        }
    }
}
