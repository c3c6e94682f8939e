using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm;
using IxneRo;
using MercuDyn4.Classes;
using MercuDyn4.Classes.Messages;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Mercuriale;

namespace MercuDyn4.Controles.Produits
{
    /// <summary>
    /// Dialog on one supplier offer (tarif) of a product, opened from a price cell of the price
    /// list:
    ///   * <see cref="PreparerPourOuvrirSimple"/>: a market offer, read only;
    ///   * <see cref="PreparerPourModifier"/>: the offer of a hors-marché or local product, which
    ///     can be edited;
    ///   * <see cref="PreparerPourAjouter"/>: a new offer for a hors-marché or local product.
    /// When the caller allows it, the product is added to the order with this supplier. The dialog
    /// closes with true after Enregistrer or an addition, with false otherwise; the caller saves
    /// <see cref="DetailTarif"/>.
    /// </summary>
    public partial class DetailProduit : MercudynUserControl
    {
        private readonly bool _estProduitMarche;
        private readonly VueCommandeDetaillee _commande;
        private readonly bool _ajoutAutorise;
        private ProduitMinimum _produit;
        private string _reference;
        private string _marque;
        private string _designationTarif;
        private string _pcb;
        private string _prixAchat;
        private string _quantite;
        private string _erreur;

        /// <param name="estProduitMarche">True for a market product, whose offers are read only.</param>
        /// <param name="commande">The order a line may be added to.</param>
        /// <param name="ajoutPossible">Whether the product may be added to that order.</param>
        public DetailProduit(bool estProduitMarche, VueCommandeDetaillee commande, bool ajoutPossible)
        {
            _estProduitMarche = estProduitMarche;
            _commande = commande;
            _ajoutAutorise = ajoutPossible;
            InitializeComponent();
        }

        #region Propriétés

        /// <summary>
        /// The offer shown; after Enregistrer or an addition it holds the values typed.
        /// </summary>
        public VueDetailOffre DetailTarif { get; private set; }

        /// <summary>
        /// True once a line was added to the order.
        /// </summary>
        public bool AAjouteDansCommande { get; private set; }

        public bool EstModifiable { get; private set; }

        public bool EstLectureSeule => !EstModifiable;

        /// <summary>
        /// An offer not saved yet (no tarif id) cannot be ordered.
        /// </summary>
        public bool AjoutPossibleDansCommande => _ajoutAutorise && _commande != null && !string.IsNullOrEmpty(DetailTarif?.TarifId);

        public bool AFicheTechnique => !string.IsNullOrEmpty(DetailTarif?.CheminWebFicheTechnique);

        public string DesignationProduit => _produit == null ? "" : $"{_produit.Designation} ({_produit.UC})";

        public string Reference
        {
            get => _reference;
            set { if (value == _reference) return; _reference = value; OnPropertyChanged(); }
        }

        public string Marque
        {
            get => _marque;
            set { if (value == _marque) return; _marque = value; OnPropertyChanged(); }
        }

        public string DesignationTarif
        {
            get => _designationTarif;
            set { if (value == _designationTarif) return; _designationTarif = value; OnPropertyChanged(); }
        }

        public string PCB
        {
            get => _pcb;
            set { if (value == _pcb) return; _pcb = value; OnPropertyChanged(); }
        }

        public string PrixAchat
        {
            get => _prixAchat;
            set { if (value == _prixAchat) return; _prixAchat = value; OnPropertyChanged(); }
        }

        public string Quantite
        {
            get => _quantite;
            set { if (value == _quantite) return; _quantite = value; OnPropertyChanged(); }
        }

        public string Erreur
        {
            get => _erreur;
            set { if (value == _erreur) return; _erreur = value; OnPropertyChanged(); }
        }

        #endregion

        #region Préparation

        public void PreparerPourOuvrirSimple(string tarifId, ProduitMinimum produit, int etablissementId)
        {
            Preparer(Globals.Api.ObtenirDetailOffre(tarifId, etablissementId), produit, false);
        }

        public void PreparerPourModifier(VueDetailOffre detailOffre, ProduitMinimum produit)
        {
            Preparer(detailOffre, produit, !_estProduitMarche);
        }

        public void PreparerPourAjouter(VueDetailOffre detailOffre, ProduitMinimum produit)
        {
            Preparer(detailOffre, produit, !_estProduitMarche);
            Titre = "Nouveau tarif";
        }

