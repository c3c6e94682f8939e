/*
 * Holds an option with a short code id, a label and an active flag. Its rows can be exported as
 * SQL by filling a caller-supplied template once per option.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MercuDynDonnees.Helpers;
using TrackerEnabledDbContext.Common.Interfaces;

namespace MercuDynDonnees.Modeles
{
	[Table("OptionMercudyn")]
	public class OptionMercudyn
	{
		/// <summary>
		/// New options start active unless a caller sets Actif otherwise.
		/// </summary>
		public OptionMercudyn()
		{
			Actif = true;//par défaut à l'instanciation
		}

		[Key]
		[StringLength(10, MinimumLength = 3)]
		public string Id { get; set; }

		[StringLength(50)]
		[Required]
		public string Designation { get; set; }

		public bool Actif { get; set; }

		private string RemplirSqlTemplateInsertion(string baseQuery)
		{
			string s = baseQuery.RemplacerParametreChaine("@0", Id)
				.RemplacerParametreChaine("@1", Designation)
				.RemplacerParametreBool("@2", Actif);
			return s + Environment.NewLine;
		}


		/// <summary>
		/// Statements are concatenated one per line; an empty sequence gives an empty string.
		/// </summary>
		public static string GenererRequetesInsertion(IEnumerable<OptionMercudyn> personnes, string query)
		{
			string retour = string.Empty;

			foreach (var option in personnes)
			{
				retour += option.RemplirSqlTemplateInsertion(query);
			}
			return retour;
		}
	}

}
