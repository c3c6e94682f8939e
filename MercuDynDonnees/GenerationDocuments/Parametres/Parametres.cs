/*
 * Holds the option objects passed to the document generators. ParametresCommuns carries the output
 * format flags, the target path and a print date. ParametresBPU, ParametresMercuPapier and
 * ParametresBDC extend it with their own options, and ParametresEnvoiBDC adds a sender and a
 * message to the order-form options. Most constructors chain into one another, so shared
 * assignments happen in one place and later steps in a chain overwrite values set earlier.
 */
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MercuDynDonnees.GenerationDocuments.Parametres
{
    public class ParametresBPU : ParametresCommuns
    {
        public ParametresBPU(string cheminFichesTechniques = null, bool sortieEnPdf = false, bool sortieExcel = true, string cheminDocument = null)
            : base(sortieEnPdf, sortieExcel, cheminDocument)
        {
            CheminFichesTechniques = cheminFichesTechniques;
        }

        /// <summary>
        /// Starts as an empty list rather than null, so the Any() check below meets null only if a
        /// caller assigns it.
        /// </summary>
        public List<FournisseurTauxValeur> TauxParMercuriale { get; set; } = new List<FournisseurTauxValeur>();
        public string CheminFichesTechniques { get; set; }
        public bool AjouterColonnesPrixRhabilles
        {
            // Reports true only when the flag was set and at least one rate is listed. An empty
            // TauxParMercuriale disables the columns whatever value was assigned.
            get => _ajouterColonnesPrixRhabilles && TauxParMercuriale.Any();
            set => _ajouterColonnesPrixRhabilles = value;
        }

        private bool _ajouterColonnesPrixRhabilles = false;
    }

    public class ParametresEnvoiBDC : ParametresBDC
    {
        /// <summary>
        /// Emetteur and Message stay null, and FournisseurIds is not created because the base
        /// parameterless constructor is used.
        /// </summary>
        public ParametresEnvoiBDC()
        {
        }

        public ParametresEnvoiBDC(int fournisseurId, bool a3, bool trierAlpha, bool imprimerTitreCommande, bool imprimerControleAReception, DateTime dateImpression, bool sortieEnPDF, bool sortieExcel, string cheminDocument, bool imprimerTVA, string emetteur, string message)
            : base(fournisseurId, a3, trierAlpha, imprimerTitreCommande, imprimerControleAReception, dateImpression, sortieEnPDF, sortieExcel, cheminDocument, imprimerTVA)
        {
            Emetteur = emetteur;
            Message = message;
        }

        public ParametresEnvoiBDC(List<int> fournisseursIds, bool a3, bool trierAlpha, bool imprimerTitreCommande, bool imprimerControleAReception, DateTime dateImpression, bool sortieEnPDF, bool sortieExcel, string cheminDocument, bool imprimerTVA, string emetteur, string message)
            : base(fournisseursIds, a3, trierAlpha, imprimerTitreCommande, imprimerControleAReception, dateImpression, sortieEnPDF, sortieExcel, cheminDocument, imprimerTVA)
        {
            Emetteur = emetteur;
            Message = message;
        }

        public string Emetteur { get; set; }
        public string Message { get; set; }
    }

    public class ParametresMercuPapier : ParametresCommuns
    {
        public ParametresMercuPapier(IEnumerable<FamilleOuGamme> familles, DateTime dateConsidere, bool sortieEnPdf, bool sortieExcel, string cheminDocument)
            : base(sortieEnPdf, sortieExcel, cheminDocument)
        {
            DateImpression = dateConsidere;
            // ToList copies the sequence into a new list, so later changes to the caller's
            // sequence are not seen. A null familles throws here.
            Familles = familles.ToList();
        }

        public List<FamilleOuGamme> Familles { get; set; }
    }

    /// <summary>
    /// The debugger shows an instance by its two output flags, for example "PDF:True Xlsx:False".
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("PDF:{SortieEnPDF} Xlsx:{SortieXlsx}")]
    public class ParametresCommuns
    {
        /// <summary>
        /// Defaults to the moment of construction. BDC constructors overwrite it with the date they
        /// receive, converted implicitly from DateTime.
        /// </summary>
        public DateTimeOffset DateImpression { get; set; } = DateTimeOffset.Now;
        public ParametresCommuns()
        {
        }

        public ParametresCommuns(bool sortieEnPDF, bool sortieXlsx)
        {
            SortieEnPDF = sortieEnPDF;
            SortieXlsx = sortieXlsx;
            CheminDocument = null;
        }

        /// <summary>
        /// The path-only constructor runs first and forces SortieXlsx to true; the body then
        /// replaces it, so the sortieXlsx argument wins.
        /// </summary>
        public ParametresCommuns(bool sortieEnPDF, bool sortieXlsx, string cheminDocument)
            : this(cheminDocument)
        {
            SortieEnPDF = sortieEnPDF;
            SortieXlsx = sortieXlsx;
        }

        public ParametresCommuns(string cheminDocument)
        {
            DateImpression = DateTimeOffset.Now;
            SortieXlsx = true;
            CheminDocument = cheminDocument; 
        }

        public string CheminDocument { get; set; }
        public bool SortieEnPDF { get; set; }
        public bool SortieXlsx { get; set; }
        /// <summary>
        /// No constructor sets SortieXls, so it stays false unless assigned.
        /// </summary>
        public bool SortieXls { get; set; }
    }

    public class ParametresBDC : ParametresCommuns
    {
        /// <summary>
        /// La liste des Id doit être renseignée à part.
        /// </summary>
        public ParametresBDC(bool imprimerControle, DateTime dateImpression, string cheminDocument)
            : base(sortieEnPDF: true, sortieXlsx: false, cheminDocument)
        {
            ImprimerControleAReception = imprimerControle;
            DateImpression = dateImpression;
            FournisseurIds = new List<int>();
        }

        /// <summary>
        /// FournisseurIds is not created here, so it stays null until a list is assigned, and
        /// calling Add before that throws.
        /// </summary>
        public ParametresBDC()
        {
        }

        public ParametresBDC(bool imprimerControleAReception, DateTime dateImpression, bool sortieEnPDF, bool sortieExcel, string cheminDocument)
            : base(sortieEnPDF, sortieExcel, cheminDocument)
        {
            ImprimerControleAReception = imprimerControleAReception;
            DateImpression = dateImpression;
            FournisseurIds = new List<int>();
        }

        /// <summary>
        /// Chain order: this form calls the five-argument one, which creates FournisseurIds and
        /// sets the date. The nine- and ten-argument forms then build on this one in turn.
        /// </summary>
        public ParametresBDC(bool imprimerTitreCommande, bool imprimerControleAReception, DateTime dateImpression, bool sortieEnPDF, bool sortieExcel, string cheminDocument)
            : this(imprimerControleAReception, dateImpression, sortieEnPDF, sortieExcel, cheminDocument)
        {
            ImprimerTitreCommande = imprimerTitreCommande;
        }

        public ParametresBDC(bool a3, bool trierAlpha, bool imprimerTitreCommande, bool imprimerControleAReception, DateTime dateImpression, bool sortieEnPDF, bool sortieExcel, string cheminDocument, bool imprimerTVA)
            : this(imprimerTitreCommande, imprimerControleAReception, dateImpression, sortieEnPDF, sortieExcel, cheminDocument)
        {
            TrierAlpha = trierAlpha;
            A3 = a3;
            ImprimerTVA = imprimerTVA;
        }

        public ParametresBDC(int fournisseurId, bool a3, bool trierAlpha, bool imprimerTitreCommande, bool imprimerControleAReception, DateTime dateImpression, bool sortieEnPDF, bool sortieExcel, string cheminDocument, bool imprimerTVA)
            : this(a3, trierAlpha, imprimerTitreCommande, imprimerControleAReception, dateImpression, sortieEnPDF, sortieExcel, cheminDocument, imprimerTVA)
        {
            // The list already exists because the chain passed through the constructor that
            // creates it, so the single id becomes its only entry.
            FournisseurIds.Add(fournisseurId);
        }
        public ParametresBDC(List<int> fournisseursIds, bool a3, bool trierAlpha, bool imprimerTitreCommande, bool imprimerControleAReception, DateTime dateImpression, bool sortieEnPDF, bool sortieExcel, string cheminDocument, bool imprimerTVA)
            : this(a3, trierAlpha, imprimerTitreCommande, imprimerControleAReception, dateImpression, sortieEnPDF, sortieExcel, cheminDocument, imprimerTVA)
        {
            // The caller's list replaces the one the chain created. Both then refer to the same
            // list object, so later changes on either side are visible to the other.
            FournisseurIds = fournisseursIds;
        }

        public bool ImprimerControleAReception { get; set; }
        public bool ImprimerTitreCommande { get; set; }
        public bool TrierAlpha { get; set; }
        public bool A3 { get; set; }
        public List<int> FournisseurIds { get; set; }
        public bool ImprimerTVA { get; set; }
    }
}
