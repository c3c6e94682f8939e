/*
 * Entity for a gamme that turns its Code into upper case without accents and can write itself as a
 * T-SQL INSERT line. GenererRequetesInsertion reads every gamme from the context and joins their
 * INSERT lines into one script. The INSERT writes only Code, Nom, Actif, Indice and the explicit
 * Id. ConditionsRevisions, FicheTechniqueObligatoire and EstExclusive are left out of the script.
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Diagnostics;
using System.Data.Entity;
using IxneRo;
using IxneRo.Enumerations;
using MercuDynDonnees.Modeles.Utilisateur;
using System.Data.Entity.Validation;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.Modeles.Familles
{
	[DebuggerDisplay("{Id} {Code} {Nom} {Actif}")]
    public class Gamme : ICommunFamilleGamme
    {
		private string _code;
		#region "Constructeurs"

		/// <summary>
		/// New gammes start active and exclusive here, because the DefaultValue attributes do not
		/// set values themselves.
		/// </summary>
		public Gamme()
		{
		    Actif = true;
            EstExclusive = true;
		}

        [DefaultValue(1)]
        public bool EstExclusive { get; set; }
	    public Gamme( string code, string designation, int indice):
            this()
	    {
	        Code = code;
	        Nom = designation;
	        Indice = indice;
	    }
		#endregion
		#region "Propriétés"

		[Key()]
		public int Id { get; set; }

		[StringLength(10, MinimumLength = 3), Required()]
		public string Code {
            get
            {
                return this._code;
            }
            // The conversion runs on every assignment, including when EF loads rows, so Code is
            // always read back in its converted form.
            set
            {
                //code en majuscule sans accent, la casse dépend du SGBD !
                this._code = value.EnleverAccents().ToUpper();
            }
            
        }
		[StringLength(50, MinimumLength = 3), Required()]
        public string Nom { get; set; }
        [DisplayName("Statut"),DefaultValue(1)]
        public bool Actif { get; set; }
        public int Indice { get; set; }

        public string ConditionsRevisions { get; set; }
        [DefaultValue(1)]
        public bool FicheTechniqueObligatoire { get; set; }

        #endregion

        #region "Remplir la requete SQL"

        public string RemplirSqlTemplateInsertion()
        {
            const string sqlTemplate = @"INSERT [dbo].[Gammes]([Code],[Nom],[Actif],[Indice],[Id]) VALUES(@0,@1,@2,@3,@4)";

            string sql = (sqlTemplate.RemplacerParametreChaine("@0", Code)
                .RemplacerParametreChaine("@1", Nom)
                .RemplacerParametreBool("@2", Actif)
                .RemplacerParametreEntier("@3", Indice)
                .RemplacerParametreEntier("@4", Id)) + Environment.NewLine;

            return sql;
        }

	    #endregion
		#region "Statics"

        /// <summary>
        /// Uses AsNoTracking so the loaded gammes are not added to the change tracker. An empty
        /// table gives an empty string.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contextDb)
        {
            string sql = string.Empty;
            foreach (var gamme in contextDb.Gammes.AsNoTracking())
            {
                sql += gamme.RemplirSqlTemplateInsertion();
            }

            return sql;

        }

	    #endregion
	}

}
