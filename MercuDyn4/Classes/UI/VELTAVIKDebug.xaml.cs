using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MercuDyn4.Classes.UI
{
    /// <summary>
    /// The debug panel of the login dialog and the main window (shown and hidden by a shortcut):
    /// version, server, user and mode of the session. Also starts the remote-support program.
    /// </summary>
    public partial class VELTAVIKDebug : UserControl
    {
        /// <summary>
        /// appSettings key of the remote-support program's path; without it the program is looked
        /// for in its usual install folders.
        /// </summary>
        public const string CleCheminTeamViewer = "CheminTeamViewer";

        public VELTAVIKDebug()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The values are read each time the panel is shown, so they follow the session.
        /// </summary>
        private void SurChangementVisibilite(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible) return;

            TxtVersion.Text = Outils.ChaineVersion(true);
            TxtServeur.Text = "Serveur : " + Parametres.BaseUrl;
            TxtUtilisateur.Text = "Utilisateur : " + (Globals.CurrentUser == null || Globals.CurrentUser.Id == -1
                ? "aucun"
                : Globals.CurrentUser.UserName);
            TxtMode.Text = Globals.ModeDeconnecte ? "Mode déconnecté" : "Mode connecté";
        }

        /// <summary>
        /// Starts TeamViewer, the remote-support program, when it is installed on this computer;
        /// otherwise says so. Nothing is downloaded.
        /// </summary>
        public static void StartTeamViewer()
        {
            var chemin = CheminTeamViewer();
            if (chemin == null)
            {
                Outils.OuvrirMessageBoxWindows(
                    "L'assistance à distance (TeamViewer) n'est pas installée sur ce poste. Contactez le support.",
                    "Assistance à distance", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Process.Start(chemin);
        }

        /// <summary>
        /// The configured path when it exists, else TeamViewer in the program folders; null when
        /// none is found.
        /// </summary>
        private static string CheminTeamViewer()
        {
            var configure = ConfigurationManager.AppSettings[CleCheminTeamViewer];
            var candidats = new[]
            {
                configure,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamViewer", "TeamViewer.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamViewer", "TeamViewer.exe")
            };
            return candidats.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));
        }
    }
}
