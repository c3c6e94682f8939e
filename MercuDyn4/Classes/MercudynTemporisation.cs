using MercuDyn4.Pages.Mercuriale;

using System.Threading;

namespace MercuDyn4.Classes
{
    /// <summary>
    /// Class Mercudyn Temporisation permettant de temporiser les fonctions du logiciel
    /// </summary>
    public class MercudynTemporisation
    {
        private static MercudynTemporisation _instance;
        private static bool _estActive = true;

        // Variable de temporisation
        private static Thread _temporisation;



        /// <summary>
        /// Page de la mercuriale
        /// </summary>
        public static MercurialePage PageMercuriale { get; set; }

        /// <summary>
        /// Fonction lançant un thread des que l'utilisation de l'application s'arrête
        /// </summary>
        public static void Demarrer()
        {
            // Demarrer une noyelle temporisation
            _temporisation = new Thread(TemporiserFermeturePanier);
            _temporisation.Start();
        }

        /// <summary>
        /// Fonction de suspension de la temporisation
        /// </summary>
        public static void Suspendre()
        {
            // Abort ends the waiting thread rather than pausing it, so the next Demarrer starts a
            // full new delay.
            _temporisation.Abort();
        }

        public static MercudynTemporisation Instance
        {
            get { return _instance ?? (_instance = new MercudynTemporisation()); }

        }

        public static bool EstActive
        {
            get { return _estActive; }
            set
            {
                _estActive = value;
                if (!_estActive)
                {
                    // Demarrer must have run before EstActive is set to false, because
                    // _temporisation is only assigned there.
                    if (_temporisation.IsAlive)
                    {
                        _temporisation.Abort();
                    }
                }
            }
        }

        private MercudynTemporisation()
        { }

        /// <summary>
        /// Temporisation pour fermer le panier
        /// </summary>
        public static void TemporiserFermeturePanier()
        {
            // EstActive is read only once, before the wait. Turning it off afterwards relies on
            // the setter aborting the thread.
            if (EstActive)
            {
                // After 20000 ms (20 s), FermerPanier is called from this worker thread, not from
                // the UI thread.
                Thread.Sleep(20000);
                PageMercuriale.FermerPanier();
            }
            else
            {
                _temporisation.Abort();
            }
        }

    }
}
