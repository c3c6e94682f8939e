using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Commande;

namespace MercuDyn4.ViewModels
{
    /// <summary>
    /// What the order ticket beside the price list shows of the current order (the basket or an
    /// open order): its name, its lines that are not deleted, in order, and its totals. The page
    /// builds a new one each time its order changes (MercurialePage.InitialiserTicketCommande).
    /// </summary>
    public class TicketCommandeViewModel : INotifyPropertyChanged
    {
        private TicketCommandeViewModel(VueCommandeDetaillee commande)
        {
            Commande = commande;
        }

        public static TicketCommandeViewModel Creer(VueCommandeDetaillee commande)
        {
            return new TicketCommandeViewModel(commande);
        }

        public VueCommandeDetaillee Commande { get; }

        public string NomCommande => Commande.NomCommande;

        public List<VueLigneCommande> Lignes => Commande.LignesCommande.Where(x => !x.EstSupprime).OrderBy(x => x.Indice).ToList();

        /// <summary>
        /// Lines that can be ordered over lines not deleted, e.g. "3 / 10".
        /// </summary>
        public string TexteNbLignes => Commande.TexteNbLignes;

        public string TotalAffiche => Commande.Total.PrixAfficheAvecSymbole();

        /// <summary>
        /// After a hors-marché or local product was edited, its lines take its new designation,
        /// unit and VAT rate. The supplier designation follows only where it was the product's
        /// own one; such lines are marked modified so that the stored designation follows too.
        /// </summary>
        public void MettreAjourDonneesProduit(ProduitMinimum produit)
        {
            foreach (var ligne in Commande.LignesCommande.Where(x => x.ProduitId == produit.Id))
            {
                if (string.IsNullOrWhiteSpace(ligne.DesignationFournisseur) || ligne.DesignationFournisseur == ligne.DesignationVELTAVIK)
                {
                    ligne.DesignationFournisseur = produit.Designation;
                    ligne.MarquerAModifier();
                }
                ligne.DesignationVELTAVIK = produit.Designation;
                ligne.UC = produit.UC;
                ligne.TauxTVA = produit.TauxTVA;
            }
            OnPropertyChanged(nameof(Lignes));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
