/*
 * Shows and edits user settings: the option to bypass the cache, saved to the application settings
 * at each change, and the chrono mode, kept only in Globals. Also displays the API base URL and
 * version string, zips the log folder and mails it to the support address, and hands the support
 * button off to VELTAVIKDebug.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using IxneRo.Helpers;
using IxneRo.Interface;
using IxneRo.Loggers;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDyn4.Properties;

namespace MercuDyn4.Pages.Utilisateur
{
    /// <summary>
    /// Logique d'interaction pour ParametresPage.xaml
    /// </summary>
    public partial class ParametresPage
    {
        public ParametresPage(string buttonName) : base(buttonName)
        {
            InitializeComponent();
            ChkNePasUtiliserCache.IsChecked = Settings.Default.NePasUtiliserCache;
            ChkModeChono.IsChecked = Globals.ModeChrono;

            var versionV2 = Outils.ChaineVersion(true);

            LblUrl.Content = Parametres.BaseUrl;
            LblVersion.Content = versionV2;
        }

        public void envoyerLog_click(object sender, RoutedEventArgs e)
        {
            var startLogPath = Globals.ParametresStandard.CheminTemporaireLogs;
            // The archive name embeds the establishment code; for example, CodeAF 123 gives
            // LogsAF123.zip in the application's temporary folder.
            var destZipFilePath = Path.Combine(Globals.ParametresStandard.CheminTemporaireApp,
                "LogsAF" + Globals.EtablissementChoisi.CodeAF + ".zip");

            try
            {
                using (new WaitCursor())
                {
                    // ZipFile.CreateFromDirectory throws if the destination file exists, so any
                    // archive left by an earlier send is deleted first.
                    if (File.Exists(destZipFilePath))
                    {
                        File.Delete(destZipFilePath);
                    }

                    ZipFile.CreateFromDirectory(startLogPath, destZipFilePath);

                    EnvoiDeMail.EnvoiMailAvecPieceJointe(EnvoiDeMail.AdresseSupport,
                        "Log du client AF" + Globals.EtablissementChoisi.CodeAF.ToString()
                        + " " + Globals.EtablissementChoisi.RaisonSociale
                        ,
                        "LOGIN : " + ((IUtilisateurIdentity)Globals.CurrentUser).UserName
                        + "<br/>Le client a envoyé ses logs le " + DateTime.Now.ToString(), destZipFilePath);

                    MessageBox.Show("L'envoi de vos logs a réussi.");
                }
            }
            catch (Exception sendLogError)
            {
                Console.WriteLine(sendLogError);
                Globals.Logger.LogError("Erreur lors de l'envoi des logs", new ContexteLog(Globals.CurrentUser), sendLogError);
                MessageBox.Show("Une erreur est survenue. Redémarrez le logiciel et rééssayez.");
            }
        }


        private void BtnSupport_Click(object sender, RoutedEventArgs e)
        {
            VELTAVIKDebug.StartTeamViewer();
        }

        private void nePasUtiliserCache_Checked(object sender, RoutedEventArgs e)
        {
            // Save writes the value at once, so the choice persists beyond the current run.
            Settings.Default.NePasUtiliserCache = true;
            Settings.Default.Save();
        }

        private void ChkNePasUtiliserCache_Unchecked(object sender, RoutedEventArgs e)
        {
            Settings.Default.NePasUtiliserCache = false;
            Settings.Default.Save();
        }

        private void ChkModeChono_Unchecked(object sender, RoutedEventArgs e)
        {
            // The chrono mode is changed only in memory; unlike the cache option, it is not
            // written to Settings.
            Globals.ModeChrono = false;
        }

        private void ChkModeChono_Checked(object sender, RoutedEventArgs e)
        {
            Globals.ModeChrono = true;
        }
    }
}
