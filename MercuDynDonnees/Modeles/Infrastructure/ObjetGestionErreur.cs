using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using System.Linq;
using IxneRo;

namespace MercuDynDonnees.Modeles.Infrastructure 
{
    [Serializable]
    public abstract class ObjetGestionErreur : IDataErrorInfo
    {
        #region proprieté IDataError

        /// <summary> Liste d'erreur Métier </summary>
        /// <example> <code>this.ErreurValidationMetier.Add("error")</code> </example>
        [NotMapped]
        [JsonIgnore]
        public List<String> ErreurValidationMetier { get; set; }

        /// <summary> Liste observable de la liste d'erreur de validation métier (<see cref="ErreurValidationMetier"/>) </summary>
        [NotMapped]
        [JsonIgnore]
        public ObservableCollection<String> ErreurValidationMetierObservable
        {
            // Throws if ErreurValidationMetier has been set to null, and returns a fresh
            // collection on each get, so handlers attached to it miss later additions to the list.
            get => ErreurValidationMetier.ToObservableCollection();
        }

        /// <summary> Message d'erreur à déclancher au niveau du DataGrid </summary>
        [JsonIgnore]
        public string Error => this[null];

        /// <summary> Préparation à la récupération des erreurs </summary>
        /// <param name="columnName"> le nom de la proprieté </param>
        /// <returns> string? </returns>
        public virtual string this[string columnName]
        {
            get
            {
                // A null column name means the whole object: the first error among writable
                // properties is returned, in reflection order.
                if (columnName == null)
                {
                    foreach (var prop in GetType().GetProperties())
                    {
                        if (prop.CanWrite)
                        {
                            // Only writable properties are checked, matching the guard in Valider.
                            string res = Valider(prop.Name);
                            if (!string.IsNullOrEmpty(res))
                                return res;
                        }
                    }
                    return null;
                }

                // Returns null when the property is valid, which is what a DataGrid reads as no
                // error.
                return Valider(columnName);
            }
        }
        #endregion

        protected ObjetGestionErreur()
        {
            this.ErreurValidationMetier = new List<String>();
        }

        private string Valider(string columnName)
        {
            ICollection<ValidationResult> result = new List<ValidationResult>();
            // GetProperty returns null for an unknown name, so an unknown column name causes an
            // exception when info is read.
            var info = GetType().GetProperty(columnName);
            if (!info.CanWrite)
                return null;

            if (Validator.TryValidateProperty(info.GetValue(this), new ValidationContext(this, null, null) { MemberName = columnName }, result))
                return null;

            // Only the first failing attribute message is reported even when several fail.
            return result.First().ErrorMessage;
        }
    }
}
