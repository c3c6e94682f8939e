/*
 * Link between a supplier and a family, keyed on the pair (FournisseurId, FamilleId) and
 * serialized as FoId/FaId. It acts as its own IEqualityComparer over that same pair.
 * GenererSqlTemplateInsertion fills a caller-supplied template: @0 is the supplier, @1 the family
 * and @2 Indice. GenererRequetesInsertion applies it to the stored links that belong to the given
 * suppliers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;
using System.Diagnostics;
using System.Data.Entity;
using IxneRo;
using IxneRo.Enumerations;
using MercuDynDonnees.Modeles.Utilisateur;
using System.Data.Entity.Validation;
using System.Collections;
using System.Data.Entity.Infrastructure;
using MercuDynDonnees.Helpers;
using System.Text;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    [DebuggerDisplay("{FournisseurId} {FamilleId}")]
    public class FournisseurRefSurFamille:IEqualityComparer<FournisseurRefSurFamille>
	{
		#region "Constructeurs"

		public FournisseurRefSurFamille()
		{
		}

		
        public FournisseurRefSurFamille(int familleId,  int fournisseurId)
		{
			this.FamilleId = familleId;
			this.FournisseurId = fournisseurId;
		}
		#endregion
		#region "Propriétés"

		[Key(),Column(Order=0)]
		[JsonProperty(PropertyName="FoId")]
        public int FournisseurId { get; set; }
		[Key(),Column(Order=1)]
		[JsonProperty(PropertyName="FaId")]
        public int FamilleId { get; set; }
		[DefaultValue(0)]
        public int Indice { get; set; }

        /// <summary>
        /// Indice is ignored, so two links with the same ids but different Indice count as equal.
        /// Instances of different runtime types never match, even when their ids are the same.
        /// </summary>
        public bool Equals(FournisseurRefSurFamille x, FournisseurRefSurFamille y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            if (x.GetType() != y.GetType()) return false;
            return x.FamilleId == y.FamilleId && x.FournisseurId == y.FournisseurId;
        }

        /// <summary>
        /// Uses the same two fields as Equals, so equal links always hash alike. Example: FamilleId
        /// 2 and FournisseurId 5 give 794 ^ 5 = 799. The unchecked block lets a large FamilleId
        /// wrap around instead of throwing.
        /// </summary>
        public int GetHashCode(FournisseurRefSurFamille obj)
        {
            unchecked
            {
                return (obj.FamilleId * 397) ^ obj.FournisseurId;
            }
        }

        #endregion
        #region "Navigation (JSON ignore)"

        [JsonIgnore]
        public virtual MercuDynDonnees.Modeles.Familles.Famille Famille { get; set; }
        [JsonIgnore]
        public virtual MercuDynDonnees.Modeles.Fournisseurs.FournisseurAbstrait Fournisseur { get; set; }
		#endregion
		
		#region "Remplir la requete SQL"
		
        public string GenererSqlTemplateInsertion(string baseQuery)
        {
            return (baseQuery.Replace("@0", this.FournisseurId.ToString()).Replace("@1", this.FamilleId.ToString())).RemplacerParametreEntier("@2",this.Indice) + Environment.NewLine;
        }

		#endregion
		#region "Statics"

		/// <summary>
		/// Loads every link without tracking and filters in memory with List.Contains, which scans
		/// the list once per row. An empty fournisseurIds list gives an empty string. The 10000
		/// capacity is only a starting size; the builder grows as needed.
		/// </summary>
		public static string GenererRequetesInsertion(MercuDynContexte contextDb, List<int> fournisseurIds, string sql)
        {
            StringBuilder s = new StringBuilder(10000);

            foreach (var frf in contextDb.FournisseurRefSurFamilles.AsNoTracking())
            {
                if (fournisseurIds.Contains(frf.FournisseurId))
                {
                    s.Append(frf.GenererSqlTemplateInsertion(sql));
                }
            }

            return s.ToString();
        }


        #endregion

    }
}
