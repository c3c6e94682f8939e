/*
 * Dialog control that collects a new name and two duplication flags. Its Save command closes the
 * dialog session with a true result, and is enabled only when EstValide passes and a name is
 * entered.
 */
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Input;

namespace MercuDyn4.Controles.Commandes
{
	public partial class DuplicationCommandeControl : MercudynUserControl
	{
		[Required]
		[MaxLength(80)]
		public string NouveauNom { get; set; }

		public bool DupliquerQuantite { get; set; }

		public bool DupliquerPrix { get; set; }

		public DuplicationCommandeControl()
		{
			InitializeComponent();
		}

		public void Preparer(string titre)
		{
			Titre = "Duplication de " + titre;
		}

		private void Sauver(object sender, ExecutedRoutedEventArgs e)
		{
			// Checking IsEnded first keeps an already ended session from being closed a second
			// time.
			if (!base.DialogSession.IsEnded)
			{
				base.DialogSession.Close(true);
			}
		}

		private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
		{
			// An empty name blocks saving even when EstValide returns true.
			e.CanExecute = (EstValide() && !string.IsNullOrEmpty(NouveauNom));
		}
	}
}
