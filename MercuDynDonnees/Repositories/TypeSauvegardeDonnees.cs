namespace MercuDynDonnees.Repositories
{
    /// <summary>
    /// Normal is the default mode and the other two force the save.
    /// </summary>
    enum TypeSauvegardeDonnees
    {
        Normal,
        Immediate, // permet de ne pas sauver toutes les entités des tables tracké, a utiliser avec parcimonie, ce paramètre force le save. 
        HistorisationManuelle // /!\ utilisation a parcimonie, force la sauvegarde, après avoir désactivé toutes les entités tracker
    }
}
