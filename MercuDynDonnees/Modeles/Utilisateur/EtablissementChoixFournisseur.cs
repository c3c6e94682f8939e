/*
 * Represents an establishment's choice of a supplier for a product family, keyed by the
 * establishment, family and supplier ids, and turns those rows into SQL insert text.
 * GenererRequetesInsertion reads every choice whose establishment belongs to the given user and
 * whose supplier is active. It calls RemplirSqlTemplateInsertion on each row to fill the same
 * template, then joins the results with one statement per line.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    [DebuggerDisplay("Fo:{FournisseurId} Fa:{FamilleId} {Actif}")]
    [DataContract]
    public class EtablissementChoixFournisseur
    {
        /// <summary>
        /// Both constructors set Actif to true; the DefaultValue attribute on Actif is only
        /// metadata and assigns nothing itself.
        /// </summary>
        public EtablissementChoixFournisseur(int etablissementId, int fournisseurId, int familleId)
        {
            EtablissementId = etablissementId;
            FournisseurId = fournisseurId;
            FamilleId = familleId;
            Actif = true;
        }

        public EtablissementChoixFournisseur()
        {
            Actif = true;
        }

        /// <summary>
        /// The three key properties form a composite key whose column order is EtablissementId,
        /// FamilleId, FournisseurId; JSON uses the short names eId, fId and foId.
        /// </summary>
        [JsonProperty(PropertyName = "foId")]
        [Key]
        [Column(Order = 2)]
        [DataMember]
        public int FournisseurId { get; set; }

        [JsonProperty(PropertyName = "fId")]
        [Key]
        [Column(Order = 1)]
        [DataMember]
        public int FamilleId { get; set; }

        [Key]
        [Column(Order = 0)]
        [DataMember]
        [JsonProperty(PropertyName = "eId")]
        public int EtablissementId { get; set; }

        [DataMember]
        [DefaultValue(true)]
        public bool Actif { get; set; }

        public virtual FournisseurAbstrait Fournisseur { get; set; }

        public virtual Famille Famille { get; set; }

        [JsonIgnore]
        public virtual Etablissement Etablissement { get; set; }

        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery
                .RemplacerParametreEntier("@0", EtablissementId)
                .RemplacerParametreEntier("@1", FamilleId)
                .RemplacerParametreEntier("@2", FournisseurId)
                .RemplacerParametreBool("@3", Actif) + Environment.NewLine;
        }

        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            var strb = new StringBuilder();
            // AsNoTracking keeps the loaded rows out of the context's change tracker because they
            // are only read to build text; no matching row yields an empty string.
            var etabChoix = contexte.EtablissementChoixFournisseurs.AsNoTracking().Where(x => x.Etablissement.UtilisateurId == utilisateurId && x.Fournisseur.Actif).ToList();
            foreach (var et in etabChoix)
            {
                strb.Append(et.RemplirSqlTemplateInsertion(sql));
            }

            return strb.ToString();
        }
    }
}
