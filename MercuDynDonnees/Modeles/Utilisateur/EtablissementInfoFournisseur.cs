using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Fournisseurs;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    /// <summary>
    /// A site's own details for one supplier: the depot that delivers it, the customer code, the
    /// sales contact, the addresses used for purchase orders and the delivery days. The composite
    /// key is (EtablissementId, FournisseurId) in that column order.
    /// </summary>
    [DataContract]
    [DebuggerDisplay("E:{EtablissementId} F:{FournisseurId} D:{DepotFournisseurId}")]
    public class EtablissementInfoFournisseur : IInfoFournisseur
    {
        /// <summary>
        /// Labels of the delivery days, in week order; JoursLivraison stores the chosen ones
        /// joined by commas.
        /// </summary>
        private static readonly string[] JoursSemaine = { "Lundi", "Mardi", "Mercredi", "Jeudi", "Vendredi", "Samedi", "Dimanche" };

        private string _fournisseurNom;
        private List<JourLivraisonCoche> _listeJoursLivraisons;

        #region Constructeurs

        public EtablissementInfoFournisseur()
        {
        }

        public EtablissementInfoFournisseur(int fournisseurId, int etablissementId)
        {
            FournisseurId = fournisseurId;
            EtablissementId = etablissementId;
        }

        public EtablissementInfoFournisseur(int fournisseurId, int etablissementId, int depotFournisseurId)
            : this(fournisseurId, etablissementId)
        {
            DepotFournisseurId = depotFournisseurId;
        }

        #endregion

        #region Propriétés persistées

        [Key]
        [Column(Order = 0)]
        [DataMember]
        public int EtablissementId { get; set; }

        [Key]
        [Column(Order = 1)]
        [DataMember]
        public int FournisseurId { get; set; }

        /// <summary>
        /// Null while no depot is chosen for the site.
        /// </summary>
        [DataMember]
        public int? DepotFournisseurId { get; set; }

        [DataMember]
        public string CodeClient { get; set; }

        [DataMember]
        public string NomContactTelevendeur { get; set; }

        [DataMember]
        public string TelVendeur { get; set; }

        [DataMember]
        public string Tel { get; set; }

        [DataMember]
        public string Fax { get; set; }

        /// <summary>
        /// Address the purchase orders for this supplier are sent to.
        /// </summary>
        [DataMember]
        [StringLength(50)]
        public string Email { get; set; }

        /// <summary>
        /// Printed on the purchase order after the site's comment for every supplier.
        /// </summary>
        [DataMember]
        public string Commentaire { get; set; }

        /// <summary>
        /// Chosen delivery day labels joined by commas, for example "Lundi,Jeudi".
        /// </summary>
        [DataMember]
        public string JoursLivraison { get; set; }

        #endregion

        #region Navigation (JSON ignore)

        [JsonIgnore]
        [ForeignKey("EtablissementId")]
        public virtual Etablissement Etablissement { get; set; }

        /// <summary>
        /// Required; configured in MercuDynContexte without cascade delete.
        /// </summary>
        [JsonIgnore]
        [ForeignKey("FournisseurId")]
        public virtual FournisseurAbstrait Fournisseur { get; set; }

        [JsonIgnore]
        [ForeignKey("DepotFournisseurId")]
        public virtual DepotFournisseur DepotFournisseur { get; set; }

        #endregion

        #region Propriétés non persistées

        /// <summary>
        /// The supplier's company name when the supplier is loaded, otherwise the name received
        /// with the data.
        /// </summary>
        [NotMapped]
        [DataMember]
        public string FournisseurNom
        {
            get { return Fournisseur?.RaisonSociale ?? _fournisseurNom; }
            set { _fournisseurNom = value; }
        }

        /// <summary>
        /// One entry per week day, checked when JoursLivraison lists it. Built once, so the
        /// screen can check days and the caller read them back from the same list.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        [IgnoreDataMember]
        public List<JourLivraisonCoche> ListeJoursLivraisonsPourBinding
        {
            get
            {
                if (_listeJoursLivraisons == null)
                {
                    var choisis = (JoursLivraison ?? string.Empty)
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .ToList();
                    _listeJoursLivraisons = JoursSemaine
                        .Select(x => new JourLivraisonCoche(x, choisis.Contains(x, StringComparer.OrdinalIgnoreCase)))
                        .ToList();
                }

                return _listeJoursLivraisons;
            }
        }

        #endregion

        #region Méthodes

        /// <summary>
        /// Copies the values of another setting. The key (site and supplier) and the site and
        /// supplier objects are copied only when copierId is true; the depot, its id and the
        /// contact data are always copied.
        /// </summary>
        public virtual void RemplirPar(EtablissementInfoFournisseur info, bool copierId = true)
        {
            if (copierId)
            {
                EtablissementId = info.EtablissementId;
                FournisseurId = info.FournisseurId;
                Etablissement = info.Etablissement;
                Fournisseur = info.Fournisseur;
                FournisseurNom = info.FournisseurNom;
            }

            DepotFournisseurId = info.DepotFournisseurId;
            DepotFournisseur = info.DepotFournisseur;
            CodeClient = info.CodeClient;
            NomContactTelevendeur = info.NomContactTelevendeur;
            TelVendeur = info.TelVendeur;
            Tel = info.Tel;
            Fax = info.Fax;
            Email = info.Email;
            Commentaire = info.Commentaire;
            JoursLivraison = info.JoursLivraison;
            // The day list is rebuilt from the copied JoursLivraison on next read.
            _listeJoursLivraisons = null;
        }

        /// <summary>
        /// Fills what JSON does not carry: the site, the supplier (found by id in the given list)
        /// and the chosen depot among the depots of that supplier delivering the site. The
        /// objects of the list are changed in place.
        /// </summary>
        public static void HydraterInfoFournisseur(List<IInfoFournisseur> infos, Etablissement etablissement, List<FournisseurAbstrait> fournisseurs)
        {
            if (infos == null)
            {
                return;
            }

            foreach (var info in infos)
            {
                info.Etablissement = etablissement;
                info.Fournisseur = fournisseurs?.FirstOrDefault(x => x.FournisseurId == info.FournisseurId);
                info.DepotFournisseur = info.Fournisseur != null && info.DepotFournisseurId.HasValue
                    ? info.Fournisseur.ObtenirDepotsLivrant(etablissement).FirstOrDefault(x => x.DepotFournisseurId == info.DepotFournisseurId.Value)
                    : null;
            }
        }

        /// <summary>
        /// One row per setting, for export: supplier, depot, customer code, contacts, e-mail,
        /// delivery days and comment. A null list gives a table with columns and no row.
        /// </summary>
        public static DataTable GenererDataTable(List<EtablissementInfoFournisseur> infos)
        {
            var table = new DataTable("InfoFournisseurs");
            table.Columns.Add("Fournisseur", typeof(string));
            table.Columns.Add("Dépôt", typeof(string));
            table.Columns.Add("Code client", typeof(string));
            table.Columns.Add("Contact télévendeur", typeof(string));
            table.Columns.Add("Tél. vendeur", typeof(string));
            table.Columns.Add("Téléphone", typeof(string));
            table.Columns.Add("Fax", typeof(string));
            table.Columns.Add("Email", typeof(string));
            table.Columns.Add("Jours de livraison", typeof(string));
            table.Columns.Add("Commentaire", typeof(string));

            if (infos == null)
            {
                return table;
            }

            foreach (var info in infos.OrderBy(x => x.FournisseurNom))
            {
                table.Rows.Add(
                    info.FournisseurNom,
                    info.DepotFournisseur?.RaisonSociale,
                    info.CodeClient,
                    info.NomContactTelevendeur,
                    info.TelVendeur,
                    info.Tel,
                    info.Fax,
                    info.Email,
                    info.JoursLivraison,
                    info.Commentaire);
            }

            return table;
        }

        #endregion

        #region Synchronisation

        /// <summary>
        /// Fills the INSERT template captured from EF (@0..@10, columns in declaration order, keys
        /// first). Parameters are replaced from the highest number down, so "@1" never hits "@10"
        /// or a value already put in.
        /// </summary>
        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery
                .RemplacerParametreChaine("@10", JoursLivraison)
                .RemplacerParametreChaine("@9", Commentaire)
                .RemplacerParametreChaine("@8", Email)
                .RemplacerParametreChaine("@7", Fax)
                .RemplacerParametreChaine("@6", Tel)
                .RemplacerParametreChaine("@5", TelVendeur)
                .RemplacerParametreChaine("@4", NomContactTelevendeur)
                .RemplacerParametreChaine("@3", CodeClient)
                .RemplacerParametreEntier("@2", DepotFournisseurId)
                .RemplacerParametreEntier("@1", FournisseurId)
                .RemplacerParametreEntier("@0", EtablissementId) + Environment.NewLine;
        }

        /// <summary>
        /// One INSERT line per setting of the sites owned by the user, for active suppliers only,
        /// as for the supplier choices.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            var strb = new StringBuilder();
            var infos = contexte.EtablissementInfoFournisseurs.AsNoTracking()
                .Where(x => x.Etablissement.UtilisateurId == utilisateurId && x.Fournisseur.Actif)
                .ToList();
            foreach (var info in infos)
            {
                strb.Append(info.RemplirSqlTemplateInsertion(sql));
            }

            return strb.ToString();
        }

        #endregion

        /// <summary>
        /// One delivery day as shown in a check list.
        /// </summary>
        public class JourLivraisonCoche
        {
            public JourLivraisonCoche()
            {
            }

            public JourLivraisonCoche(string texte, bool estChecke)
            {
                Texte = texte;
                EstChecke = estChecke;
            }

            public string Texte { get; set; }

            public bool EstChecke { get; set; }
        }
    }
}
