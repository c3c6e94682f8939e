using System.Windows.Controls;
using MercuDyn4.ViewModels;
using MercuDynDonnees.Modeles.Produit;

namespace MercuDyn4.Views
{
    /// <summary>
    /// The order ticket beside the price list. Its DataContext is the
    /// <see cref="TicketCommandeViewModel"/> the page sets for its current order.
    /// </summary>
    public partial class TicketCommandeView : UserControl
    {
        public TicketCommandeView()
        {
            InitializeComponent();
        }

        public void MettreAjourDonneesProduit(ProduitMinimum produit)
        {
            (DataContext as TicketCommandeViewModel)?.MettreAjourDonneesProduit(produit);
        }
    }
}
