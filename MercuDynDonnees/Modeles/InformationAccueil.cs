/*
 * Holds a home-page message shown between a start and an end day. The Actif property decides
 * visibility. The class can also write its still-relevant rows as INSERT statements:
 * GenererRequetesInsertion selects the rows from the context and fills one fixed template per row
 * through RemplirSqlTemplateInsertion. A nested comparer treats two instances as equal only when
 * every stored field matches, including Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Remoting;
using System.Security.Claims;
using System.Text;
using IxneRo;
using MercuDynDonnees.Helpers;
using TrackerEnabledDbContext.Common.Interfaces;
using System.ComponentModel;
using System.Data.Entity;

namespace MercuDynDonnees.Modeles
{
	[Table("InformationsAccueil")]
	public class InformationAccueil
	{
		public InformationAccueil() { }

		/// <summary>
		/// The start is today's date at midnight, while the creation stamp keeps the full current
		/// time and offset.
		/// </summary>
		public InformationAccueil(string titre, string message)
		{
			Titre = titre;
			Message = message;
			DateCreation = DateTimeOffset.Now;
			DateDebut = DateTimeOffset.Now.Date;
			DateFin = ConstantesGeneriques.DateFinParDefaut;
		}

		[Key]
		public int Id { get; set; }

		[Required]
		[DisplayName("Date de création")]
		public DateTimeOffset DateCreation { get; set; }
		[Required]
		[DisplayName("Date de début")]
		public DateTime DateDebut { get; set; }

		[Required]
		[DisplayName("Date de fin")]
		public DateTime DateFin { get; set; }

		[Required]
		public string Titre { get; set; }

		[Required]
		public string Message { get; set; }

		/// <summary>
		/// Le code couleur pour le message
		/// </summary>
		[RegularExpression(@"^#(?:[0-9a-fA-F]{1,2}){3}$", ErrorMessage = "Code couleur invalide")]
		public string Couleur { get; set; }


		/// <summary>
		/// Indique si le message est toujours acitf, soit le dernier jour d'affichage en passé
		/// </summary>
		[NotMapped]
		public bool Actif => DateTime.Now.Date >= DateDebut && DateTime.Now.Date <= DateFin;



		/// <summary>
		/// The six replacements are chained in the same order as the columns of the INSERT in
		/// GenererRequetesInsertion. Reordering either the calls or the columns puts values in the
		/// wrong columns. Only DateCreation is passed true, unlike the two DateTime fields.
		/// </summary>
		public string RemplirSqlTemplateInsertion(string baseQuery)
		{
			string s = baseQuery
				.RemplacerParametreDate("@£", DateCreation, true)
				.RemplacerParametreDate("@£", DateDebut, false)
				.RemplacerParametreDate("@£", DateFin, false)
				.RemplacerParametreChaine("@£", Titre)
				.RemplacerParametreChaine("@£", Message)
				.RemplacerParametreChaine("@£", Couleur, nameof(Couleur));

			return s;
		}

		public static string GenererRequetesInsertion(MercuDynContexte contextDb)
		{
			var builder = new StringBuilder();
			string query = "INSERT INTO [dbo].[InformationsAccueil]([DateCreation],[DateDebut],[DateFin],[Titre],[Message],[Couleur]) VALUES (@£,@£,@£,@£,@£,@£);";

			// Keeps rows whose end day is today or later, comparing dates only. A message ending
			// today is still exported. Each row produces one line of SQL.
			foreach (var information in contextDb.InformationsAccueils.Where(x=> DbFunctions.TruncateTime((DateTime?)x.DateFin) >= DbFunctions.TruncateTime(DateTime.Now)))
			{
				builder.AppendLine(information.RemplirSqlTemplateInsertion(query));
			}
			return builder.ToString();
		}

		public static IEqualityComparer<InformationAccueil> InformationAccueilComparer { get; } = new InformationAccueilEqualityComparer();
		private sealed class InformationAccueilEqualityComparer : IEqualityComparer<InformationAccueil>
		{
			/// <summary>
			/// Compares Id and every stored field; two null arguments count as equal.
			/// </summary>
			public bool Equals(InformationAccueil x, InformationAccueil y)
			{
				if (ReferenceEquals(x, y)) return true;
				if (ReferenceEquals(x, null)) return false;
				if (ReferenceEquals(y, null)) return false;
				if (x.GetType() != y.GetType()) return false;
				return x.Id == y.Id && x.DateCreation.Equals(y.DateCreation) && x.DateDebut.Equals(y.DateDebut) && x.DateFin.Equals(y.DateFin) && string.Equals(x.Titre, y.Titre) && string.Equals(x.Message, y.Message) && string.Equals(x.Couleur, y.Couleur);
			}
			public int GetHashCode(InformationAccueil obj)
			{
				// unchecked lets the multiply-by-397 chaining wrap on overflow instead of
				// throwing. A null string contributes 0.
				unchecked
				{
					var hashCode = obj.Id;
					hashCode = (hashCode * 397) ^ obj.DateCreation.GetHashCode();
					hashCode = (hashCode * 397) ^ obj.DateDebut.GetHashCode();
					hashCode = (hashCode * 397) ^ obj.DateFin.GetHashCode();
					hashCode = (hashCode * 397) ^ (obj.Titre != null ? obj.Titre.GetHashCode() : 0);
					hashCode = (hashCode * 397) ^ (obj.Message != null ? obj.Message.GetHashCode() : 0);
					hashCode = (hashCode * 397) ^ (obj.Couleur != null ? obj.Couleur.GetHashCode() : 0);
					return hashCode;
				}
			}
		}
	}
}
