/*
 * Inventory header for one establishment, holding its lines and a total; the list starts empty so
 * lines can be added at once.
 */
using System;
using System.Collections.Generic;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDynDonnees.Modeles.Inventaire
{
    public class Inventaire : MyEntityData
    {
        public Inventaire()
        {
            Lignes = new List<InventaireLigne>();
        }

        public Inventaire(int etablissementId):this()
        {
            this.EtablissementId = etablissementId;
            // The id is the establishment id, a dash, then local time down to the second in
            // yyMMddHHmmss form.
            this.Id = EtablissementId + "-" + DateTimeOffset.Now.ToString("yyMMddHHmmss");
        }

        public decimal Total { get; set; }

        public virtual List<InventaireLigne> Lignes { get; set; }

        public virtual Etablissement Etablissement { get; set; }
        
        public int EtablissementId { get; set; }
    }
}
