/*
 * Flat list row for a supplier, filled in the constructor from the abstract supplier model with
 * counts and sorted rates.
 */
using MercuDynDonnees.Modeles.Fournisseurs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MercuDynDonnees.Vues.Fournisseur
{
    public class VueFournisseurListe
    {
        public int FournisseurId { get; set; }
        public string RaisonSociale { get; set; }
        public bool ASpeciaux { get; set; }
        public decimal FrancoPort { get; set; }
        public int NbDepots { 
            get; set; }
        public bool Actif {
            get; set;
        }

        public List<decimal> Taux { get; set; }

        public VueFournisseurListe(Modeles.Fournisseurs.FournisseurAbstrait f)
        {
            RaisonSociale = f.RaisonSociale;
            // Only a supplier of type "Fournisseur" is cast to read ASpeciaux; any other type
            // leaves it false.
            if(f.TypeFournisseur == "Fournisseur")
            {
                ASpeciaux = ((Modeles.Fournisseurs.Fournisseur)f).ASpeciaux;
            }
            FournisseurId = f.FournisseurId;
            FrancoPort = f.FrancoPort;
            // Rates are sorted by TauxId so that their order in the list is stable.
            Taux = f.Taux.OrderBy(x => x.TauxId).Select(x => x.Taux).ToList();
            NbDepots = f.DepotFournisseurs.Count();
            Actif = f.Actif;
        }
    }
}
