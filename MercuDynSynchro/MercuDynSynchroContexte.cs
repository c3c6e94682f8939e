using MercuDynDonnees;

namespace MercuDyn_Synchro
{
    /// <summary>
    /// Contexte de la base locale du client (mode déconnecté) : le modèle de MercuDynContexte, sur la
    /// base nommée par la chaîne de connexion donnée (ConnexionLocale chez le client).
    /// </summary>
    public class MercuDynSynchroContexte : MercuDynContexte
    {
        /// <summary>Nom de la chaîne de connexion de la base locale.</summary>
        public const string NomConnexionLocale = "ConnexionLocale";

        /// <summary>Pour les outils de migration d'Entity Framework (ConfigurationSynchroDb) : la base locale.</summary>
        public MercuDynSynchroContexte()
            : this(NomConnexionLocale, false) { }

        /// <summary>
        /// Ouvre la base locale ; avec <paramref name="effacerBaseDeSuite"/>, la base existante est
        /// supprimée tout de suite, et l'initialiseur enregistré la recrée au premier accès, vide,
        /// prête à recevoir le script de synchronisation du serveur.
        /// </summary>
        public MercuDynSynchroContexte(string nomOuChaineConnexion, bool effacerBaseDeSuite)
            : base(nomOuChaineConnexion)
        {
            if (effacerBaseDeSuite && Database.Exists())
            {
                Database.Delete();
            }
        }

        /// <summary>La base locale est celle du mode déconnecté.</summary>
        public override bool EstDeconnecte => true;
    }
}
