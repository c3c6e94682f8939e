using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using JsonIgnoreAttribute = Newtonsoft.Json.JsonIgnoreAttribute;

namespace MercuDynDonnees.Modeles.Infrastructure
{
    public class ObjetSynchro : Interfaces.IObjetSynchro
    {
        /// <summary>
        /// Not mapped, so the flag lives only in memory and is lost once the entity is reloaded.
        /// </summary>
        [NotMapped]
        public String FlagSynchro { get; set; }

        /// <summary>
        /// L'objet a été supprimé côté mercuriales : il ne faut pas le prendre en compte pour l'insertion en table.
        /// </summary>
        [IgnoreDataMember]
        [XmlIgnore]
        [JsonIgnore]
        public bool EstSupprime => FlagSynchro == "S";

        [IgnoreDataMember]
        [XmlIgnore]
        [JsonIgnore]
        public bool EstModifie => FlagSynchro == "M";

        /// <summary>
        /// "M" never overwrites an existing "A" or "S", so an added or deleted row is not
        /// downgraded to modified; any other flag replaces the current one.
        /// </summary>
        protected void ChangeFlagSynchro(string nouveauFlag)
        {
            // Le M n'est à considérer que si on n'a pas déjà un flag positionné
            if (nouveauFlag == "M")
            {
                if (String.IsNullOrWhiteSpace(this.FlagSynchro))
                    this.FlagSynchro = nouveauFlag;
            }
            else
                FlagSynchro = nouveauFlag;
        }

        [IgnoreDataMember]
        [XmlIgnore]
        [JsonIgnore]
        public bool EstLigneChangee =>  !String.IsNullOrEmpty(FlagSynchro);

        [IgnoreDataMember]
        [XmlIgnore]
        [JsonIgnore]
        public bool EstAjoutee => FlagSynchro == "A";

        public virtual void MarquerAAjouter() => ChangeFlagSynchro("A");

        public void MarquerASupprimer() => ChangeFlagSynchro("S");

        public void MarquerAModifier() => ChangeFlagSynchro("M");

        /// <summary>
        /// Sets an empty string, which EstLigneChangee reads as unchanged, just like null.
        /// </summary>
        public void NettoyerSynchro() => FlagSynchro = "";
    }
}
