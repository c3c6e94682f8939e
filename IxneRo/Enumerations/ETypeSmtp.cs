namespace IxneRo.Enumerations
{
    /// <summary>
    /// Serveur SMTP utilisé pour un envoi
    /// </summary>
    public enum ETypeSmtp
    {
        Office,
        Log,
        Principal,
        Secondaire,
        ServeurExterne,
        ServeurInterne,
        VELTAVIK
    }
}
