/*
 * Holds one supplier's share of an order, keyed by order Id plus supplier Id, with a line count, a
 * pre-tax total, a wished delivery date and optional purchase-order and validation text.
 * MettreNonUtilise zeroes the figures. GenererRequetesInsertion reads, without tracking, every
 * detail whose order belongs to one user and concatenates one filled INSERT per row. A row's
 * statement drops the optional columns whose values are null.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Commande
{
    [DebuggerDisplay("DetailFourn. {FournisseurId} {TotalHDT} €")]
    public class CommandeDetailFournisseur : ObjetSynchro, IDetailCommandeParFournisseur
    {
        /// <summary>
        /// Composite key, CommandeId first and FournisseurId second, so there is one row per
        /// supplier per order.
        /// </summary>
        [Key, Column(Order = 0)]
        public string CommandeId { get; set; }

        [Key, Column(Order = 1)]
        public int FournisseurId { get; set; }

        [DisplayName("Date de livraison souhaitée"), DisplayFormat(DataFormatString = "{0:dd/MM/yyyy}", ApplyFormatInEditMode = true)]
        public DateTime? DateLivraisonSouhaitee { get; set; }

        /// <summary>
        /// Gets or sets the nb lignes.
        /// </summary>
        /// <value>The nb lignes.</value>
        public int NbLignes { get; set; }

        /// <summary>
        /// Gets or sets the total.
        /// </summary>
        /// <value>The total.</value>
        [DisplayName("Total")]
        public decimal TotalHDT { get; set; }

        [StringLength(80)]
        public string BonDeCommande { get; set; }
        [StringLength(80)]
        public string Validation { get; set; }

        /// <summary>
        /// Zeroes count and total but keeps the row with its date and text fields.
        /// </summary>
        public void MettreNonUtilise()
        {
            NbLignes = 0;
            TotalHDT = 0;
        }

        [IgnoreDataMember, JsonIgnore, XmlIgnore]
        public virtual Commande Commande { get; set; }

        [IgnoreDataMember, JsonIgnore, XmlIgnore]
        public virtual FournisseurAbstrait Fournisseur { get; set; }


        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            // Preallocated capacity so large exports append without repeated growth.
            StringBuilder sb = new StringBuilder(500000);
            // The filter goes through the Commande navigation to select one user's rows;
            // AsNoTracking loads them for reading only.
            foreach (var d in contexte.CommandeDetailFournisseurs.AsNoTracking().Where(x =>
                x.Commande.UtilisateurId == utilisateurId))
            {
                sb.Append(d.RemplirSqlTemplateInsertion(sql));
            }

            return sb.ToString();
        }

        private string RemplirSqlTemplateInsertion(string baseQuery)
        {
            string requete = baseQuery;
            requete = requete.RemplacerParametreChaine("@0", this.CommandeId);
            requete = requete.RemplacerParametreEntier("@1", this.FournisseurId);
            requete = requete.RemplacerParametreDate("@2", this.DateLivraisonSouhaitee, false);
            requete = requete.RemplacerParametreEntier("@3", this.NbLignes);
            requete = requete.RemplacerParametreDecimal("@4", this.TotalHDT);
            // A null BonDeCommande removes both the column name and its placeholder, each with its
            // leading comma. The template must contain them in exactly that form and not as the
            // first entry of its lists.
            if (this.BonDeCommande == null)
            {
                requete = requete.Replace(@",@5", "");
                requete = requete.Replace(@",[BonDeCommande]", "");
            }
            else
            {
                requete = requete.RemplacerParametreChaine("@5", this.BonDeCommande);
            }

            // Validation and @6 are removed the same way, independently of the purchase-order
            // column.
            if (this.Validation == null)
            {
                requete = requete.Replace(@",[Validation]", "");
                  requete = requete.Replace(@",@6", "");
            }
            else
            {
                requete = requete.RemplacerParametreChaine("@6", this.Validation);
            }

            return requete + Environment.NewLine;

        }

    }
}
