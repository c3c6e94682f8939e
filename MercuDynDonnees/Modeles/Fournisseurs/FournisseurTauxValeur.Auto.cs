/*
 * Rate value stored per supplier and rate definition, keyed on (FournisseurId, TauxId). Taux is
 * left out of JSON. GenererRequetesInsertion builds an INSERT script scoped to one user. It
 * includes every rate of a supplier whose TypeFournisseur is "Fournisseur". It includes other
 * suppliers' rates only when that supplier is a local supplier assigned to one of the user's
 * établissements.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Data.Entity;
using System.Globalization;
using IxneRo;
using IxneRo.Enumerations;
using MercuDynDonnees.Modeles.Utilisateur;
using System.Data.Entity.Validation;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    [DebuggerDisplay("{FournisseurId} {TauxId} {Taux}%")]
    [TrackChanges()]
    public class FournisseurTauxValeur
    {
        #region "Constructeurs"

        public FournisseurTauxValeur()
        {
        }
        public FournisseurTauxValeur(int fournisseurId, string tauxDefintionId, decimal taux)
        {
            this.FournisseurId = fournisseurId;
            this.TauxId = tauxDefintionId;
            this.Taux = taux;
        }
        #endregion
        #region "Propriétés"

        [Key(), Column(Order = 0)]
        public int FournisseurId { get; set; }
        [Key(), Column(Order = 1)]
        public string TauxId { get; set; }
        [JsonIgnore]
        public decimal Taux { get; set; }

        #endregion
        #region "Navigation (JSON ignore)"
        public virtual MercuDynDonnees.Modeles.Fournisseurs.FournisseurAbstrait Fournisseur { get; set; }
        public virtual MercuDynDonnees.Modeles.Fournisseurs.TauxDefinition TauxDefinition { get; set; }
        #endregion

        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery.Replace("@0", FournisseurId.ToString()).RemplacerParametreChaine("@1",TauxId).
                Replace("@2", Taux.ToString(CultureInfo.InvariantCulture)) + Environment.NewLine;
        }

        public static string GenererRequetesInsertion(MercuDynContexte contextDb, string sql, int utilisateurId)
        {
            string sb = string.Empty;
            // These two id lists are loaded first and then checked in memory for each rate.
            var etablissementsId = contextDb.Etablissements.Where(x => x.UtilisateurId == utilisateurId).
                Select(x => x.EtablissementId).ToList();
            var fournisseursLocaux = contextDb.FournisseursLocauxAffectes.Where(x => etablissementsId.Contains(x.EtablissementId)).Select(x => x.FournisseurId).ToList();

            // Include loads each rate's supplier in the same query, so TypeFournisseur is read
            // without one extra query per row.
            foreach (var ftv in contextDb.FournisseurTauxValeurs.Include(x=>x.Fournisseur))
            {
                // This is an exact, case-sensitive comparison.
                if (ftv.Fournisseur.TypeFournisseur == "Fournisseur")
                {
                    sb += ftv.RemplirSqlTemplateInsertion(sql);
                }
                else
                {
                    // Any supplier whose type is not "Fournisseur" must be a FournisseurLocal
                    // here, or the cast throws InvalidCastException.
                    var fLocal = (FournisseurLocal)ftv.Fournisseur;
                    if (fournisseursLocaux.Contains(fLocal.FournisseurId))
                    {
                        sb += ftv.RemplirSqlTemplateInsertion(sql);
                    }
                }
            }

            return sb;

        }

    }
}
