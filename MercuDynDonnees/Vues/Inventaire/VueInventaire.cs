using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Vues.Inventaire
{
    /// <summary>
    /// The inventory of one establishment as the client edits it and sends it back to be saved
    /// (Modeles.Inventaire.Inventaire is built from it, line by line).
    /// </summary>
    [DebuggerDisplay("{Id} Etab:{EtablissementId} {RaisonSocialeEtab} {Lignes.Count} lignes")]
    public class VueInventaire
    {
        public VueInventaire()
        {
            Lignes = new ObservableCollection<VueInventaireLigne>();
        }

        /// <summary>
        /// A new, unsaved inventory (no Id) for the establishment.
        /// </summary>
        public VueInventaire(int etablissementId) : this()
        {
            EtablissementId = etablissementId;
        }

        /// <summary>
        /// A new, unsaved inventory for the establishment, with its name.
        /// </summary>
        public VueInventaire(Etablissement etablissement) : this(etablissement.EtablissementId)
        {
            RaisonSocialeEtab = etablissement.RaisonSociale;
        }

        /// <summary>
        /// The stored inventory, its lines in Indice order.
        /// </summary>
        public VueInventaire(Modeles.Inventaire.Inventaire inventaire) : this(inventaire.EtablissementId)
        {
            Id = inventaire.Id;
            Modifie = inventaire.UpdatedAt;
            RaisonSocialeEtab = inventaire.Etablissement?.RaisonSociale;
            foreach (var ligne in inventaire.Lignes.OrderBy(x => x.Indice))
            {
                Lignes.Add(new VueInventaireLigne(ligne));
            }
        }

        /// <summary> Id de l'inventaire enregistré, null tant qu'il ne l'est pas </summary>
        public string Id { get; set; }

        public int EtablissementId { get; set; }

        /// <summary> Raison sociale de l'établissement (nom des exports) </summary>
        public string RaisonSocialeEtab { get; set; }

        /// <summary> Date de la dernière modification </summary>
        public DateTimeOffset? Modifie { get; set; }

        /// <summary> Regroupement par zone de stockage plutôt que par famille </summary>
        public bool TrierParZoneStockage { get; set; }

        public ObservableCollection<VueInventaireLigne> Lignes { get; set; }

        /// <summary>
        /// Adds a line for the product at the end of the inventory and returns it. The price stays
        /// null when not given, to be determined later.
        /// </summary>
        public VueInventaireLigne AjouterProduit(string produitId, string designation, decimal quantite, int familleId, decimal? prixAchat = null)
        {
            var ligne = new VueInventaireLigne(produitId, quantite, Lignes.Count + 1)
            {
                Designation = designation,
                FamilleId = familleId,
                PrixAchat = prixAchat
            };
            Lignes.Add(ligne);
            return ligne;
        }
    }
}
