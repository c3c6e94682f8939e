using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using IxneRo;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Commande;

namespace MercuDyn4.Controles.Produits
{
    /// <summary>
    /// Dialog on a product without choosing a supplier:
    ///   * <see cref="PreparePourOuvrir"/>: a product of the price list. A hors-marché or local
    ///     product can be edited (designation, unit, VAT rate, ranges); when the caller allows it,
    ///     the product is added to the order without a supplier.
    ///   * <see cref="PreparePourCreerProduit"/>: a new hors-marché or local product, which the
    ///     caller creates from <see cref="Produit"/> when <see cref="ProduitACreer"/>.
    /// It closes with true after Enregistrer, Créer or an addition, with false otherwise.
    /// </summary>
    public partial class DetailProduitSansFournisseur : MercudynUserControl
    {
        private readonly bool _estProduitMarche;
        private readonly VueCommandeDetaillee _commande;
        private readonly bool _ajoutAutorise;
        private bool _estCreation;
        private string _designation;
        private string _uc;
        private string _tauxTVA;
        private string _erreur;
        private Famille _familleChoisie;

        /// <param name="estProduitMarche">True for a market product, which is read only.</param>
        /// <param name="commande">The order the product may be added to, null when none.</param>
        /// <param name="ajoutPossible">Whether the product may be added to that order.</param>
        public DetailProduitSansFournisseur(bool estProduitMarche, VueCommandeDetaillee commande, bool ajoutPossible)
        {
            _estProduitMarche = estProduitMarche;
            _commande = commande;
            _ajoutAutorise = ajoutPossible;
            InitializeComponent();
        }

        #region Propriétés

        /// <summary>
        /// The product shown, or the product to create; after Enregistrer or Créer it holds the
        /// values typed.
        /// </summary>
        public ProduitMinimum Produit { get; private set; }

        /// <summary>
        /// True when Enregistrer changed the designation, unit or VAT rate of the product.
        /// </summary>
        public bool AEteModifie { get; private set; }

        /// <summary>
        /// True when Créer was used in creation mode.
        /// </summary>
        public bool ProduitACreer { get; private set; }

        public bool AAjouteDansCommande { get; private set; }

        /// <summary>
        /// The ranges chosen for the product; at opening, those it already belongs to.
        /// </summary>
        public List<Gamme> GammesSelectionnees { get; private set; } = new List<Gamme>();

        /// <summary>
        /// Ranges of the site, plus those the product already belongs to.
        /// </summary>
        public List<Gamme> Gammes { get; private set; } = new List<Gamme>();

        /// <summary>
        /// Families a product created from a range can be put in.
        /// </summary>
        public List<Famille> Familles { get; private set; }

