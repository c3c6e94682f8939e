/*
 * One product in a user's selection. It holds the product's position (Indice), a deleted flag, and
 * a flag recording whether an already set position was later changed.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using IxneRo.Interface;
using MercuDynDonnees.Modeles.Enums;
using Newtonsoft.Json;

namespace MercuDynDonnees.Vues.Utilisateur
{
    [DataContract]
    [DebuggerDisplay("{ProduitId }:{Designation} {UC}")]
    public class VueProduitSelectionne : IAvecIndice
    {
        /// <summary>
        /// Meant for serialization only. Indice starts at 0, so the first value it receives does
        /// not mark it as modified.
        /// </summary>
        [Obsolete("Pour Serialization")]
        public VueProduitSelectionne()
        {
        }

        public VueProduitSelectionne(string produitId, string designation, string uc, EHierarchieProduit hierarchie, int indice)
        {
            ProduitId = produitId;
            Designation = designation;
            UC = uc;
            Indice = indice;
            HierarchieProduit = hierarchie;
        }
        [DataMember]
        public EHierarchieProduit HierarchieProduit { get; set; }
        [DataMember]
        public string ProduitId { get; set; }
        [DataMember]
        public string Designation { get; set; }
        [DataMember]
        public string UC { get; set; }
        private int _indice;
        [DataMember]
        public int Indice
        {
            get
            {
                return _indice;
            }
            set
            {
                // IndiceModifie turns on only when a non-zero index is replaced by a different
                // value. Example: 0 to 3 leaves it false, 3 to 5 sets it true, and 5 to 5 changes
                // nothing. Nothing here sets it back to false.
                if (_indice != value && _indice != 0)
                {
                    IndiceModifie = true;
                }

                _indice = value;
            }
        }

        [DataMember]
        public bool Deleted { get; set; }

        /// <summary>
        /// Neither a data member nor serialized to JSON, so it exists only in memory.
        /// </summary>
        [JsonIgnore]
        public bool IndiceModifie { get; set; }
    }
}
