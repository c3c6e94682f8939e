/*
 * Formats prices, applies supplier rates and VAT, and rounds quantities up to whole packs. The
 * ObtenirPrix overloads turn a rate id into a FournisseurTauxValeur and pass it to
 * ApplicationTaux, which divides the purchase price by the rate and rounds it. Tariffs flagged as
 * rate-free or final skip the rate and return their purchase price. CalculerPrixPour writes the
 * rated price back onto a supplier tariff.
 */
using IxneRo.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MercuDynDonnees.Helpers
{
	public static class TarifHelper
	{
		public class TarifId
		{
			public int FournisseurId { get; set; }

			public string ProduitId { get; set; }

			public DateTime DateDebut { get; set; }

			/// <summary>
			/// Expects a fixed layout: characters 0–4 are the numeric supplier id, 5–13 the product
			/// id, and the rest a yyMMdd start date; shorter input makes Substring throw.
			/// </summary>
			public static TarifId FromString(string id)
			{
				return new TarifId
				{
					FournisseurId = Convert.ToInt32(id.Substring(0, 5)),
					ProduitId = id.Substring(5, 9),
					DateDebut = DateTime.ParseExact(id.Substring(14), "yyMMdd", CultureInfo.InvariantCulture)
				};
			}
		}

		public static string PrixAffiche6(this decimal prix)
		{
			return prix.ToString(CalculsHelper.FormatagePrix6Decimales);
		}

		public static string PrixAffiche(this decimal prix)
		{
			return prix.ToString(CalculsHelper.FormatagePrix);
		}

		/// <summary>
		/// Convert.ToDecimal uses the current thread culture, so the decimal separator in the text
		/// must match it.
		/// </summary>
		public static string PrixAffiche(this string prix)
		{
			return Convert.ToDecimal(prix).ToString(CalculsHelper.FormatagePrix);
		}

		public static string PrixAfficheAvecSymbole(this decimal prix)
		{
			return prix.ToString(CalculsHelper.FormatagePrixAvecSymbole);
		}

		/// <summary>
		/// A null rate means the price is only rounded. Otherwise the price is divided by the rate,
		/// so 10 with a rate of 1.25 gives 8 before ArrondiVELTAVIK6, and a zero rate throws.
		/// </summary>
		public static decimal ApplicationTaux(decimal prixAchat, FournisseurTauxValeur ftv)
		{
			if (ftv == null)
			{
				return prixAchat.ArrondiVELTAVIK6();
			}
			return (prixAchat / ftv.Taux).ArrondiVELTAVIK6();
		}

		public static decimal ApplicationTva(this decimal prixAchatHt, decimal tauxTva)
		{
			// tauxTva is a percentage: 100 at 5.5 gives 100 × 1.055 = 105.5 before rounding.
			decimal result = (prixAchatHt * ((decimal)1 + tauxTva / 100m)).ArrondiVELTAVIK6();
			return result;
		}

		public static decimal ObtenirPrix(Tarif tarif, IUtilisateur utilisateur)
		{
			if (tarif.EstSansTaux || tarif.EstTarifFinal)
			{
				return tarif.PrixAchat;
			}
			return ObtenirPrix(tarif, utilisateur.TauxId);
		}

		public static decimal ObtenirPrix(this Tarif tarif, string tauxId)
		{
			if (tarif.EstSansTaux || tarif.EstTarifFinal)
			{
				return tarif.PrixAchat;
			}
			return ObtenirPrix(tarif.PrixAchat, tauxId, tarif.Fournisseur);
		}

		internal static decimal ObtenirPrix(decimal prixAchat, FournisseurTauxValeur taux)
		{
			decimal result = ApplicationTaux(prixAchat, taux);
			return result;
		}

		internal static decimal ObtenirPrix(decimal prixAchat, IUtilisateur utilisateur, FournisseurAbstrait fournisseur)
		{
			// Without a user no rate is applied, and the price is only rounded.
			return (utilisateur != null) ? ObtenirPrix(prixAchat, utilisateur.TauxId, fournisseur) : ApplicationTaux(prixAchat, null);
		}

		public static decimal ObtenirPrix(decimal prixAchat, string tauxId, FournisseurAbstrait fournisseur)
		{
			if (string.IsNullOrEmpty(tauxId))
			{
				tauxId = "1";
			}
			// Rate id "1", which is also used for a null or empty id, builds a neutral rate of 1.0
			// for the supplier. Any other id must exist in fournisseur.Taux, or First throws.
			FournisseurTauxValeur ftv = (!(tauxId == "1")) ? fournisseur.Taux.First((FournisseurTauxValeur x) => x.TauxId == tauxId) : new FournisseurTauxValeur(fournisseur.FournisseurId, tauxId, 1.0m);
			return ApplicationTaux(prixAchat, ftv);
		}

		internal static decimal ObtenirPrix(decimal prixAchat, string tauxId, IEnumerable<FournisseurTauxValeur> valeursTaux)
		{
			// Single throws when the id is absent or listed more than once.
			FournisseurTauxValeur ftv = valeursTaux.Single((FournisseurTauxValeur x) => x.TauxId == tauxId);
			return ApplicationTaux(prixAchat, ftv);
		}

		public static decimal MultiplicationPrix(this decimal prix, decimal multiplicateur, decimal? multiplicateur2 = null)
		{
			// The price is rounded before multiplying and the product is rounded again with
			// ArrondiVELTAVIK; for example, 2 × 3 × 0.5 gives 3 before that final rounding.
			decimal prixAchatHt = prix.ArrondiVELTAVIK6() * multiplicateur;
			if (multiplicateur2.HasValue)
			{
				prixAchatHt *= multiplicateur2.Value;
			}
			return prixAchatHt.ArrondiVELTAVIK();
		}

		public static decimal QuantiteSelonPCB(decimal demande, Tarif tarif)
		{
			return QuantiteSelonPCB(demande, tarif.PCB);
		}

		public static decimal QuantiteSelonPCB(this decimal demande, decimal pCB)
		{
			// Rounds the request up to whole packs: 7 with a PCB of 3 gives ceiling(2.33) × 3 = 9,
			// and a PCB of zero throws.
			decimal qtet = Math.Ceiling(demande / pCB) * pCB;
			return qtet;
		}

		public static void CalculerPrixPour(this Tarif t, string mercurialeUser)
		{
			// Only raw supplier prices, which vary with the rate, are computed; afterwards the type
			// changes to calculated, so a second call leaves the price alone.
			if (mercurialeUser != null && t != null && t.TypeTarif == ETypeTarif.Fournisseur)
			{
				t.PrixAchat = ObtenirPrix(t, mercurialeUser);
				t.TypeTarif = ETypeTarif.FournisseurCalcule;
			}
		}
	}
}
