using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using IxneRo.Interface;
using MercuDynDonnees.Modeles.Inventaire;

namespace MercuDynDonnees.Vues.Inventaire
{
    /// <summary>
    /// One line of an inventory as the client shows and edits it: a product, its counted quantity
    /// and its purchase price. A line without ProduitId is a grouping header (family or storage
    /// zone) that the inventory page inserts and strips again before saving.
    /// </summary>
    [DebuggerDisplay("{Indice} {ProduitId} {Designation} {Quantite} x {PrixAchat}")]
    public class VueInventaireLigne : IAvecIndice, INotifyPropertyChanged
    {
        private decimal _quantite;
        private decimal? _prixAchat;

        public VueInventaireLigne()
        {
        }

        /// <summary>
        /// A product line with no price yet: the price is looked up when the inventory is saved.
        /// </summary>
        public VueInventaireLigne(string produitId, decimal quantite, int indice)
        {
            ProduitId = produitId;
            Quantite = quantite;
            Indice = indice;
        }

        /// <summary>
        /// Copies a stored line; designation, unit and family come from its product when it is
        /// loaded.
        /// </summary>
        public VueInventaireLigne(InventaireLigne ligne)
        {
            ProduitId = ligne.ProduitId;
            Quantite = ligne.Quantite;
            PrixAchat = ligne.PrixAchat;
            Indice = ligne.Indice;
            if (ligne.Produit != null)
            {
                Designation = ligne.Produit.Designation;
                UC = ligne.Produit.UC;
                FamilleId = ligne.Produit.FamilleId;
            }
        }

        /// <summary> Produit inventorié, null pour une ligne d'en-tête </summary>
        public string ProduitId { get; set; }

        /// <summary> Désignation du produit, ou libellé de la famille / zone pour une en-tête </summary>
        public string Designation { get; set; }

        /// <summary> Unité de commande </summary>
        public string UC { get; set; }

        /// <summary> Famille du produit, 0 si inconnue </summary>
        public int FamilleId { get; set; }

        /// <summary> Quantité comptée </summary>
        public decimal Quantite
        {
            get { return _quantite; }
            set
            {
                _quantite = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Total));
            }
        }

        /// <summary> Prix d'achat unitaire, null tant qu'il n'a pas été déterminé </summary>
        public decimal? PrixAchat
        {
            get { return _prixAchat; }
            set
            {
                _prixAchat = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Total));
            }
        }

        /// <summary> Valeur de la ligne; une ligne sans prix vaut 0 </summary>
        public decimal Total => Quantite * PrixAchat.GetValueOrDefault();

        /// <summary> Position de la ligne dans l'inventaire, à partir de 1 </summary>
        public int Indice { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
