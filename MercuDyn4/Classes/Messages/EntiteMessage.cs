
namespace MercuDyn4.Classes.Messages
{
    /// <summary>
    /// Message simple generique pour les modeles de donnees
    /// </summary>
    public class EntiteMessage<TEntite>
    {
        /// <summary>
        /// Source du message
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Entite transportee par le message
        /// </summary>
        public TEntite Entite { get; private set; }

        /// <summary>
        /// Type du message
        /// </summary>
        public EntityMessageType MessageType { get; private set; }

        /// <summary>
        /// Constructeur avec le type comme parametre
        /// </summary>
        public EntiteMessage(TEntite entity, EntityMessageType messageType, string source)
        {
            // Entite and MessageType are set only here and stay fixed afterwards, while Source
            // stays writable. Values are stored as given, with no null check.
            Entite = entity;
            MessageType = messageType;
            Source = source;
        }
    }
}
