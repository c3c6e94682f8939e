namespace MercuDynDonnees.Modeles.Produit
{
    using System;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml.Serialization;

    using IxneRo;
    using IxneRo.Interface;

    using VELTAVIK_EF.Audit;

    using Dapper.Contrib.Extensions;

    using Helpers;

    using MercuDynDonnees.Modeles.Enums;
    using MercuDynDonnees.Modeles.Familles;
    using MercuDynDonnees.Modeles.Nutrition;
    using MercuDynDonnees.Modeles.Tarifs;

    using Newtonsoft.Json;

    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.Core.Objects;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Base of every product type stored in the Produits table; XmlInclude lets XML serialisation
    /// handle the three concrete types.
    /// </summary>
    [Serializable]
    [DataContract, System.ComponentModel.DataAnnotations.Schema.Table("Produits"), DebuggerDisplay("{Id} {Designation} {UC} {TypeProduit} I:{Indice}")]
    [TrackChanges]
    [XmlInclude(typeof(Produit))]
    [XmlInclude(typeof(ProduitClient))]
    [XmlInclude(typeof(ProduitLocal))]
    public abstract class ProduitAbstrait : ProduitMinimum, IAvecIndice
    {
        #region Constructors and Destructors

        protected ProduitAbstrait()
        {
            // A new product is valid from today's date up to the shared default end date.
            this.DateDebut = DateTime.Now.Date;
            this.DateFin = ConstantesGeneriques.DateFinParDefaut;
        }

        protected ProduitAbstrait(int familleId) : this()
        {
            this.FamilleId = familleId;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// La famille du produit
        /// </summary>
        [IgnoreDataMember, Write(false), XmlIgnore]
        public virtual Famille Famille { get; set; }

        [DataMember]
        public int Indice { get; set; }

        /// <summary>
        /// Gets or sets the nutriment id.
        /// </summary>
        [DataMember]
        public int? IngredientId { get; set; }

        /// <summary>
        /// Gets or sets the nutriment.
        /// </summary>
        [XmlIgnore, IgnoreDataMember, Write(false)]
        [ForeignKey("IngredientId")]
        public virtual Ingredient Ingredient { get; set; }

        /// <summary>
        /// Date de début de validité du produit
        /// </summary>
        [Required, DataMember]
        public DateTime DateDebut { get; set; }

        /// <summary>
        /// Date de fin de validité du produit
        /// </summary>
        [Required, DataMember]
        public DateTime DateFin { get; set; }

        /// <summary>
        /// Collection des tarifs du produit
        /// </summary>
        [IgnoreDataMember, XmlIgnore, Write(false)]
        public virtual ICollection<Tarif> Tarifs { get; set; }
        #endregion

        #region Propriétés complémentaires non persistentes

        /// <summary>
        /// Le Type produit complet, requête nécessaire pour faire la distinction entre un ProduitLocal provenant du
        /// fournisseur VS. Client (où type egal à 'ProduitLocal').
        /// </summary>
        [NotMapped, JsonIgnore, Write(false)]
        public override string TypeProduit => ObjectContext.GetObjectType(GetType()).Name;


        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Categories get an upper-case designation, and any level other than a plain product loses
        /// its UC.
        /// </summary>
        public virtual void Formater()
        {
            // Mettre la désignation en MAJUSCULES pour les entités de catégorie convivialité (Sauvegarde et édition avec tri croissant et
            // décroissant facilitent la sélection dans l'application)
            if (this.Hierarchie == EHierarchieProduit.Categorie)
            {
                // Throws when Designation is null.
                this.Designation = this.Designation.ToUpperInvariant();
            }

            if (this.Hierarchie != EHierarchieProduit.Produit)
            {
                this.UC = null;
            }
        }

        /// <summary>
        /// Permet de créer un Id à partir d'une famille, d'une DateTime
        /// </summary>
        /// <returns></returns>
        public virtual string GenererId()
        {
            // Prefix of timestamp and family ending in "-", e.g. "240101120000-7-", for subclasses
            // to complete.
            return DateTimeOffset.Now.ToString("yyMMddHHmmss") + "-" + this.FamilleId + "-";
        }

        /// <summary>
        /// Permet de remplir un template de requête d'insertion pour un type de produit
        /// </summary>
        /// <param name="baseQuery">Template de requête</param>
        /// <returns>La requête avec les paramètres du produit remplacés</returns>
        public virtual string RemplirSqlTemplateInsertion(string baseQuery)
        {
            string res = baseQuery;

            res = res.RemplacerParametreChaine("@0", this.Id);
            res = res.RemplacerParametreEntier("@1", this.Indice);
            // The test is on the navigation property, not IngredientId, so an id set without a
            // loaded Ingredient is left out of the statement.
            if (this.Ingredient == null)
            {
                // Removing ",@2," relies on the template holding that exact sequence with commas
                // on both sides.
                res = res.Replace(",@2,", ",").Replace("[IngredientId],", "");
            }
            else
            {
                res = res.RemplacerParametreEntier("@2", this.IngredientId);
            }

            res = res.RemplacerParametreDate("@3", this.DateDebut, false);
            res = res.RemplacerParametreDate("@4", this.DateFin, false);

            res = res.RemplacerParametreEntier("@5", this.FamilleId)
                .RemplacerParametreBool("@6", this.Actif)
                .RemplacerParametreEntier("@7", (int)this.Hierarchie)
                .RemplacerParametreChaine("@8", this.Designation)
                .RemplacerParametreChaine("@9", this.UC)
                .RemplacerParametreDecimal("@10", this.TauxTVA);

            // Placeholder @11 is not filled here.
            res = res.RemplacerParametreDecimal("@12", this.Grammage);

            // A non-deleted row omits the Deleted column so the database default applies.
            if (this.Deleted == false)
            {
                res = res.Replace(",@13,", ",").Replace("[Deleted],", "");
            }
            else
            {
                res = res.RemplacerParametreBool("@13", this.Deleted);
            }

            return res;
        }

        /// <summary>
        /// Génère les requêtes d'insertion pour un contexte
        /// </summary>
        /// <param name="contexte">Le contexte avec les données</param>
        /// <param name="insertSqlQueries">Dictionnaire des templates des requêtes</param>
        /// <param name="utilisateurId">Id de l'utilisateur en ligne</param>
        /// <returns>Les requêtes contenues en une seule string</returns>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, Dictionary<Type, string> insertSqlQueries, int utilisateurId)
        {
            // Plain products are all exported, client products only for the given user; local
            // products are not exported here.
            StringBuilder res = new StringBuilder(50000);

            // Les produits
            foreach (Produit produit in contexte.Produits.AsNoTracking().OfType<Produit>())
            {
                // Throws KeyNotFoundException when the dictionary has no template for the type.
                res.Append(produit.RemplirSqlTemplateInsertion(insertSqlQueries[typeof(Produit)]));
            }
            // Les produits clients
            foreach (ProduitClient produit in contexte.Produits.AsNoTracking().OfType<ProduitClient>().Where(x => x.UtilisateurId == utilisateurId))
            {
                res.Append(produit.RemplirSqlTemplateInsertion(insertSqlQueries[typeof(ProduitClient)]));
            }
            return res.ToString();
        }

        #endregion
    }
}
