namespace MercuDynDonnees.Modeles.Produit
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    using IxneRo;
    using IxneRo.Interface;

    using MercuDynDonnees.Helpers;
    using MercuDynDonnees.Modeles.Enums;
    using MercuDynDonnees.Modeles.Nutrition;
    using MercuDynDonnees.Modeles.Utilisateur;

    using Newtonsoft.Json;

    /// <summary>
    /// Product belonging to a client user.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ProduitClient : ProduitAbstrait, IObjetUtilisateur
    {
        /// <summary>
        /// Constructeur sans paramètre
        /// </summary>
        [Obsolete("Uniquement pour WCF et EF)")]
        public ProduitClient()
        {
        }

        public ProduitClient(int familleId, int utilisateurId, EHierarchieProduit hierarchie) : base(familleId)
        {
            this.UtilisateurId = utilisateurId;
            this.Hierarchie = hierarchie;
        }

        public ProduitClient(int familleId, int utilisateur, EHierarchieProduit hierarchie, string desig) : this(familleId, utilisateur, hierarchie)
        {
            this.Designation = desig;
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

        /// <summary>
        /// Permet de générer un Id à partir d'une famille, d'un utilisateur, d'un nombre d'interface (métier) etc.
        /// </summary>
        /// <returns></returns>
        public string GenererId(int utilisateurId, string suffixe)
        {
            // Appends the user id and a suffix to the base prefix, e.g. "240101120000-7-" with
            // user 5 and "A" gives "240101120000-7-5-A".
            return base.GenererId() + utilisateurId + "-" + suffixe;
        }

        /// <summary>
        /// Permet de remplir un template de requête d'insertion pour un type de produit
        /// </summary>
        /// <param name="baseQuery">Template de requête</param>
        /// <returns>La requête avec les paramètres du produit remplacés</returns>
        public override string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return (base.RemplirSqlTemplateInsertion(baseQuery)
                        .RemplacerParametreEntier("@14", this.UtilisateurId)) +
                    System.Environment.NewLine;
        }

        #endregion
    }
}
