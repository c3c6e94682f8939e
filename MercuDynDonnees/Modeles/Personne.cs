/*
 * Models a person that serializes as a data contract, carries validation attributes for required
 * fields and lengths, and turns collections of people into SQL insert text.
 * GenererRequetesInsertion walks the collection and fills a caller-supplied template for each
 * person, putting the fields into placeholders @0 to @6 in a fixed order. It then joins the filled
 * statements one per line. Nom is stored upper-cased, and Contact is built from the names rather
 * than stored.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Collections.Generic;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.Modeles
{
    [DataContract]
    public class Personne
    {
        private string _nom;

		#region Constructeurs

        /// <summary>
        /// Both constructors pass through here, so a new person starts active. The DefaultValue
        /// attribute on Actif does not assign the value itself.
        /// </summary>
        public Personne()
        {
            Actif = true;
        }
        public Personne(string nom, string prenom, string fonction, string email, string tel)
            : this()
        {
            Nom = nom;
            Prenom = prenom;
            Fonction = fonction;
            Email = email;
            Tel = tel;
        }
		#endregion
        
	    #region Propriétés
		[DataMember]
		public int Id {get;set;}

        [DataMember]
        [Required]
        [StringLength(80)]
        public string Nom { get { return _nom; } set { _nom = value?.ToUpper(); } }
        [DataMember]
        [Required]
        [StringLength(80)]
        public string Prenom { get; set; }
        [DataMember]
        [Required]
        [StringLength(80)]
        public string Fonction { get; set; }
        [DataMember]
        [DataType(DataType.EmailAddress)]
        [EmailAddress(ErrorMessage = "Adresse Email invalide")]
        [StringLength(80)]
        public string Email { get; set; }
        [DataMember]
        [Required]
        [StringLength(40)]
        public string Tel { get; set; }
        /// <summary>
        /// It has no DataMember attribute, so it is left out of serialization. With Prenom "Jean"
        /// and Nom "DUPONT" it gives "Jean DUPONT".
        /// </summary>
        public string Contact { get { return Prenom + " " + Nom; } }
		[DefaultValue(1)]
		public bool Actif { get; set; }
		#endregion
        
        /// <summary>
        /// Générer l'insert d'une personne
        /// </summary>
        private string RemplirSqlTemplateInsertion(string baseQuery)
        {
            // The template's placeholder numbers are bound to this order, so @6 carries Id. Each
            // filled statement ends with a newline so that joined statements stay on separate
            // lines.
            return
                baseQuery
                    .RemplacerParametreChaine("@0", Nom)
                    .RemplacerParametreChaine("@1", Prenom)
                    .RemplacerParametreChaine("@2", Fonction)
                    .RemplacerParametreChaine("@3", Email)
                    .RemplacerParametreChaine("@4", Tel)
					.RemplacerParametreBool("@5", Actif)
					.RemplacerParametreEntier("@6", Id) + System.Environment.NewLine;
        }

        /// <summary>
        /// Générer les requêtes d'insertion de personnes à partir d'un template
        /// </summary>
        /// <param name="personnes">Personnes</param>
        /// <param name="query">Template de la requête</param>
        /// <returns>Requetes SQL</returns>
        public static string GenererRequetesInsertion(IEnumerable<Personne> personnes, string query)
        {
            string texte = string.Empty;
            foreach (Personne element in personnes)
            {
                texte += element.RemplirSqlTemplateInsertion(query);
            }
            return texte;
        }
    }
}
