using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Vues
{
    /// <summary>
    /// Les changements faits dans la base locale depuis la dernière synchronisation, à envoyer au
    /// serveur (DomaineSynchro.ObtenirElementsASynchroniser, RestAccess.EnvoyerSynchro) ou à appliquer
    /// sur une base (DomaineSynchro.AppliquerElementsASynchroniser).
    /// </summary>
    public class ASynchroniser
    {
        public List<Tarif> Tarifs { get; set; } = new List<Tarif>();

        public List<ProduitClient> ProduitsClient { get; set; } = new List<ProduitClient>();

        public List<Modeles.Commande.Commande> Commandes { get; set; } = new List<Modeles.Commande.Commande>();

        public List<UtilisateurSelection> Selections { get; set; } = new List<UtilisateurSelection>();

        /// <summary>Nombre d'éléments à envoyer, toutes sortes confondues.</summary>
        [XmlIgnore]
        public int Compte => Tarifs.Count + ProduitsClient.Count + Commandes.Count + Selections.Count;

        /// <summary>
        /// Les éléments en XML (l'entrée synchro.xml du zip envoyé au serveur), dans un flux laissé
        /// ouvert, positionné à sa fin.
        /// </summary>
        public MemoryStream SerializeToMemoryStream()
        {
            var flux = new MemoryStream();
            new XmlSerializer(typeof(ASynchroniser)).Serialize(flux, this);
            return flux;
        }
    }
}
