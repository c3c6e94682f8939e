using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MercuDyn4.Classes.UI
{
    /// <summary>
    /// The troubleshooting panel of the login dialog (shown and hidden by a shortcut): where the
    /// program looks for its server, its configuration file and its logs, with the logs folder and
    /// the remote-support program a click away.
    /// </summary>
    public partial class VELTAVIKDepannage : UserControl
    {
        public VELTAVIKDepannage()
        {
            InitializeComponent();
        }

        private void SurChangementVisibilite(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible) return;

            TxtServeur.Text = "Serveur : " + Parametres.BaseUrl;
            TxtConfiguration.Text = "Configuration : " + Globals.CheminConfigurationBase;
            TxtJournaux.Text = "Journaux : " + Globals.ParametresStandard!.CheminTemporaireLogs;
        }

        private void OuvrirJournaux(object sender, RoutedEventArgs e)
        {
            Process.Start(Globals.ParametresStandard!.CheminTemporaireLogs);
        }

        private void LancerAssistance(object sender, RoutedEventArgs e)
        {
            VELTAVIKDebug.StartTeamViewer();
        }
    }
}
