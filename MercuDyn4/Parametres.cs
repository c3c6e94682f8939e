using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using MercuDyn4.Classes;
using Newtonsoft.Json;

namespace MercuDyn4
{
    /// <summary>
    /// The user's preferences, kept from one run to the next in a JSON file of the user's profile
    /// (%APPDATA%\Mercudyn4\Parametres.json). They are read once, when the class is first used, and
    /// written by Sauver(). The server address is not a preference: it comes from the appSettings of
    /// the program's configuration file.
    /// </summary>
    public static class Parametres
    {
        /// <summary>
        /// appSettings key of the web API's base address.
        /// </summary>
        public const string CleBaseUrl = "BaseUrl";

        /// <summary>
        /// The values written to the file.
        /// </summary>
        private sealed class Valeurs
        {
            public string DernierLogin { get; set; }
            public string MotDePasseEnregistre { get; set; }
            public DateTime? DateDerniereSynchro { get; set; }
            public int DernierIdEtablissement { get; set; }
            public bool NePlusAfficherChoixEtab { get; set; }
            public double Largeur { get; set; } = Constantes.LargeurFenetre;
            public double Hauteur { get; set; } = Constantes.HauteurFenetre;
            public bool EstMaximise { get; set; }
            public int TabControlFiltreCommandeID { get; set; }
            public int RadioPeriodeID { get; set; }
            public int ChoixRangementID { get; set; }
            public string LayoutGLC { get; set; }
            public Dictionary<int, double> LargeursDesignations { get; set; } = new Dictionary<int, double>();
            public string MessageEmailBDC { get; set; }
            public bool SelectionnerTva { get; set; }
            public string ImprimerTitreCommande { get; set; }
        }

        private static Valeurs _valeurs = new Valeurs();

        static Parametres()
        {
            CheminFichier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Mercudyn4", "Parametres.json");
            Charger();
        }

        /// <summary>
        /// The file the preferences are read from and written to.
        /// </summary>
        public static string CheminFichier { get; set; }

        /// <summary>
        /// Reads the preferences from CheminFichier. A missing file gives the defaults.
        /// </summary>
        public static void Charger()
        {
            var valeurs = new Valeurs();
            if (File.Exists(CheminFichier))
                valeurs = JsonConvert.DeserializeObject<Valeurs>(File.ReadAllText(CheminFichier)) ?? new Valeurs();

            valeurs.LargeursDesignations ??= new Dictionary<int, double>();
            _valeurs = valeurs;
        }

        /// <summary>
        /// Writes the preferences to CheminFichier.
        /// </summary>
        public static void Sauver()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CheminFichier));
            File.WriteAllText(CheminFichier, JsonConvert.SerializeObject(_valeurs, Formatting.Indented));
        }

        #region Serveur

        /// <summary>
        /// For this run only: the server is reached over http rather than https (set by the
        /// connectivity test when the secure address does not answer).
        /// </summary>
        public static bool RemoveHTTPS { get; set; }

        /// <summary>
        /// The web API's base address, read from appSettings at each use (the connectivity panel
        /// lets the user edit the configuration file and reload it), turned to http when
        /// RemoveHTTPS is set. Empty when the key is missing.
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                var url = ConfigurationManager.AppSettings[CleBaseUrl] ?? string.Empty;
                if (RemoveHTTPS && url.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                    url = "http:" + url.Substring("https:".Length);
                return url;
            }
        }

        #endregion

        #region Connexion

        public static string DernierLogin
        {
            get => _valeurs.DernierLogin;
            set => _valeurs.DernierLogin = value;
        }

        /// <summary>
        /// The remembered password, encrypted with LocalPasswordReversible; empty when none.
        /// </summary>
        public static string MotDePasseEnregistre
        {
            get => _valeurs.MotDePasseEnregistre;
            set => _valeurs.MotDePasseEnregistre = value;
        }

        #endregion

        #region Synchronisation

        /// <summary>
        /// When the local database was last filled from the server; null when there is none.
        /// </summary>
        public static DateTime? DateDerniereSynchro
        {
            get => _valeurs.DateDerniereSynchro;
            set => _valeurs.DateDerniereSynchro = value;
        }

        /// <summary>
        /// A local database was filled, so offline work is possible.
        /// </summary>
        public static bool AUneSynchroValide => DateDerniereSynchro.HasValue;

        public static string ChaineDateDerniereSynchro =>
            DateDerniereSynchro?.ToString("dd/MM/yyyy HH:mm") ?? "aucune";

        #endregion

        #region Etablissement

        public static int DernierIdEtablissement
        {
            get => _valeurs.DernierIdEtablissement;
            set => _valeurs.DernierIdEtablissement = value;
        }

        /// <summary>
        /// The last establishment is taken again at start-up without asking.
        /// </summary>
        public static bool NePlusAfficherChoixEtab
        {
            get => _valeurs.NePlusAfficherChoixEtab;
            set => _valeurs.NePlusAfficherChoixEtab = value;
        }

        #endregion

        #region Fenêtre et pages

        public static double Largeur
        {
            get => _valeurs.Largeur;
            set => _valeurs.Largeur = value;
        }

        public static double Hauteur
        {
            get => _valeurs.Hauteur;
            set => _valeurs.Hauteur = value;
        }

        public static bool EstMaximise
        {
            get => _valeurs.EstMaximise;
            set => _valeurs.EstMaximise = value;
        }

        public static int TabControlFiltreCommandeID
        {
            get => _valeurs.TabControlFiltreCommandeID;
            set => _valeurs.TabControlFiltreCommandeID = value;
        }

        public static int RadioPeriodeID
        {
            get => _valeurs.RadioPeriodeID;
            set => _valeurs.RadioPeriodeID = value;
        }

        public static int ChoixRangementID
        {
            get => _valeurs.ChoixRangementID;
            set => _valeurs.ChoixRangementID = value;
        }

        /// <summary>
        /// The layout of the order lines grid, as the grid saves it.
        /// </summary>
        public static string LayoutGLC
        {
            get => _valeurs.LayoutGLC;
            set => _valeurs.LayoutGLC = value;
        }

        /// <summary>
        /// Width of the designation column of the price list, per family Id.
        /// </summary>
        public static Dictionary<int, double> LargeursDesignations => _valeurs.LargeursDesignations;

        #endregion

        #region Impression

        public static string MessageEmailBDC
        {
            get => _valeurs.MessageEmailBDC;
            set => _valeurs.MessageEmailBDC = value;
        }

        public static bool SelectionnerTva
        {
            get => _valeurs.SelectionnerTva;
            set => _valeurs.SelectionnerTva = value;
        }

        /// <summary>
        /// "True" or "False", as the print dialog writes it.
        /// </summary>
        public static string ImprimerTitreCommande
        {
            get => _valeurs.ImprimerTitreCommande;
            set => _valeurs.ImprimerTitreCommande = value;
        }

        #endregion
    }
}
