/*
 * Records a product excluded for a supplier depot, with its required old reference and an optional
 * new one. It can also turn a list of such rows into SQL INSERT text.
 */
using MercuDynDonnees.Modeles.Produit;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.ComponentModel.DataAnnotations.Schema;
using MercuDynDonnees.Helpers;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    public class ProduitExclusPourDepot
    {
        public int Id { get; set; }

        [Required]
        public int DepotFournisseurId { get; set; }
        public virtual DepotFournisseur Depot { get; set; }
        [Required]
        public string ProduitId { get; set; }
        public virtual ProduitAbstrait Produit { get; set; }
        [Required]
        public int FournisseurId { get; set; }
        public Fournisseur Fournisseur { get; set; }
        [Required]
        public string AncienneReference { get; set; }
        public string NouvelleReference { get; set; }

        /// <summary>
        /// Builds one INSERT statement per row, each on its own line, with an explicit column list
        /// that includes Id; an empty list returns an empty string. ProduitId has its single quotes
        /// doubled, and a null ProduitId yields ''. The two references are formatted by ChaineSQL.
        /// </summary>
        public static string GenererRequetesInsertion(List<ProduitExclusPourDepot> exclus, int utilisateurId)
        {
            var builder = new StringBuilder();
            foreach (var p in exclus)
            {
                builder.AppendLine($"Insert into [ProduitExclusPourDepot] (Id,DepotFournisseurId,ProduitId,FournisseurId,AncienneReference,NouvelleReference) VALUES({p.Id},'{p.DepotFournisseurId}','{p.ProduitId?.Replace("'", "''")}',{p.FournisseurId},{p.AncienneReference.ChaineSQL()},{p.NouvelleReference.ChaineSQL()})");
            }
            return builder.ToString();
        }
    }
}
