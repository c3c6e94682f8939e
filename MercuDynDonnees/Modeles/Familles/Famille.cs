/*
 * Models a product family: a three-character code, a name, a storage zone, flags for non-food
 * items and for a required technical sheet, an index, and linked supplier references. Codes are
 * normalized on assignment, and both constructors leave the active and technical-sheet flags true.
 * Each family renders its own INSERT statement for the Familles table, and
 * GenererRequetesInsertion reads all families untracked and concatenates those statements.
 */
using IxneRo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.Modeles.Familles
{
    [TrackChanges]
    [DebuggerDisplay("{FamilleId} {Code} {Nom} {Actif}")]
    public class Famille : ICommunFamilleGamme
    {
        private string _code;

        [Key]
        public int FamilleId { get; set; }

        [Required(ErrorMessage = "Le code est obligatoire")]
        [StringLength(3)]
        [MinLength(3)]
        [MaxLength(3)]
        public string Code
        {
            get { return _code; }
            // Every assignment goes through EnleverAccents and then ToUpper, so a code set as
            // "abc" is stored as "ABC".
            set { _code = value.EnleverAccents().ToUpper(); }
        }

        [Required(ErrorMessage = "Le nom de la famille est obligatoire")]
        [StringLength(30)]
        public string Nom { get; set; }

        [Required(ErrorMessage = "La zone de stockage est obligatoire"), StringLength(30), UIHint("ZoneStockageDropDown"), DisplayName("Zone de stockage")]
        public string ZoneStockage { get; set; }

        [DefaultValue(0), DisplayName("Non alimentaire")]
        public bool EstNonAlimentaire { get; set; }

        public string ConditionsRevisions { get; set; }

        [DefaultValue(1), DisplayName("Fiche technique obligatoire")]
        public bool FicheTechniqueObligatoire { get; set; }

        /// <summary>
        /// Sets the same true values that the DefaultValue(1) attributes declare, since those
        /// attributes do not assign anything themselves.
        /// </summary>
        public Famille()
        {
            Actif = true;
            FicheTechniqueObligatoire = true;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so Actif and FicheTechniqueObligatoire start
        /// true here as well.
        /// </summary>
        public Famille(string code, string nom, string zoneStockage) : this()
        {
            Code = code;
            Nom = nom;
            ZoneStockage = zoneStockage;
        }

        [DefaultValue(1), DisplayName("Statut")]
        public bool Actif { get; set; }

        public int Indice { get; set; }

        public virtual List<FournisseurRefSurFamille> Fournisseurs { get; set; }

        /// <summary>
        /// Derived from the key: FamilleId 12 gives "FAM-12", and a family whose id is still 0
        /// gives "FAM-0".
        /// </summary>
        public string IdExterneEasilys => $"FAM-{FamilleId}";

        public string RemplirSqlTemplateInsertion()
        {
            // FamilleId is listed explicitly, so the insert keeps the existing ids.
            string queryProd = "INSERT [dbo].[Familles]([Code],[Nom],[ZoneStockage],[EstNonAlimentaire],[Actif],[Indice],[FamilleId],[ConditionsRevisions],[FicheTechniqueObligatoire])" +
                               " VALUES(@0,@1,@2,@3,@4,@5,@6,@7,@8)";

            // FamilleId is substituted last with a plain Replace, so @6 becomes a bare number such
            // as 7, without going through the helpers.
            queryProd = queryProd.RemplacerParametreChaine("@0", Code).RemplacerParametreChaine("@1", Nom).RemplacerParametreChaine("@2", ZoneStockage)
                .RemplacerParametreBool("@3", EstNonAlimentaire).RemplacerParametreBool("@4", Actif).RemplacerParametreEntier("@5", Indice)
                .RemplacerParametreChaine("@7", ConditionsRevisions).RemplacerParametreBool("@8", FicheTechniqueObligatoire).Replace("@6", FamilleId.ToString())
                + Environment.NewLine;

            return queryProd;
        }

        public static string GenererRequetesInsertion(MercuDynContexte contextDb, Dictionary<Type, string> insertSqlQueries)
        {
            string requeteInsertionTableProduite = string.Empty;

            // Read without tracking; every family is exported, active or not.
            var donnees = contextDb.Familles.AsNoTracking();

            foreach (Famille famille in donnees)
            {
                requeteInsertionTableProduite = requeteInsertionTableProduite + famille.RemplirSqlTemplateInsertion();
            }

            return requeteInsertionTableProduite;
        }
    }
}
