/*
 * Local supplier type built on FournisseurAbstrait, with its assignment links and a list of
 * business validation messages. RemplirSqlTemplateInsertion writes one INSERT line for the
 * Fournisseurs table and sets the Discriminator literal 'FournisseurLocal'.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Data.Entity;
using System.Globalization;
using IxneRo;
using MercuDynDonnees.Modeles.Utilisateur;
using System.Data.Entity.Validation;
using MercuDynDonnees.Helpers;
using IxneRo.Enumerations;
using Dapper.Contrib.Extensions;

namespace MercuDynDonnees.Modeles.Fournisseurs
{
    [DebuggerDisplay("{FournisseurId} {RaisonSociale}")]
    public class FournisseurLocal : FournisseurAbstrait
	{
		#region "Constructeurs"

		/// <summary>
		/// Marked Obsolete so that callers get a compiler warning. The three-argument constructor
		/// passes its values on to the base class.
		/// </summary>
		[Obsolete]
		public FournisseurLocal() { }

        public FournisseurLocal( decimal francoPort,  string raisonSociale,  string nomcourt):base(francoPort,raisonSociale,nomcourt)
		{
		}
		#endregion
		#region "Navigation (JSON ignore)"

		[JsonIgnore]
		public virtual List<MercuDynDonnees.Modeles.Fournisseurs.FournisseurLocalAffecteA> Affectations { get; set; }
		#endregion
		/// <summary>
		/// Replaces the stored messages rather than appending to them. A null list makes AddRange
		/// throw ArgumentNullException after the old messages have already been cleared.
		/// </summary>
		public void  RemplirValidationPar( List<string> listeErreur )
		{
			ErreurValidationMetier.Clear();
            ErreurValidationMetier.AddRange(listeErreur);
        }
        public void EffacerErreurValidationMetier()
        {
            ErreurValidationMetier.Clear();
        }

        public string RemplirSqlTemplateInsertion()
        {
            // The column list must keep the same order as the values added below, with
            // FournisseurId last.
            string sql = "INSERT INTO[dbo].[Fournisseurs]([Actif],[FrancoPort],[RaisonSociale],[NomCourt],[Discriminator],[Adresse1],[Adresse2],[Adresse3],[CodePostal],[Ville],[Contact],[Email],[Tel],[DonneesSupplementaires],[Fax],[Siret],FournisseurId) VALUES(";
            // FrancoPort uses InvariantCulture so the decimal separator is a point: 12.5 is
            // written as 12.5, not as 12,5, which would split the value into two under a French
            // culture.
            sql += ExtensionsSynchro.VersBit(Actif) + "," + this.FrancoPort.ToString( CultureInfo.InvariantCulture) +","+ ExtensionsSynchro.ChaineSQL(RaisonSociale) + "," +
                ExtensionsSynchro.ChaineSQL(NomCourt) + ",'FournisseurLocal',"+ ExtensionsSynchro.ChaineSQL(Adresse1) + "," +
                ExtensionsSynchro.ChaineSQL(Adresse2) + "," + ExtensionsSynchro.ChaineSQL(Adresse3) + "," + ExtensionsSynchro.ChaineSQL(CodePostal) + "," +
                ExtensionsSynchro.ChaineSQL(Ville) + "," + ExtensionsSynchro.ChaineSQL(Contact) + "," + ExtensionsSynchro.ChaineSQL(Email);
            // The format string closes the VALUES parenthesis after Fax, Siret and the integer
            // FournisseurId.
            sql += "," + ExtensionsSynchro.ChaineSQL(Tel) + "," + ExtensionsSynchro.ChaineSQL(DonneesSupplementaires) + "," + string.Format("{0},{1},{2})" , ExtensionsSynchro.ChaineSQL(Fax),ExtensionsSynchro.ChaineSQL(Siret), FournisseurId);
            sql += Environment.NewLine;
            return sql;
        }
    }
}
