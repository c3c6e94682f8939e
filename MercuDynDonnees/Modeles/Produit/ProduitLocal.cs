using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;
using IxneRo.Interface;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Nutrition;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Produit
{
    using System.Runtime.Serialization;
    using MercuDynDonnees.Modeles.Utilisateur;

    /// <summary>
    /// Product owned by a user, sharing the Produits table with the other product types.
    /// </summary>
    public class ProduitLocal : ProduitAbstrait, IObjetUtilisateur
    {
        /// <summary>
        /// Constructeur sans paramètre
        /// </summary>
        [Obsolete("Uniquement pour WCF et EF)")]
        public ProduitLocal()
        {
        }

        /// <summary>
        /// Constructeur de base
        /// </summary>
        /// <param name="familleId">ID de la famille</param>
        public ProduitLocal(int familleId) : base(familleId)
        {
            
        }

        /// <summary>
        /// Hierarchy is set after the base constructor has set the family and the validity dates.
        /// </summary>
        public ProduitLocal(int familleId, EHierarchieProduit hierarchie): this(familleId)
        {
            this.Hierarchie = hierarchie;
        }
        /// <summary>
        /// CTOR surchargé
        /// </summary>
        /// <param name="familleId"></param>
        /// <param name="utilisateurId"></param>
        public ProduitLocal(int familleId, int utilisateurId, EHierarchieProduit hierarchie) : this(familleId, hierarchie)
        {
            this.UtilisateurId = utilisateurId;
        }

        #region IUtilisateurAssocie Members

        /// <summary>
        /// Identifiant du <see cref="Utilisateur.Utilisateur" />
        /// </summary>
        [Column("UtilisateurId")]
        [ForeignKey("Utilisateur")]
        [DataMember]
        public int UtilisateurId { get; set; }

        /// <summary>
        /// <see cref="Utilisateur.Utilisateur" /> associé
        /// </summary>
        [ForeignKey("UtilisateurId")]
        [IgnoreDataMember]
        [XmlIgnore]
        [JsonIgnore]
        public virtual Utilisateur Utilisateur { get; set; }

        #endregion

        #region Public Methods

        private static readonly object verrouId = new object();

        private static DateTimeOffset dernierHorodatageId = DateTimeOffset.MinValue;

        /// <summary>
        /// Permet de générer un Id à partir d'une famille, de DateTime, etc.
        /// </summary>
        /// <returns></returns>
        public override string GenererId()
        {
            // Id is "L-", a second-precision timestamp, "-", the family padded to two digits, then
            // Indice; e.g. family 7, Indice 3 gives "L-240101120000-073". Within this process, a call
            // in an already used second takes the next unused second.
            DateTimeOffset horodatage;
            lock (verrouId)
            {
                var maintenant = DateTimeOffset.Now;
                horodatage = new DateTimeOffset(maintenant.Ticks - (maintenant.Ticks % TimeSpan.TicksPerSecond), maintenant.Offset);
                if (horodatage <= dernierHorodatageId)
                {
                    horodatage = dernierHorodatageId.AddSeconds(1);
                }

                dernierHorodatageId = horodatage;
            }

            return "L-" + horodatage.ToString("yyMMddHHmmss") + "-" + FamilleId.ToString("00") + Indice.ToString();
        }


        /// <summary>
        /// Permet de remplir un template de requête d'insertion pour un type de produit
        /// </summary>
        /// <param name="baseQuery">Template de requête</param>
        /// <returns>La requête avec les paramètres du produit remplacés</returns>
        public override string RemplirSqlTemplateInsertion(string baseQuery)
        {
            // Adds the user id as @14 on top of the shared placeholders, then ends the statement
            // with a newline.
            return (base.RemplirSqlTemplateInsertion(baseQuery)
                        .RemplacerParametreEntier("@14", this.UtilisateurId)) +
                    System.Environment.NewLine;
        }

        #endregion
    }
}
