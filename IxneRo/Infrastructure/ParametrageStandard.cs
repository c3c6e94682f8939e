/*
 * Reads settings from the application config and provides per-application temporary folders under
 * the system temp directory, creating each folder when it is first read. It also deletes files
 * there that have not been accessed for seven days.
 */
using System.IO;
using System;
using System.Configuration;
using System.Diagnostics;

namespace IxneRo.Infrastructure
{

    public class ParametrageStandard
    {
        string _nomApp;
        public ParametrageStandard(string nomApp)
        {
            _nomApp = nomApp;
        }

        public static string CheminLogsEnConfig
        {
            get
            {
                return ConfigurationManager.AppSettings["LogPath"];
            }
        }

        /// <summary>
        /// Both flags are read once, when the type is first used. A missing key converts to false,
        /// and FullDebug is also on whenever a debugger is attached.
        /// </summary>
        public static bool IsMiniProfilerEnabled = System.Convert.ToBoolean(ConfigurationManager.AppSettings["MiniProfilerEnabled"]);
        public static bool IsFullDebug = System.Convert.ToBoolean(ConfigurationManager.AppSettings["FullDebug"]) || Debugger.IsAttached;    

        public virtual string CheminTemporaireApp
        {
            get
            {
                var lpath = System.IO.Path.GetTempPath();
                // For example, the app name "Vente" gives the temp path plus "Vente". The
                // Documents, Logs and Images properties all build on this folder, and each read
                // checks for the folder and creates it if missing.
                lpath = Path.Combine(lpath, _nomApp);

                if (!Directory.Exists(lpath))
                {
                    Directory.CreateDirectory(lpath);
                }
                return lpath;
            }
        }
    
        public string CheminTemporaireDocuments
        {
            get
            {
                var cheminFinal = Path.Combine(CheminTemporaireApp, "Documents");
                if (!Directory.Exists(cheminFinal))
                {
                    Directory.CreateDirectory(cheminFinal);
                }
                return cheminFinal;
            }
        }

        public string CheminTemporaireLogs
        {
            get
            {
                var cheminFinal = Path.Combine(CheminTemporaireApp, "Logs");
                if (!Directory.Exists(cheminFinal))
                {
                    Directory.CreateDirectory(cheminFinal);
                }
                return cheminFinal;
            }
        }

        public string CheminTemporaireImages
        {
            get
            {
                var cheminFinal = Path.Combine(CheminTemporaireApp, "Images");
                if (!Directory.Exists(cheminFinal))
                {
                    Directory.CreateDirectory(cheminFinal);
                }
                return cheminFinal;
            }
        }

        /// <summary>
        /// Only the Documents folder and the app folder itself are scanned. Directory.GetFiles
        /// lists top-level files only, so the Logs and Images folders are never cleaned.
        /// </summary>
        public void NettoyerDossiers()
        {
            NettoyerDossier(CheminTemporaireDocuments);
            NettoyerDossier(CheminTemporaireApp);
        }

        void NettoyerDossier(string cheminTemporaireDocuments)
        {
            foreach (var file in Directory.GetFiles(cheminTemporaireDocuments))
            {
                FileInfo fi = new FileInfo(file);
                // A file last accessed eight days ago is deleted, while one accessed six days ago
                // is kept.
                if (fi.LastAccessTime < DateTime.Now.AddDays(-7))
                    fi.Delete();
            }
        }


    }
}
