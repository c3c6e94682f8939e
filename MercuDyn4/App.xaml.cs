/*
 * Configures the process before any window opens. It reads the -U and -P arguments, loads the
 * settings, starts the logger on the log folder and marks no user as connected. It also detects
 * another running instance, sets up the object mapping and routes unhandled UI exceptions to a
 * message plus a log entry.
 */
using System.Diagnostics;
using System.Windows;
using AutoMapper;
using IxneRo.Loggers;
using MercuDyn4.Classes;
using MercuDyn4.Fenetres;
using MercuDynDonnees.Infrastructure;
using MercuDynDonnees.Vues.Utilisateur;

namespace MercuDyn4
{
    /// <summary>
    /// Démarrage : arguments, préférences, journal, utilisateur non connecté, puis la fenêtre principale,
    /// qui ouvre elle-même la connexion.
    /// </summary>
    public partial class App : Application
    {
        public static bool EstClickOnce => System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // -U login -P mot de passe
            for (int i = 0; i + 1 < e.Args.Length; i++)
            {
                // The loop condition guarantees that each flag has a value after it, and ++i skips
                // that value so it is never read as a flag. With "-U a -P b", Arguments gets "-U"
                // = a and "-P" = b. A trailing flag with no value is ignored, and a repeated flag
                // keeps its last value.
                if (e.Args[i] == "-U" || e.Args[i] == "-P")
                    Globals.Arguments[e.Args[i]] = e.Args[++i];
            }

            Parametres.Charger();
            Globals.Logger = LoggerTools.InitialiserLogs(Globals.ParametresStandard.CheminTemporaireLogs);
            Globals.CurrentUser = new IdentiteMercudynNull();
            var processus = Process.GetCurrentProcess();
            // The list of processes includes this one, so more than one means another instance
            // with the same process name is running.
            Globals.MultiInstance = Process.GetProcessesByName(processus.ProcessName).Length > 1;
            Mapper.Initialize(cfg => cfg.AddProfile<MappingProfile>());

            DispatcherUnhandledException += (s, args) =>
            {
                Outils.AfficherEtLoggerErreur(args.Exception, "Une erreur inattendue s'est produite.", "Erreur");
                // Marking the exception handled keeps the application running after the message is
                // shown.
                args.Handled = true;
            };

            new FenetrePrincipale().Show();
        }

        /// <summary>
        /// L'utilisateur connecté devient l'utilisateur courant ; avec un seul établissement, c'est celui-ci.
        /// </summary>
        public static void ChangerUser(UtilisateurIdentiteMercudyn utilisateur)
        {
            Globals.CurrentUser = utilisateur;
            // A user without UtilisateurMercudyn, or with zero or several establishments, leaves
            // EtablissementChoisi unchanged.
            var etablissements = utilisateur.UtilisateurMercudyn?.Etablissements;
            if (etablissements != null && etablissements.Count == 1)
                Globals.EtablissementChoisi = etablissements[0];
        }

        public static void CleanShutDown()
        {
            Current.Shutdown();
        }
    }
}
