/*
 * Carries one tariff row read from a supplier's Excel import: prices and pack size are kept as raw
 * strings, and error, deletion and change flags are attached. The reference setter trims its value
 * and turns an empty result into null, so a blank or whitespace-only reference counts as missing.
 * The supplier designation is only trimmed, so it can stay an empty string.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using IxneRo.Infrastructure;

namespace MercuDynDonnees.Helpers.Importations
{
    [DebuggerDisplay("{ProduitId} {DesignationProduit} {PrixAchat}€ Del:{Deleted} Error:{Error}")]
    public class TarifFromExcel
    {
        private string _reference;
        private string _designationFournisseur;

        public int FournisseurId { get; set; }

        [Display(Name = "ProduitID")]
        public string ProduitId { get; set; }

        public string DesignationProduit { get; set; }
        public string UC { get; set; }
        public string Marque { get; set; }

        public string Reference
        {
            get { return _reference; }
            set
            {
                // "  AB12 " is stored as "AB12", while "   " becomes null.
                _reference = value?.Trim();
                if (_reference == string.Empty)
                {
                    _reference = null;
                }
            }
        }

        public string PCB { get; set; }
        public string PrixAchat { get; set; }
        public string PrixPCB { get; set; }
        public string DesignationFournisseur
        {
            get { return _designationFournisseur; }
            set
            {
                _designationFournisseur = value?.Trim();
            }
        }
        /// <summary>
        /// Records which row of the imported sheet the values came from.
        /// </summary>
        public int NumeroDeLigne { get; set; }
        public string FicheTechnique { get; set; }

        public bool Deleted { get; set; }
        public ExcelErreur Erreur { get; set; }
        public bool Error { get; set; }
        public bool PropoAModifier { get; set; }
    }
}
