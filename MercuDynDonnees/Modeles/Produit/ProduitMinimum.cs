namespace MercuDynDonnees.Modeles.Produit
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    using Dapper.Contrib.Extensions;

    using MercuDynDonnees.Helpers;
    using MercuDynDonnees.Modeles.Enums;
    using MercuDynDonnees.Modeles.Infrastructure;

    using Newtonsoft.Json;

    /// <summary>
    /// The fields every product has, columns of the Produits table (key, sync columns and deletion
    /// flag come from <see cref="MyEntityData"/>). <see cref="ProduitAbstrait"/> derives from it;
    /// on its own it carries one mercuriale line or what the client edits of a product.
    /// </summary>
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{Id} {Designation} {UC} {TypeProduit}")]
    public class ProduitMinimum : MyEntityData, IProduitIdFamilleId
    {
        #region Constructors and Destructors

        /// <summary>
        /// A new product is active.
        /// </summary>
        public ProduitMinimum()
        {
            this.Actif = true;
        }

        /// <summary>
        /// Reads a product from one line of a mercuriale (see <see cref="MercurialeHelper"/> for
        /// the positions). The type is the one the line carries: empty unless the mercuriale was
        /// built for a selection.
        /// </summary>
        /// <param name="ligneMercuriale">Line of VueMercuriale.LigneProduits</param>
        /// <param name="familleId">Family of the product, -1 when not known</param>
        public ProduitMinimum(List<string> ligneMercuriale, int familleId) : this()
        {
            this.Id = ligneMercuriale.ObtenirProduitId();
            this.Hierarchie = ligneMercuriale.ObtenirHierarchieProduit();
            this.UC = ligneMercuriale.ObtenirUC();
            this.Designation = ligneMercuriale.ObtenirDesignation();
            this.TypeProduit = ligneMercuriale.ObtenirType();
            this.FamilleId = familleId;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Famille du produit
        /// </summary>
        [DataMember]
        public int FamilleId { get; set; }

        /// <summary>
        /// Un produit inactif n'apparaît plus dans les mercuriales
        /// </summary>
        [DataMember]
        public bool Actif { get; set; }

        /// <summary>
        /// Niveau : catégorie, sous-catégorie ou produit
        /// </summary>
        [DataMember]
        public EHierarchieProduit Hierarchie { get; set; }

        /// <summary>
        /// Désignation du produit
        /// </summary>
        [DataMember]
        public string Designation { get; set; }

        /// <summary>
        /// Unité de commande
        /// </summary>
        [DataMember]
        public string UC { get; set; }

        /// <summary>
        /// Taux de TVA en pourcentage
        /// </summary>
        [DataMember]
        public decimal TauxTVA { get; set; }

        /// <summary>
        /// Grammage du produit
        /// </summary>
        [DataMember]
        public decimal Grammage { get; set; }

        #endregion

        #region Propriétés complémentaires non persistentes

        /// <summary>
        /// Type du produit ("Produit", "ProduitClient", "ProduitLocal"), as a mercuriale line or
        /// the service gives it; <see cref="ProduitAbstrait"/> gives its own class name instead.
        /// </summary>
        [NotMapped, DataMember, Write(false)]
        public virtual string TypeProduit { get; set; }

        /// <summary>
        /// Produit hors marché d'un client
        /// </summary>
        [NotMapped, JsonIgnore, IgnoreDataMember, Write(false)]
        public bool EstProduitClient => this.TypeProduit == "ProduitClient";

        /// <summary>
        /// Produit local d'un utilisateur
        /// </summary>
        [NotMapped, JsonIgnore, IgnoreDataMember, Write(false)]
        public bool EstProduitLocal => this.TypeProduit == "ProduitLocal";

        #endregion
    }
}
