/*
 * Data contract for a best-bidder optimisation request: the order lines to process, the
 * establishment they concern, and the ids of suppliers to leave out.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MercuDynDonnees.Vues.Commande;

namespace MercuDynDonnees.Vues.Envoi
{
    [DataContract]
    public class VueOptimisationMieuxdisant
    {
        [DataMember]
        public List<VueLigneCommande> Lignes { get; set; }
        [DataMember]
        public int EtablissementId { get; set; }
        [DataMember]
        public List<int> IdFournisseursExclus { get; set; }
    }
}
