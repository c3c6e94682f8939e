/*
 * Collects one message per field for a single tariff proposal and renders the non-blank ones as an
 * HTML list. Each string property holds the message for one field. TarifValide is true only when
 * all of them are blank, and ToStringHtml emits one list item per non-blank message in a fixed
 * order.
 */
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.Helpers
{
	public class ErreurPropositionTarif
	{
		public int IdProposition { get; set; }

		/// <summary>
		/// Concatenation treats null as empty, so this is true when all nine messages are null,
		/// empty or whitespace; for example, Produit set to "x" with the rest null makes it false.
		/// </summary>
		public bool TarifValide => string.IsNullOrWhiteSpace(DateActivation + Designation + Produit + Marque + PCB + Reference + PrixBase100 + RaisonRefus + FicheTech);

		public string DateActivation { get; set; }

		public string Designation { get; set; }

		public string FicheTech { get; set; }

		public string Produit { get; set; }

		public string Marque { get; set; }

		public string PCB { get; set; }

		public string PrixBase100 { get; set; }

		public string RaisonRefus { get; set; }

		public string Reference { get; set; }

		public string ToStringHtml
		{
			get
			{
				// When every message is blank, the result is just an opening and closing ul tag
				// with no items.
				string s = "<ul style=\"margin:0\">";
				if (!string.IsNullOrWhiteSpace(Produit))
				{
					s += "<li>";
					s += Produit;
					s += "</li>";
				}
				if (!string.IsNullOrWhiteSpace(Designation))
				{
					s += "<li>";
					s += Designation;
					s += "</li>";
				}
				if (!string.IsNullOrWhiteSpace(PCB))
				{
					s += "<li>";
					s += PCB;
					s += "</li>";
				}
				if (!string.IsNullOrWhiteSpace(PrixBase100))
				{
					s += "<li>";
					s += PrixBase100;
					s += "</li>";
				}
				if (!string.IsNullOrWhiteSpace(Marque))
				{
					s += "<li>";
					s += Marque;
					s += "</li>";
				}
				if (!string.IsNullOrWhiteSpace(Reference))
				{
					s += "<li>";
					s += Reference;
					s += "</li>";
				}
				if (!string.IsNullOrWhiteSpace(DateActivation))
				{
					s += "<li>";
					s += DateActivation;
					s += "</li>";
				}
				if (!string.IsNullOrWhiteSpace(RaisonRefus))
				{
					s += "<li>";
					s += RaisonRefus;
					s += "</li>";
				}
				if (!string.IsNullOrWhiteSpace(FicheTech))
				{
					s += "<li>";
					s += FicheTech;
					s += "</li>";
				}
				s += "</ul>";
				return s;
			}
		}
	}
}
