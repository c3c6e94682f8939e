/*
 * Builds the XML order document for the Hodis integration. A CommandePourHodis root holds
 * commandes_hodis entries. Each entry has an entete header with its fournisseur, plus ligne items
 * that each carry a Ventilation_par_uf. Filling runs top-down: commandes_hodis.Remplir calls
 * entete.Remplir, which passes the trimmed supplier code to fournisseur.Remplir. Remplir never
 * touches the lines, so they must be added separately. Constructors create the nested objects, so
 * the Remplir methods can write into them without null checks, and Serialiser turns the finished
 * graph into bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using Microsoft.SqlServer.Server;

namespace MercuDynDonnees.Integrations.Hodis
{
	/// <summary>
	/// Root of the document: it serializes as the element "commandes", with no namespace.
	/// </summary>
	[XmlType(AnonymousType = true)]
	[XmlRoot("commandes", Namespace = "", IsNullable = false)]
	public class CommandePourHodis
	{
		/// <summary>
		/// Each list item is written as a repeated "commande_hodis" element directly under the
		/// root, with no wrapping element.
		/// </summary>
		[XmlElement("commande_hodis")]
		public List<commandes_hodis> commande_hodis
		{
			get; set;
		} = new List<commandes_hodis>();


		/// <summary>
		/// Has no XmlAttribute, so it is written as a child element, unlike version.
		/// </summary>
		public string provenance
		{
			get; set;
		}

		/// <summary>
		/// Written as an attribute of the root element rather than as a child element.
		/// </summary>
		[XmlAttribute]
		public byte version
		{
			get; set;
		}

		/// <summary>
		/// Writes the document with an XML declaration and indentation, encoded as ISO-8859-1, so
		/// characters outside that set cannot be written as-is. The writer is disposed so its
		/// buffered output is flushed into the stream. The stream itself stays open but is
		/// positioned at its end, so the caller must rewind it before reading.
		/// </summary>
		public MemoryStream Serialiser()
		{
			var xmlWriterSettingsHodis = new System.Xml.XmlWriterSettings
			{
				OmitXmlDeclaration = false,
				Encoding = Encoding.GetEncoding("iso-8859-1"),
				Indent = true
			};

			MemoryStream ms = new MemoryStream();
			using (System.Xml.XmlWriter writer =
				System.Xml.XmlWriter.Create(ms, xmlWriterSettingsHodis))
			{
				XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(CommandePourHodis));
				ser.Serialize(writer, this);
			}

			return ms;
		}
	}



	#region Implements from commandes_hodis.XSD

	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]

	public class commandes_hodis
	{
		/// <summary>
		/// Creates the header and an empty line list, so Remplir and callers adding lines always
		/// have objects to write into.
		/// </summary>
		public commandes_hodis()
		{
			entete = new entete();
			lignes = new List<ligne>();
		}

		/// <summary>
		/// Only the store code is set here; the other header fields wait for Remplir.
		/// </summary>
		public commandes_hodis(string magasin) : this()
		{
			entete.code_magasin_hodis = magasin;
		}
		public entete entete
		{
			get; set;
		}

		/// <summary>
		/// Serialized as a wrapping "lignes" element with one "ligne" child per item.
		/// </summary>
		[System.Xml.Serialization.XmlArrayItemAttribute("ligne", IsNullable = false)]
		public List<ligne> lignes
		{
			get; set;
		}


		/// <summary>
		/// Fills only the header; the lines are left as they are.
		/// </summary>
		public void Remplir(Commande commande, string codeFournisseurHodis, CommandeDetailFournisseur detail)
		{
			entete.Remplir(commande, codeFournisseurHodis, detail);
		}
	}

	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class entete
	{

		private string numero_cdeField;
		public string code_magasin_hodis
		{
			get; set;
		}

		public entete()
		{
			this.fournisseur = new fournisseur();
		}

		public string numero_cde
		{
			get => this.numero_cdeField;
			set => this.numero_cdeField = value;
		}

		public string date_cde
		{
			get; set;
		}

		public string date_livraison_prev
		{
			get; set;
		}

		public string date_livraison_eff
		{
			get; set;
		}

		public string etat
		{
			get; set;
		}

		public fournisseur fournisseur
		{
			get; set;
		}

		public decimal montant_cde_ttc
		{
			get; set;
		}

		public string commentaire_cde
		{
			get; set;
		}

		/// <summary>
		/// numero_cde is always "0" and etat is always "1". The comment joins the order name and
		/// id, so "Repas" with id 12 gives "Repas - 12". Dates are written day/month/year with
		/// two-digit day and month.
		/// </summary>
		public void Remplir(Commande commande, string codeFournisseurHodis, CommandeDetailFournisseur detail)
		{
			numero_cde = "0";
			commentaire_cde = commande.Nom + " - " + commande.Id;
			date_cde = commande.DateModification.ToString("dd/MM/yyyy");
			// With no desired delivery date, both delivery fields stay null and XmlSerializer
			// leaves them out. Otherwise the planned and effective dates both get the same value.
			if (detail.DateLivraisonSouhaitee != null)
			{
				date_livraison_prev = detail.DateLivraisonSouhaitee.Value.ToString("dd/MM/yyyy");
				date_livraison_eff = detail.DateLivraisonSouhaitee.Value.ToString("dd/MM/yyyy");
			}


			etat = "1";
			// Trim requires a non-null supplier code; a null code throws here.
			this.fournisseur.Remplir(codeFournisseurHodis.Trim());
		}
	}

	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class fournisseur
	{

		public string code_frs_hodis
		{
			get; set;
		}

		public void Remplir(string fHodis)
		{
			code_frs_hodis = fHodis;
		}
	}

	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class ligne
	{
		private string code_articleField;
		private decimal taux_tvaField;

		private string uniteField;
		/// <summary>
		/// Every new line defaults to type_depense "0" and type_code_article "1", and gets an empty
		/// breakdown so it is never serialized as null.
		/// </summary>
		public ligne()
		{
			type_depense = "0";
			type_code_article = "1";

			ventilation_par_uf = new Ventilation_par_uf();

		}
		public string type_depense
		{
			get; set;
		}

		public string code_article
		{
			get => this.code_articleField;
			set => this.code_articleField = value;
		}

		public string type_code_article
		{
			get; set;
		}

		public string designation
		{
			get; set;
		}

		public decimal prix_unitaire_ht
		{
			get; set;
		}

		public decimal taux_tva
		{
			get => this.taux_tvaField;
			set => this.taux_tvaField = value;
		}

		public string unite
		{
			get => this.uniteField;
			set => this.uniteField = value;
		}

		public decimal quantite
		{
			get; set;
		}

		[DefaultValue(0)]
		public decimal montant_ttc
		{
			get; set;
		}

		public Ventilation_par_uf ventilation_par_uf
		{
			get; set;
		}

	}

	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
	public class Ventilation_par_uf
	{

		/// <summary>
		/// A parameterless constructor is required for XmlSerializer to read this type.
		/// </summary>
		public Ventilation_par_uf()
		{

		}
		/// <summary>
		/// Amounts are rounded to two decimals with Math.Round's default banker's rounding, so
		/// 2.345 becomes 2.34 and 2.355 becomes 2.36. The quantity is kept unrounded.
		/// </summary>
		public Ventilation_par_uf(string codeUfHodis, decimal quantiteUf, decimal montantUfHT, decimal montantUfTTC)
		{
			code_uf_hodis = codeUfHodis;
			quantite_uf = quantiteUf;
			montant_uf_ht = Math.Round(montantUfHT, 2);
			montant_uf_ttc = Math.Round(montantUfTTC, 2);
		}

		public string code_uf_hodis
		{
			get; set;
		}

		public decimal quantite_uf
		{
			get; set;
		}

		public decimal montant_uf_ht
		{
			get; set;
		}

		public decimal montant_uf_ttc
		{
			get; set;
		}
	}

	#endregion






}
