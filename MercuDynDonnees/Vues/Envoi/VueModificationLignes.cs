/*
 * Carries the order lines and supplier-order details changed for one order, identified by
 * CommandeId.
 */
using System;
using System.Collections.Generic;
using MercuDynDonnees.Vues.Commande;
using Newtonsoft.Json;

namespace MercuDynDonnees.Vues.Envoi
{
    public class VueModificationLignes
    {
        public VueModificationLignes(string commandeId)
        {
            CommandeId = commandeId;
        }

        [Obsolete("pour WPF")]
        public VueModificationLignes()
        { }

        public string CommandeId { get; set; }
        public List<VueLigneCommande> LignesModifiees { get; set; }

        public List<VueCommandeFournisseur> DetailsModifies { get; set; }

        /// <summary>
        /// Excluded from JSON. True only when both lists are empty. Neither constructor creates the
        /// lists, so both must be assigned before this is read.
        /// </summary>
        [JsonIgnore]
        public bool AAucuneModification => LignesModifiees.Count == 0 && DetailsModifies.Count == 0;
    }
}
