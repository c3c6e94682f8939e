/*
 * Links an option to a user through a composite key of OptionId and UtilisateurId.
 * GenererRequetesInsertion turns a list of such links into INSERT statements by filling the
 * caller's template once per link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Utilisateur;
using TrackerEnabledDbContext.Common.Interfaces;

namespace MercuDynDonnees.Modeles
{
	
	[TrackChanges]
	public class OptionAffecteA
	{
		public OptionAffecteA(string optionId, int utilisateurId)
		{
			OptionId = optionId;
			UtilisateurId = utilisateurId;
		}

		/// <summary>
		/// Parameterless constructor used by the framework for materialization; application code
		/// uses the two-argument one.
		/// </summary>
		[Obsolete("Pour EF/WCF")]
		public OptionAffecteA()
		{
			
		}

		/// <summary>
		/// First part of the composite key; it must be 3 to 10 characters long, matching the length
		/// allowed for OptionMercudyn.Id.
		/// </summary>
		[Key]
		[StringLength(10, MinimumLength = 3)]
		[Required]
		[ForeignKey("OptionMercudyn")]
		[Column(Order = 1)]
		public string OptionId { get; set; }
		[Key]
		[ForeignKey("Utilisateur")]
		[Column(Order = 2)]
		public int UtilisateurId { get; set; }

		//Relatives --------------
		public virtual OptionMercudyn OptionMercudyn { get; set; }
		public virtual Modeles.Utilisateur.Utilisateur Utilisateur { get; set; }


		private string RemplirSqlTemplateInsertion(string baseQuery)
		{
			string s = baseQuery.RemplacerParametreChaine("@0", OptionId)
				.RemplacerParametreEntier("@1", UtilisateurId);
			return s + Environment.NewLine;
		}

		/// <summary>
		/// An empty sequence returns an empty string.
		/// </summary>
		public static string GenererRequetesInsertion(IEnumerable<OptionAffecteA> affectations, string query)
		{
			string retour = string.Empty;

			foreach (var affectation in affectations)
			{
				retour += affectation.RemplirSqlTemplateInsertion(query);
			}
			return retour;
		}
	}
}
