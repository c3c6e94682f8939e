using System.Diagnostics;
using System.Runtime.Serialization;

namespace MercuDynDonnees.Vues.Commande
{
    /// <summary>
    /// An order reduced to its id and name, for short lists of the latest orders;
    /// <see cref="CommandePourListe"/> adds the dates, counts, totals and states.
    /// </summary>
    [DataContract]
    [DebuggerDisplay("{CommandeId} {Nom}")]
    public class CommandeMinimale
    {
        /// <summary>
        /// Id of the order (Commande.Id).
        /// </summary>
        [DataMember]
        public string CommandeId { get; set; }

        /// <summary>
        /// Name of the order.
        /// </summary>
        [DataMember]
        public string Nom { get; set; }
    }
}
