/*
 * Builds a WPF page that lists special documents by supplier for the chosen establishment's
 * department. The constructor loads the documents sorted by name and fetches the suppliers' image
 * records. It marks each image as usable from disk or not, draws one button per supplier, then
 * starts a background worker that downloads the marked images. Clicking a supplier replaces the
 * grid with that supplier's page: logo, banner and documents grouped by section. Clicking a
 * document opens it and, for non-editors, bumps a counter. The search box filters the base list
 * and redraws the supplier buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxneRo.Loggers;
using FontAwesome.WPF;
using MercuDyn4.Classes;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Vues;
using Brushes = System.Windows.Media.Brushes;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace MercuDyn4.Pages.Speciaux
{
    /// <summary>
    /// Logique d'interaction pour SpeciauxPage.xaml
    /// </summary>
    public partial class SpeciauxPage : MercudynPage
    {
        #region Constructeur
        public SpeciauxPage(string buttonName) : base(buttonName)
        {
            // Both fields start as the same list; _listSpeciaux is later replaced by filtered
            // copies while _listSpeciauxDeBase stays the full list that searches filter from.
            _listSpeciaux = _listSpeciauxDeBase = Globals.Api.ObtenirListSpeciaux(Globals.EtablissementChoisi.DepartementReference).OrderBy(x => x.Nom).ToList();
            // Images are requested only for suppliers that have at least one document, and
            // Distinct keeps each supplier id once.
            List<FournisseurImage> images = Globals.Api.ObtenirImagesFournisseurs(_listSpeciaux.Select(x => x.FournisseurId).Distinct().ToList());
            _imagesFournisseurs = new Dictionary<FournisseurImage, bool>();

            foreach (FournisseurImage fournisseurImage in images)
            {
                // The local path depends only on image type and supplier id, so each download
                // overwrites the same file.
                FileInfo fileInfo = new FileInfo(ObtenirCheminLocal(fournisseurImage));
                // True means the local copy exists and was written at or after DerniereModif, so
                // it can be shown from disk; false means the worker must download it.
                if (!fileInfo.Exists)
                    _imagesFournisseurs.Add(fournisseurImage, false);
                else
                    _imagesFournisseurs.Add(fournisseurImage, fileInfo.LastWriteTimeUtc >= fournisseurImage.DerniereModif);
            }

            // The worker reads and sets dictionary values through the UI dispatcher, so the UI
            // thread alone touches the dictionary; both sides touch only the values of
            // existing keys, except the retry path in GenererButton.
            _backgroundWorker.DoWork += TelechargerImages;

            // InitializeComponent must run before GenererListFourn, which uses the Recherche box
            // and GridSpeciaux defined in XAML.
            InitializeComponent();
            GenererListFourn();
            // The worker starts after the first buttons are built, so those buttons show entries
            // still marked false from their remote NomFichier URI.
            _backgroundWorker.RunWorkerAsync();
        }

        #endregion //Constructeur

        #region Méthodes

        /// <summary>
        /// Rebuilds the main view: one button per supplier found in the current, possibly filtered,
        /// document list, laid out three per row.
        /// </summary>
        private void GenererListFourn()
        {
            Recherche.Visibility = Visibility.Visible;
            ReinitialiserGridSpeciaux();


            // Suppliers are taken in the order of their first document in the name-sorted list.
            List<FournisseurAbstrait> listFournisseurs = _listSpeciaux.Select(x => x.Fournisseur).Distinct().ToList();
            List<Button> btns = new List<Button>();


            foreach (FournisseurAbstrait fournisseur in listFournisseurs)
            {
                List<VueSpeciaux> listSpec = _listSpeciaux.Where(doc => doc.FournisseurId.Equals(fournisseur.FournisseurId)).ToList();

                int nbSpec = listSpec.Count;
                if (nbSpec <= 0)
                    continue;

                int nbNew = listSpec.Count(x => x.EstNouveau);
                bool estNouveau = nbNew > 0;
                string sections = ObtenirSectionsPourString(listSpec);
                // Example: 3 documents of which 2 are new give "3 fichiers dont 2 nouveaux"; 1
                // document, none new, gives "1 fichier".
                string ligne2 = nbSpec + " fichier" + (nbSpec > 1 ? "s" : "");
                if (estNouveau)
                    ligne2 += " dont " + nbNew + " nouveau" + (nbNew > 1 ? "x" : "");

                // The supplier object becomes the button's DataContext, which makes GenererButton
                // attach the supplier-page handler; the section list is the card's third line.
                btns.Add(GenererButton(fournisseur.RaisonSociale, ligne2, sections, estNouveau, fournisseur));
            }

            // When the filter matches nothing, the grid stays empty after the reset.
            if (btns.Count > 0)
                RangerBoutons(GridSpeciaux, btns, 3);
        }

        /// <summary>
        /// Places the buttons in a grid of nbParLigne equal star columns and as many rows as
        /// needed. A Grid parent receives the definitions and buttons directly; any other parent is
        /// cast to GroupBox and gets a new Grid as its content.
        /// </summary>
        private void RangerBoutons(object parent, List<Button> buttons, int nbParLigne = 3, bool orientationHorizontale = true)
        {
            int i = 0;
            // Example: 7 buttons at 3 per row give 2 complete rows, 1 leftover button and so 3
            // rows.
            int nbLignesCompletes = buttons.Count / nbParLigne;
            int nbboutonsSurLigneIncomplete = buttons.Count % nbParLigne;

            List<ColumnDefinition> cols = new List<ColumnDefinition>();
            for (int j = 0; j < nbParLigne; j++)
            {
                cols.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            }

            List<RowDefinition> rows = new List<RowDefinition>();

            int nbRows = nbLignesCompletes + (nbboutonsSurLigneIncomplete > 0 ? 1 : 0);
            for (int j = 0; j < nbRows; j++)
            {
                rows.Add(new RowDefinition());
            }

            if (orientationHorizontale)
            {
                foreach (Button button in buttons)
                {
                    // Row-major order: with 3 per row, the fifth button (i = 4) lands in column 1,
                    // row 1.
                    Grid.SetColumn(button, i % nbParLigne);
                    Grid.SetRow(button, i / nbParLigne);
                    i++;
                }
            }
            else
            {
                i = 0;
                foreach (Button button in buttons)
                {
                    int j = i / nbLignesCompletes;
                    if (nbboutonsSurLigneIncomplete > 1)
                    {
                        if (i <= (nbLignesCompletes + 1) * nbboutonsSurLigneIncomplete)
                            j = i / (nbLignesCompletes + 1);
                        else
                            j = (i - nbboutonsSurLigneIncomplete - 1) / (nbLignesCompletes);
                    }

                    Grid.SetColumn(button, j);
                    Grid.SetRow(button, i / nbParLigne);
                    i++;
                }
            }

            // Definitions are appended to those already on the grid, which is why GridSpeciaux is
            // reset before each rebuild.
            if (parent.GetType() == typeof(Grid))
            {
                foreach (ColumnDefinition cd in cols)
                {
                    ((Grid)parent).ColumnDefinitions.Add(cd);
                }

                foreach (RowDefinition rd in rows)
                {
                    ((Grid)parent).RowDefinitions.Add(rd);
                }

                foreach (Button button in buttons)
                {
                    ((Grid)parent).Children.Add(button);
                }
            }
            else
            {
                ((GroupBox)parent).Content = new Grid();

                cols.ForEach(x => ((Grid)((GroupBox)parent).Content).ColumnDefinitions.Add(x));
                rows.ForEach(x => ((Grid)((GroupBox)parent).Content).RowDefinitions.Add(x));
                buttons.ForEach(x => ((Grid)((GroupBox)parent).Content).Children.Add(x));
            }
        }

        /// <summary>
        /// Builds a card button with text on the left (title, ligne1, ligne2) and a picture on the
        /// right. New content turns it orange and puts a certificate icon before the title. The
        /// runtime type of dataContext picks the picture, right-column width and click handler.
        /// Fournisseur or Industriel gets a logo or truck icon and opens the supplier page. Any
        /// other object is cast to VueSpeciaux and opens the document.
        /// </summary>
        private Button GenererButton(string titre, string ligne1, string ligne2, bool contientNouveau, object dataContext)
        {
            // The non-new colour is the blue RGB(13, 155, 255), used for the border, icons and
            // highlighted text.
            Brush couleur = contientNouveau ? Brushes.Orange : new SolidColorBrush(Color.FromRgb(13, 155, 255));

            ImageAwesome imgNouveau = null;

            if (contientNouveau)
            {
                imgNouveau = new ImageAwesome()
                {
                    Width = 25,
                    Height = 25,
                    Margin = new Thickness(0, 5, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = couleur,
                    Icon = FontAwesomeIcon.Certificate
                };
            }

            Image imageFourn = null;
            int widthPj = 150;
            // ObjectContext.GetObjectType maps an Entity Framework proxy type to its entity type,
            // so proxied suppliers still match the type test.
            if (ObjectContext.GetObjectType(dataContext.GetType()) == typeof(Fournisseur) || ObjectContext.GetObjectType(dataContext.GetType()) == typeof(Industriel))
            {
                if (_imagesFournisseurs.Keys.Any(x => x.FournisseurId == ((FournisseurAbstrait) dataContext).FournisseurId && x.TypeImage == ETypeImage.Logo))
                {
                    // SingleOrDefault throws when two logo records share the supplier id, so at
                    // most one logo per supplier is expected.
                    KeyValuePair<FournisseurImage, bool> fourn = _imagesFournisseurs.SingleOrDefault(x => x.Key.FournisseurId == ((FournisseurAbstrait) dataContext).FournisseurId && x.Key.TypeImage == ETypeImage.Logo);
                    if (fourn.Key != null)
                    {
                        imageFourn = new Image()
                        {
                            Height = 100,
                            Margin = new Thickness(5),
                            VerticalAlignment = VerticalAlignment.Stretch,
                            HorizontalAlignment = HorizontalAlignment.Center
                        };


                        try
                        {
                            // A true flag loads the local PNG; a false flag loads the remote
                            // NomFichier, so images still being downloaded are shown from the
                            // network.
                            imageFourn.Source = new BitmapImage(fourn.Value ? new Uri(ObtenirCheminLocal(fourn.Key)) : new Uri(fourn.Key.NomFichier));
                        }
                        catch (NotSupportedException ex)
                        {
                            //on marque l'image comme à retélécharger et on utilise celle en ligne
                            _imagesFournisseurs.Remove(fourn.Key);
                            // Remove then Add keeps the same key with its flag set to false, so
                            // later rebuilds of this card load the remote URI instead of the local
                            // file.
                            _imagesFournisseurs.Add(fourn.Key, false);
                            imageFourn.Source = new BitmapImage(new Uri(fourn.Key.NomFichier));
                            Console.WriteLine(ex);
                        }
                        catch (Exception ex)
                        {
                            // Other failures are only logged; the Image is still placed in the
                            // card, without a Source.
                            Globals.Logger.LogError("Erreur génération bouton Image " + fourn.Key.NomFichier, new ContexteLog(Globals.CurrentUser), ex);
                        }

                        // Column 1 is the fixed-width right column defined further down.
                        Grid.SetColumn(imageFourn, 1);
                    }
                }
            }

            ImageAwesome image = null;
            // The icon is used when a supplier has no logo record, and always for documents.
            if (imageFourn == null)
            {
                image = new ImageAwesome()
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = couleur,
                    Margin = new Thickness(5)
                };
                Grid.SetColumn(image, 1);

                if (ObjectContext.GetObjectType(dataContext.GetType()) == typeof(Fournisseur) || ObjectContext.GetObjectType(dataContext.GetType()) == typeof(Industriel))
                {
                    image.Icon = FontAwesomeIcon.Truck;
                    // The right column is widthPj + 10 wide: 160 pixels for suppliers, 85 for
                    // documents.
                    widthPj = 150;
                }
                else
                {
                    widthPj = 75;
                    // Videos get the YouTube icon; otherwise the text after the last dot decides,
                    // compared case-sensitively with "pdf", and anything else gets the Excel icon.
                    if (((VueSpeciaux) dataContext).Video)
                        image.Icon = FontAwesomeIcon.Youtube;
                    else if (((VueSpeciaux) dataContext).Nom.Split('.').Last().Equals("pdf"))
                        image.Icon = FontAwesomeIcon.FilePdfOutline;
                    else
                        image.Icon = FontAwesomeIcon.FileExcelOutline;
                }

                // Both the icon and the logo are 100 pixels high, so supplier cards keep a steady
                // height.
                image.Height = 100;
            }

            TextBlock tbTitre = new TextBlock()
            {
                FontSize = 20,
                TextWrapping = TextWrapping.WrapWithOverflow,
                Foreground = Brushes.Black,
                Text = titre,
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid gridNewStar = null;
            // The title moves into a two-column grid after a 30-pixel certificate icon only for
            // new content.
            if (imgNouveau != null)
            {
                gridNewStar = new Grid()
                {
                    Margin = new Thickness(0),
                };
                gridNewStar.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = new GridLength(30)
                });

                gridNewStar.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
                Grid.SetColumn(imgNouveau, 0);
                Grid.SetColumn(tbTitre, 1);
                gridNewStar.Children.Add(imgNouveau);
                gridNewStar.Children.Add(tbTitre);
            }

            TextBlock tb1 = new TextBlock()
            {
                TextWrapping = TextWrapping.WrapWithOverflow,
                Foreground = Brushes.Black,
                FontWeight = FontWeights.Light,
                Text = ligne1
            };
            // On new content, the first text line takes the orange highlight too.
            if (contientNouveau)
                tb1.Foreground = couleur;

            TextBlock tb2 = new TextBlock()
            {
                TextWrapping = TextWrapping.WrapWithOverflow,
                Foreground = Brushes.Black,
                Opacity = 0.5,
                Text = ligne2,
            };

            StackPanel sp = new StackPanel()
            {
                Orientation = Orientation.Vertical
            };

            // gridNewStar is non-null exactly when contientNouveau is true, because imgNouveau is
            // built under the same test.
            if (contientNouveau)
                sp.Children.Add(gridNewStar);
            else
                sp.Children.Add(tbTitre);
            sp.Children.Add(tb1);
            sp.Children.Add(tb2);

            Grid.SetColumn(sp, 0);


            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(widthPj + 10)
            });

            grid.Children.Add(sp);
            // At this point exactly one of imageFourn and image is non-null.
            grid.Children.Add(imageFourn ?? (UIElement)image);

            Button btn = new Button()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,

                Background = Brushes.White,
                BorderThickness = new Thickness(5, 0, 0, 0),
                BorderBrush = couleur,
                Margin = new Thickness(20, 10, 20, 10),
                Padding = new Thickness(10, 0, 0, 5),
                Height = Double.NaN,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                DataContext = dataContext
            };
            // Same type test as above, so supplier cards open the supplier page and every other
            // card opens a document.
            if (ObjectContext.GetObjectType(dataContext.GetType()) == typeof(Fournisseur) || ObjectContext.GetObjectType(dataContext.GetType()) == typeof(Industriel))
                btn.Click += BtnFournisseur_OnClick;
            else
                btn.Click += BtnOuvrirDocument_OnClick;
            btn.Content = grid;

            return btn;
        }

        /// <summary>
        /// Joins the distinct non-blank sections in sorted order with ", ". Example: "B", "A", "A"
        /// give "A, B"; no sections give "".
        /// </summary>
        private static string ObtenirSectionsPourString(List<VueSpeciaux> speciauxDuFourn)
        {
            string sections = "";
            speciauxDuFourn.Where(x => !string.IsNullOrWhiteSpace(x.Section)).OrderBy(x => x.Section).Select(x => x.Section).Distinct().OrderBy(x => x).ToList().ForEach(x => sections += x + ", ");
            // Removes the trailing ", " left by the last item; skipped when the string is empty,
            // so Remove never gets a negative index.
            if (sections.Length > 0)
                sections = sections.Remove(sections.Length - 2);
            return sections;
        }

        private static List<string> ObtenirSections(List<VueSpeciaux> speciauxDuFourn)
        {
            // The leading empty section collects documents whose Section is empty; documents
            // with a null or whitespace-only Section are shown in it as well on the
            // supplier page.
            List<string> sections = new List<string>() { "" };

            // Sorted distinct non-blank sections follow the leading "", so the unsectioned group
            // box is always shown first.
            speciauxDuFourn.Where(x => !string.IsNullOrWhiteSpace(x.Section)).OrderBy(x => x.Section).Select(x => x.Section).Distinct().OrderBy(x => x).ToList().ForEach(x => sections.Add(x));

            return sections;
        }

        private void BtnFournisseur_OnClick(object sender, RoutedEventArgs e)
        {
            // Only supplier cards get this handler, and their DataContext is the supplier set in
            // GenererButton.
            OuvrirPageFournisseur((FournisseurAbstrait)((Button)sender).DataContext);
        }

        /// <summary>
        /// Replaces the main grid with one vertical stack: return button, logo and title, banner,
        /// then one group box per section holding that supplier's document cards.
        /// </summary>
        public void OuvrirPageFournisseur(FournisseurAbstrait fournisseur)
        {
            ReinitialiserGridSpeciaux();
            // The search box is hidden while a supplier page is shown; GenererListFourn makes it
            // visible again.
            Recherche.Visibility = Visibility.Collapsed;

            StackPanel sp = new StackPanel()
            {
                Orientation = Orientation.Vertical
            };
            Button btn = new Button()
            {
                Content = "Retour",
                Margin = new Thickness(20, 10, 20, 0),
                Padding = new Thickness(0, 0, 0, 10),
                Width = 150,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // Retour rebuilds the supplier list from _listSpeciaux, so an active search filter
            // still applies.
            btn.Click += BtnRetour_OnClick;
            sp.Children.Add(btn);

            StackPanel spLogoTitre = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };

            // Unlike the cards, the page reads the logo from disk only; a logo not yet downloaded
            // is logged as missing and the title shows alone.
            KeyValuePair<FournisseurImage, bool> imageFourn = _imagesFournisseurs.SingleOrDefault(x => x.Key.FournisseurId == fournisseur.FournisseurId && x.Key.TypeImage == ETypeImage.Logo);
            if (imageFourn.Key != null)
            {
                string cheminImage = ObtenirCheminLocal(imageFourn.Key);
                if (File.Exists(cheminImage))
                {
                    Image image = new Image
                    {
                        MaxWidth = 250,
                        Margin = new Thickness(0, 0, 20, 0)
                    };
                    try
                    {
                        image.Source = new BitmapImage(new Uri(cheminImage));
                    }
                    catch (COMException ex)
                    {
                        Globals.LoggerErreur("Logo : " + cheminImage + " endommagé");
                        Console.WriteLine(ex);
                    }
                    catch (Exception ex)
                    {
                        Globals.LoggerErreur("Logo : " + cheminImage + " erreur inconnue");
                        Console.WriteLine(ex);
                    }

                    spLogoTitre.Children.Add(image);
                }
                else
                    Globals.LoggerErreur("Logo : " + cheminImage + " non trouvé");
            }

            TextBlock tbTitre = new TextBlock()
            {
                Text = "Liste des documents spéciaux pour " + fournisseur.RaisonSociale,
                FontSize = 30,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.WrapWithOverflow,
                Foreground = Brushes.Black
            };
            spLogoTitre.Children.Add(tbTitre);
            sp.Children.Add(spLogoTitre);

            // The banner follows the same disk-only pattern and sits below the title, at most 1000
            // pixels wide.
            imageFourn = _imagesFournisseurs.SingleOrDefault(x => x.Key.FournisseurId == fournisseur.FournisseurId && x.Key.TypeImage == ETypeImage.Banniere);
            if (imageFourn.Key != null)
            {
                string cheminImage = ObtenirCheminLocal(imageFourn.Key);
                if (File.Exists(cheminImage))
                {
                    Image image = new Image
                    {
                        MaxWidth = 1000
                    };
                    try
                    {
                        image.Source = new BitmapImage(new Uri(cheminImage));
                    }
                    catch (COMException ex)
                    {
                        Globals.LoggerErreur("Bannière : " + cheminImage + " endommagé");
                        Console.WriteLine(ex);
                    }
                    catch (Exception ex)
                    {
                        Globals.LoggerErreur("Bannière : " + cheminImage + " erreur inconnue");
                        Console.WriteLine(ex);
                    }

                    sp.Children.Add(image);
                }
                else
                    Globals.LoggerErreur("Bannière : " + cheminImage + " non trouvé");
            }

            // Uses _listSpeciaux, so only documents matching the current search appear.
            List<VueSpeciaux> speciauxDuFourn = _listSpeciaux.Where(doc => doc.FournisseurId.Equals(fournisseur.FournisseurId)).ToList();
            foreach (string section in ObtenirSections(speciauxDuFourn))
            {
                List<Button> btns = new List<Button>();
                // Blank or null sections map to "", which matches the leading entry of
                // ObtenirSections.
                foreach (VueSpeciaux specialite in speciauxDuFourn.Where(x => (string.IsNullOrWhiteSpace(x.Section) ? "" : x.Section) == section))
                {
                    // Document cards get empty second and third lines; the VueSpeciaux DataContext
                    // routes their click to BtnOuvrirDocument_OnClick.
                    btns.Add(GenererButton(specialite.Nom, "", "", specialite.EstNouveau, specialite));
                }

                GroupBox gb = new GroupBox();
                // A section box turns orange with white header text when any of its documents is
                // new.
                if (speciauxDuFourn.Where(x => (string.IsNullOrWhiteSpace(x.Section) ? "" : x.Section) == section).Any(x => x.EstNouveau))
                {
                    gb.BorderBrush = Brushes.Orange;
                    gb.Background = Brushes.Orange;
                    gb.Foreground = Brushes.White;
                }

                gb.Header = section;
                // Sections with no documents, such as the leading "" when every document has a
                // section, add no group box.
                if (btns.Count > 0)
                {
                    RangerBoutons(gb, btns, 3);
                    sp.Children.Add(gb);
                }
            }

            // The page is a single child, so the cleared grid needs no row or column definitions.
            GridSpeciaux.Children.Add(sp);
        }

        private void ReinitialiserGridSpeciaux()
        {
            // Row and column definitions are cleared, so each rebuild of the main grid starts
            // from an empty layout.
            GridSpeciaux.RowDefinitions.Clear();
            GridSpeciaux.ColumnDefinitions.Clear();
            GridSpeciaux.Children.Clear();
        }

        private void BtnRetour_OnClick(object sender, RoutedEventArgs e)
        {
            GenererListFourn();
        }

        private void BtnOuvrirDocument_OnClick(object sender, RoutedEventArgs e)
        {
            VueSpeciaux vueSpeciaux = (VueSpeciaux)((Button)sender).DataContext;
            // Process.Start opens the video link or the document path built from the global URL
            // with the system's default handler; the counter is bumped only after that call
            // returns.
            Process.Start(vueSpeciaux.Video ? vueSpeciaux.LienVideo : vueSpeciaux.ObtenirChemin(Globals.ParametrageGlobal.UrlSpeciaux));
            try
            {
                // Editors' openings are not counted; a failing counter call is only written to the
                // console and never blocks the user.
                if (!Globals.CurrentUser.EstEditeur)
                {
                    Globals.Api.IncrementerCompteurSpeciaux(vueSpeciaux.SpeciauxId);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
        }

        string ObtenirCheminLocal(FournisseurImage imageFournisseur)
        {
            // Example: a logo of supplier 12 is saved as "Logo_12.png" in the temporary images
            // folder; every type uses the .png name.
            return Path.Combine(Globals.ParametresStandard.CheminTemporaireImages, imageFournisseur.TypeImage + "_" + imageFournisseur.FournisseurId + ".png");
        }

        /// <summary>
        /// Runs on the worker thread. It downloads each image marked false, one after another, with
        /// a single WebClient. Each success sets the flag to true through the dispatcher. Failures
        /// are logged and leave the flag false. Cards already on screen are not refreshed; only
        /// later rebuilds use the downloaded files.
        /// </summary>
        private void TelechargerImages(object sender, DoWorkEventArgs e)
        {
            using (WebClient client = new WebClient())
            {
                // The list of keys to fetch is copied on the UI thread, so the loop never
                // enumerates the dictionary itself; entries set to false after this copy are not
                // fetched by this run.
                foreach (FournisseurImage image in Dispatcher.Invoke(() => new List<FournisseurImage>(_imagesFournisseurs.Where(x => !x.Value).Select(x => x.Key))))
                {
                    try
                    {
                        client.DownloadFile(new Uri(image.NomFichier), ObtenirCheminLocal(image));
                        // The flag is set only after DownloadFile returns, so a true value always
                        // follows a completed write.
                        Dispatcher.Invoke(() => _imagesFournisseurs[image] = true);
                    }
                    catch (Exception ex)
                    {
                        Globals.Logger.LogError("Erreur Telechargement Image " + image.NomFichier, new ContexteLog(Globals.CurrentUser), ex);
                    }
                }
            }
        }

        #endregion //Méthodes

        #region Attributs

        /// <summary>
        /// Current list shown by the page; the search replaces it with a filtered copy.
        /// </summary>
        private List<VueSpeciaux> _listSpeciaux;
        /// <summary>
        /// Full name-sorted list from the constructor, the source every search filters from.
        /// </summary>
        private readonly List<VueSpeciaux> _listSpeciauxDeBase;
        private readonly BackgroundWorker _backgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Maps each supplier image record to whether its local file can be used instead of the
        /// remote URI.
        /// </summary>
        private readonly Dictionary<FournisseurImage, bool> _imagesFournisseurs;
        #endregion // Attributs

        #region Evenements

        /// <summary>
        /// Runs on every text change and rebuilds the supplier buttons; empty text matches every
        /// document, since Contains("") is true.
        /// </summary>
        private void Recherche_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            string recherche = ((TextBox) sender).Text.ToLowerInvariant();
            // Matching is case-insensitive on section, supplier name or document name. A null
            // Nom, or a Fournisseur not castable to FournisseurMinimum, makes this
            // filter throw.
            _listSpeciaux = _listSpeciauxDeBase.Where(x => (x.Section ?? "").ToLowerInvariant().Contains(recherche) ||
                                                           ((FournisseurMinimum) x.Fournisseur).RaisonSociale.ToLowerInvariant().Contains(recherche)
                                                           || x.Nom.ToLowerInvariant().Contains(recherche)).ToList();
            GenererListFourn();
        }
        #endregion // Evenements
    }
}
