/*
 * Links a person to a user through a two-column key and produces SQL insert text for such links.
 * Each link fills @0 with the person id and @1 with the user id in a caller-supplied template.
 * GenererRequetesInsertion appends one filled template per link.
 */
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Utilisateur;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace MercuDynDonnees.Modeles
{
    [DataContract]
    public  class PersonneAffectation
    {
        public PersonneAffectation() { }
        public PersonneAffectation(int personneId, int utilisateurId)
        {
            PersonneId = personneId;
            UtilisateurId = utilisateurId;
        }
		/// <summary>
		/// PersonneId and UtilisateurId together form the key, and Column Order places PersonneId
		/// first within it.
		/// </summary>
		[DataMember]
		[Key]
		[Column(Order = 0)]
		public int PersonneId { get; set; }
		[DataMember]
		[Key]
		[Column(Order = 1)]
		public int UtilisateurId { get; set; }
		/// <summary>
		/// The type is fully qualified because the property shares the name Utilisateur with the
		/// namespace.
		/// </summary>
		public virtual Utilisateur.Utilisateur Utilisateur { get; set; }
		public virtual Personne Personne { get; set; }

		/// <summary>
		/// Générer l'insert d'une personne affectation
		/// </summary>
		private string RemplirSqlTemplateInsertion(string baseQuery)
		{
			return
				baseQuery
					.RemplacerParametreEntier("@0", PersonneId)
					.RemplacerParametreEntier("@1", UtilisateurId) + System.Environment.NewLine;
		}
		/// <summary>
		/// Générer les requêtes d'insertion de PersonneAffectations à partir d'un template
		/// </summary>
		/// <param name="affectations">PersonneAffectations</param>
		/// <param name="query">Template de la requête</param>
		/// <returns>Requetes SQL</returns>
		public static string GenererRequetesInsertion(IEnumerable<PersonneAffectation> affectations, string query)
		{
			// An empty collection yields an empty string, and a null collection throws when the
			// foreach starts.
			string texte = string.Empty;
			foreach (PersonneAffectation element in affectations)
			{
				texte += element.RemplirSqlTemplateInsertion(query);
			}
			return texte;
		}
	}
}
