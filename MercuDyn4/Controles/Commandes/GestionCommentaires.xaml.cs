/*
 * Lets the user enter or edit a free-text comment line of an order, with an optional reference,
 * packing, unit, price, VAT rate, quantity and supplier. All of these are bindable string
 * properties that raise change notifications. The caller first calls one of the two preparation
 * methods: for an edit, it copies an existing order line into the fields, and both methods then
 * pick the supplier from the given list. The decimal properties parse the entered text only when
 * they are read. Saving or cancelling ends the surrounding dialog session with true or false, and
 * saving is enabled only while the control reports itself valid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using IxneRo;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Vues.Commande;

namespace MercuDyn4.Controles.Commandes
{
    /// <summary>
    /// Modal de saisie/modification d'un commentaire de commande.
    ///   * Mode Ajouter     : <see cref="PreparerPourAjouter"/>
    ///   * Mode Modifier    : <see cref="PreparerPourModifier"/>
    /// </summary>
    public partial class GestionCommentaires : MercudynUserControl
    {
        #region attributs

        /// <summary>
        /// Numeric values are kept here as the text the user typed; only the *Decimal properties
        /// below parse them.
        /// </summary>
        private List<VueCommandeFournisseur> _listeFournisseurs;
        private string _commentaires;
        private VueCommandeFournisseur _fournisseur;
        private string _reference;
        private string _prix;
        private string _tva;
        private string _quantite;
        private string _PCB;
        private string _unite;

        #endregion

        #region Propriétés

        /// <summary>
        /// Every setter in this region returns early when the value is unchanged, so
        /// PropertyChanged is raised only on a real change. The Required attribute marks the
        /// comment text as mandatory for validation.
        /// </summary>
        [Required]
        public string Commentaires
        {
            get => _commentaires;
            set
            {
                if (value == _commentaires)
                    return;

                _commentaires = value;
                OnPropertyChanged("Commentaires");
            }
        }

        public string Reference
        {
            get => _reference;
            set
            {
                if (value == _reference)
                    return;

                _reference = value;
                OnPropertyChanged("Reference");
            }
        }

        public string PCB
        {
            get => _PCB;
            set
            {
                if (value == _PCB)
                    return;

                _PCB = value;
                OnPropertyChanged("PCB");
            }
        }

        public string Unite
        {
            get => _unite;
            set
            {
                if (value == _unite)
                    return;

                _unite = value;
                OnPropertyChanged("Unite");
            }
        }

        public string Prix
        {
            get => _prix;
            set
            {
                if (value == _prix)
                    return;

                _prix = value;
                OnPropertyChanged("Prix");
            }
        }

        public string TauxTVA
        {
            get => _tva;
            set
            {
                if (value == _tva)
                    return;

                _tva = value;
                OnPropertyChanged("TauxTVA");
            }
        }

        public string Quantite
        {
            get => _quantite;
            set
            {
                if (value == _quantite)
                    return;

                _quantite = value;
                OnPropertyChanged("Quantite");
            }
        }

        public VueCommandeFournisseur Fournisseur
        {
            get => _fournisseur;
            set
            {
                // Equals copes with null on either side and uses the type's own equality, so
                // selecting the same supplier again raises no notification.
                if (Equals(value, _fournisseur))
                    return;

                _fournisseur = value;
                OnPropertyChanged("Fournisseur");
            }
        }

        public List<VueCommandeFournisseur> ListeFournisseurs
        {
            get => _listeFournisseurs;
            set
            {
                if (Equals(value, _listeFournisseurs))
                    return;

                _listeFournisseurs = value;
                OnPropertyChanged("ListeFournisseurs");
            }
        }

        /// <summary>
        /// A null or empty PCB yields 0 instead of an error. Other text goes through
        /// NormaliserSepDecimal and then Convert.ToDecimal, which throws FormatException if the
        /// result is not a number.
        /// </summary>
        public decimal PCBDecimal
        {
            get
            {
                if (!string.IsNullOrEmpty(PCB))
                    return Convert.ToDecimal(PCB.NormaliserSepDecimal());

                return 0m;
            }
        }

        public decimal PrixDecimal
        {
            get
            {
                if (!string.IsNullOrEmpty(Prix))
                    return Convert.ToDecimal(Prix.NormaliserSepDecimal());

                return 0m;
            }
        }

        public decimal TauxTVADecimal
        {
            get
            {
                if (!string.IsNullOrEmpty(TauxTVA))
                    return Convert.ToDecimal(TauxTVA.NormaliserSepDecimal());

                return 0m;
            }
        }

        public decimal QuantiteDecimal
        {
            get
            {
                if (!string.IsNullOrEmpty(Quantite))
                    return Convert.ToDecimal(Quantite.NormaliserSepDecimal());

                return 0m;
            }
        }

        #endregion

        #region constructeur

        public GestionCommentaires()
        {
            InitializeComponent();
        }

        #endregion

        #region commandes

        /// <summary>
        /// Closes the dialog with false. The IsEnded check keeps it from closing a session that has
        /// already ended.
        /// </summary>
        private void btnAnnuler_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DialogSession.IsEnded == false)
                DialogSession.Close(false);
        }

        #endregion


        /// <summary>
        /// Only the title and the supplier list are set here. Passing null to Initialiser makes it
        /// select the first supplier.
        /// </summary>
        public void PreparerPourAjouter(List<VueCommandeFournisseur> fournisseurs)
        {
            Titre = "Ajout d'un commentaire";
            Initialiser(null, fournisseurs);
        }

        public void PreparerPourModifier(VueLigneCommande ligne,
            List<VueCommandeFournisseur> fournisseurs)
        {
            Commentaires = ligne.Designation;
            Reference = ligne.Reference;
            PCB = ligne.PCBTexte;
            Unite = ligne.UC;
            // A zero price or VAT rate is shown as an empty field instead of a formatted zero. For
            // example, PrixUnitaire 0 gives Prix "", which PrixDecimal turns back into 0m.
            Prix = ligne.PrixUnitaire == decimal.Zero ? "" : TarifHelper.PrixAffiche(ligne.PrixUnitaire);
            TauxTVA = ligne.TauxTVA == decimal.Zero ? "" : TarifHelper.PrixAffiche(ligne.TauxTVA);
            Quantite = ligne.QuantiteDemandeeSiNon0;
            Titre = "Modification du commentaire";

            Initialiser(ligne.FournisseurId, fournisseurs);
        }

        void Initialiser(int? fournisseurId, List<VueCommandeFournisseur> fournisseurs)
        {
            ListeFournisseurs = fournisseurs;

            // With an id, the matching supplier is selected, or null if none matches. Without an
            // id, First() takes the first entry and throws InvalidOperationException when the list
            // is empty. A null list makes either branch throw.
            if (fournisseurId != null)
                Fournisseur = ListeFournisseurs.FirstOrDefault(x => x.FournisseurId == fournisseurId);
            else
                Fournisseur = ListeFournisseurs.First();
        }

        /// <summary>
        /// Closes the dialog with true, so the caller can read the entered values from the
        /// properties. When triggered through the routed command, this runs only while PeutSauver
        /// allows it.
        /// </summary>
        private void Sauver(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (DialogSession.IsEnded == false)
                DialogSession.Close(true);
        }
        /// <summary>
        /// WPF's command system calls this to enable or disable saving, so the save command stays
        /// disabled while EstValide returns false.
        /// </summary>
        private void PeutSauver(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = EstValide();
        }
    }
}