        /// <summary>
        /// The fields are copies of the offer, so closing with Fermer leaves it untouched. A zero
        /// PCB or price shows as an empty field.
        /// </summary>
        private void Preparer(VueDetailOffre detailOffre, ProduitMinimum produit, bool estModifiable)
        {
            DetailTarif = detailOffre;
            _produit = produit;
            EstModifiable = estModifiable;
            Titre = "Tarif";
            Reference = detailOffre.Reference;
            Marque = detailOffre.Marque;
            DesignationTarif = detailOffre.Designation;
            PCB = detailOffre.PCB == decimal.Zero ? "" : detailOffre.PCB.ToString("0.###");
            PrixAchat = detailOffre.PrixAchat == decimal.Zero ? "" : detailOffre.PrixAchat.PrixAffiche();
            // Every computed property depends on the offer, so they are all refreshed.
            OnPropertyChanged(string.Empty);
        }

        #endregion

        #region Commandes

        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = EstModifiable;
        }

        private void Sauver(object sender, ExecutedRoutedEventArgs e)
        {
            if (!AppliquerSaisie())
                return;
            if (!DialogSession.IsEnded)
                DialogSession.Close(true);
        }

        private void PeutAjouterDansCommande(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = AjoutPossibleDansCommande;
        }

        /// <summary>
        /// The values typed are kept first (the caller saves them), then a line of the product
        /// with this supplier, its tarif and price is added to the order, for the quantity typed
        /// (0 when empty). The supplier details of the order are then recomputed and the change is
        /// announced, so that the order ticket and an open order page follow.
        /// </summary>
        private void AjouterDansCommande(object sender, ExecutedRoutedEventArgs e)
        {
            if (EstModifiable && !AppliquerSaisie())
                return;
            if (!EssayerLireDecimal(Quantite, out var quantite))
            {
                Erreur = "La quantité n'est pas un nombre.";
                return;
            }

            var fournisseurs = Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId);
            var ligne = new VueLigneCommande(_produit, _commande.LignesCommande.ObtenirNouvelIndice())
            {
                FournisseurId = DetailTarif.FournisseurId,
                NomFournisseur = fournisseurs.FirstOrDefault(x => x.FournisseurId == DetailTarif.FournisseurId)?.RaisonSociale ?? DetailTarif.NomFournisseur,
                TarifId = DetailTarif.TarifId,
                // A market offer carries the user's price; a hors-marché or local offer is priced
                // as bought.
                PrixUnitaire = _estProduitMarche ? DetailTarif.PrixUnitaire : DetailTarif.PrixAchat,
                PCB = DetailTarif.PCB,
                Marque = DetailTarif.Marque,
                Reference = DetailTarif.Reference,
                DesignationFournisseur = string.IsNullOrWhiteSpace(DetailTarif.Designation) ? _produit.Designation : DetailTarif.Designation,
                QuantiteDemandee = quantite
            };
            ligne.MettreAjourValeursPCB();
            _commande.LignesCommande.Add(ligne);
            _commande.MiseAJour(fournisseurs);
            Messenger.Default.Send(new EntiteMessage<VueCommandeDetaillee>(_commande, EntityMessageType.Changed, GetHashCode().ToString()));

            AAjouteDansCommande = true;
            if (!DialogSession.IsEnded)
                DialogSession.Close(true);
        }

        private void BtnFicheTechnique_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(DetailTarif.CheminWebFicheTechnique);
        }

        #endregion

        /// <summary>
        /// Writes the fields typed into the offer. An empty PCB or price counts as 0; text that is
        /// not a number leaves the offer untouched and says so.
        /// </summary>
        private bool AppliquerSaisie()
        {
            if (!EssayerLireDecimal(PCB, out var pcb) || !EssayerLireDecimal(PrixAchat, out var prixAchat))
            {
                Erreur = "Le PCB et le prix d'achat doivent être des nombres.";
                return false;
            }

            Erreur = null;
            DetailTarif.Reference = Reference;
            DetailTarif.Marque = Marque;
            DetailTarif.Designation = DesignationTarif;
            DetailTarif.PCB = pcb;
            DetailTarif.PrixAchat = prixAchat;
            return true;
        }

        private static bool EssayerLireDecimal(string texte, out decimal valeur)
        {
            valeur = decimal.Zero;
            return string.IsNullOrWhiteSpace(texte) || texte.EssayerConvertir(out valeur);
        }
    }
}