        public Famille FamilleChoisie
        {
            get => _familleChoisie;
            set { if (Equals(value, _familleChoisie)) return; _familleChoisie = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// A product created from a range needs a family: the range's id is not one.
        /// </summary>
        public bool ChoixFamilleVisible => Familles != null;

        public bool EstModifiable => !_estProduitMarche || _estCreation;

        public bool EstLectureSeule => !EstModifiable;

        /// <summary>
        /// Sections and categories have no unit nor VAT rate.
        /// </summary>
        public bool EstUnProduit => Produit == null || Produit.Hierarchie == EHierarchieProduit.Produit;

        public bool AjoutPossibleDansCommande => _ajoutAutorise && _commande != null && !_estCreation;

        public string TexteBoutonSauver => _estCreation ? "Créer" : "Enregistrer";

        public string Designation
        {
            get => _designation;
            set { if (value == _designation) return; _designation = value; OnPropertyChanged(); }
        }

        public string UC
        {
            get => _uc;
            set { if (value == _uc) return; _uc = value; OnPropertyChanged(); }
        }

        public string TauxTVA
        {
            get => _tauxTVA;
            set { if (value == _tauxTVA) return; _tauxTVA = value; OnPropertyChanged(); }
        }

        public string Erreur
        {
            get => _erreur;
            set { if (value == _erreur) return; _erreur = value; OnPropertyChanged(); }
        }

        #endregion

        #region Préparation

        /// <summary>
        /// The fields are copies of the product, so closing with Fermer leaves it untouched. The
        /// dialog shows a product the same way from a family or from a range.
        /// </summary>
        public void PreparePourOuvrir(ProduitMinimum produit, bool estProduitClient, bool estGamme)
        {
            Produit = produit;
            Titre = estProduitClient ? "Produit hors marché" : produit.EstProduitLocal ? "Produit local" : "Produit";
            Designation = produit.Designation;
            UC = produit.UC;
            TauxTVA = produit.TauxTVA.ToString("0.##");
            if (EstModifiable)
                ChargerGammes(Globals.Api.ObtenirGammesDuProduit(produit.Id).Select(x => x.Id).ToList());
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// From a family, the product goes in it. From a range (<paramref name="estGamme"/>), the
        /// id is the range's: a family is chosen in the dialog and the range is ticked.
        /// </summary>
        public void PreparePourCreerProduit(int familleId, bool estGamme, EHierarchieProduit hierarchie)
        {
            _estCreation = true;
            Produit = new ProduitMinimum { FamilleId = estGamme ? 0 : familleId, Hierarchie = hierarchie };
            Titre = "Nouveau produit";
            TauxTVA = MercuDynDonnees.Modeles.Infrastructure.Constantes.TauxTVAParDefaut.ToString("0.##");
            if (estGamme)
                Familles = Globals.Api.ObtenirFamillesPourEtab(Globals.EtablissementChoisi.EtablissementId);
            ChargerGammes(estGamme ? new List<int> { familleId } : new List<int>());
            OnPropertyChanged(string.Empty);
        }

        private void ChargerGammes(List<int> idsCoches)
        {
            var gammesSite = Globals.Api.ObtenirFamillesEtGammesPourEtab(Globals.EtablissementChoisi.EtablissementId)
                .Where(x => x.EstGamme)
                .Select(x => new Gamme { Id = x.Id, Nom = x.Nom, Indice = x.Indice });
            var gammesProduit = _estCreation ? new List<Gamme>() : Globals.Api.ObtenirGammesDuProduit(Produit.Id);
            Gammes = gammesSite.Concat(gammesProduit)
                .GroupBy(x => x.Id).Select(x => x.First())
                .OrderBy(x => x.Indice).ToList();
            OnPropertyChanged(nameof(Gammes));

            GammesSelectionnees = Gammes.Where(x => idsCoches.Contains(x.Id)).ToList();
            foreach (var gamme in GammesSelectionnees.ToList())
                LstGammes.SelectedItems.Add(gamme);
        }

        #endregion

        #region Commandes

        private void LstGammes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GammesSelectionnees = LstGammes.SelectedItems.Cast<Gamme>().ToList();
        }

        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = EstModifiable && !string.IsNullOrWhiteSpace(Designation) && (!ChoixFamilleVisible || FamilleChoisie != null);
        }

        private void Sauver(object sender, ExecutedRoutedEventArgs e)
        {
            if (!AppliquerSaisie())
                return;
            ProduitACreer = _estCreation;
            if (!DialogSession.IsEnded)
                DialogSession.Close(true);
        }

        private void PeutAjouterDansCommande(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = AjoutPossibleDansCommande;
        }

        /// <summary>
        /// The values typed are kept first (the caller saves them), then the product is added to
        /// the order without a supplier and without a quantity, as when rows are ticked on the
        /// price list.
        /// </summary>
        private void AjouterDansCommande(object sender, ExecutedRoutedEventArgs e)
        {
            if (EstModifiable && !AppliquerSaisie())
                return;
            AAjouteDansCommande = Outils.AjouterProduitSansFournisseurACommande(Produit, 0, _commande, GetHashCode().ToString());
            if (!DialogSession.IsEnded)
                DialogSession.Close(true);
        }

        #endregion

        /// <summary>
        /// Writes the fields typed into the product and tells whether they changed it. An empty
        /// VAT rate counts as 0; text that is not a number leaves the product untouched and says so.
        /// </summary>
        private bool AppliquerSaisie()
        {
            var tauxTVA = decimal.Zero;
            if (!string.IsNullOrWhiteSpace(TauxTVA) && !TauxTVA.EssayerConvertir(out tauxTVA))
            {
                Erreur = "Le taux de TVA doit être un nombre.";
                return false;
            }

            Erreur = null;
            AEteModifie = Produit.Designation != Designation || Produit.UC != UC || Produit.TauxTVA != tauxTVA;
            Produit.Designation = Designation;
            Produit.UC = UC;
            Produit.TauxTVA = tauxTVA;
            if (FamilleChoisie != null)
                Produit.FamilleId = FamilleChoisie.FamilleId;
            return true;
        }
    }
}
