/*
 * Editing view of per-establishment supplier information. It adds a third-party application
 * supplier id to the base fields, is excluded from the database mapping, and is serialized as a
 * data contract.
 */
using MercuDynDonnees.Modeles.Utilisateur;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace MercuDynDonnees.Vues.Utilisateur
{
    [NotMapped]
    [DataContract]
    public class VueModifierInfoFournisseurParEtab : EtablissementInfoFournisseur
    {
        

        public VueModifierInfoFournisseurParEtab()
        {
        }
        public VueModifierInfoFournisseurParEtab(EtablissementInfoFournisseur eif)
        {
            RemplirPar(eif, true);
        }


        /// <summary>
        /// Copies the base fields first. The extra id is copied only when the source is itself this
        /// view type; from a plain entity it keeps its current value.
        /// </summary>
        public override void RemplirPar(EtablissementInfoFournisseur info, bool copierId = true)
        {
            base.RemplirPar(info, copierId);
            if (info is VueModifierInfoFournisseurParEtab vm)
            {
                TiersApplicatifFournisseurId = vm.TiersApplicatifFournisseurId;
            }
        }


        [DataMember]
        public string TiersApplicatifFournisseurId { get; set; }


        /// <summary>
        /// Wraps each entity in a new view, keeping list order. A null list gives an empty list.
        /// </summary>
        public static List<VueModifierInfoFournisseurParEtab> CreerDe(List<EtablissementInfoFournisseur> infoFournisseurs)
        {
            var liste = new List<VueModifierInfoFournisseurParEtab>();
            if (infoFournisseurs != null)
            {
                foreach (var eif in infoFournisseurs)
                {
                    liste.Add(new VueModifierInfoFournisseurParEtab(eif));
                }
            }
            return liste;
        }
    }
}
