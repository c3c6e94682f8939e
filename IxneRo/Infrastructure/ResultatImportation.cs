using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace IxneRo.Infrastructure
{
    /// <summary>
    /// Objet contenant une ligne d'erreur Excel
    /// </summary>
    [DataContract()]
    public class ExcelErreur
    {
        public ExcelErreur(string fichier, int ligne, string messageErreur)
        {
            this.Fichier = fichier;
            this.Ligne = ligne;
            this.MessageErreur = messageErreur;
        }

        public ExcelErreur()
        {
        }

        [DataMember]
        public string Fichier { get; set; }
        [DataMember]
        public int Ligne { get; set; }
        [DataMember]
        public string MessageErreur { get; set; }

        /// <summary>
        /// Redefinition pour affichage html
        /// </summary>
        public override string ToString()
        {
            return string.Empty
                    + (!string.IsNullOrWhiteSpace(this.Fichier) ? "Fichier : <strong>" + this.Fichier + "</strong>" : string.Empty)
                    + (this.Ligne > 0 ? " Ligne : <strong>" + this.Ligne.ToString() + "</strong>" : string.Empty)
                    + (!string.IsNullOrWhiteSpace(this.Fichier) ? "<br />" : string.Empty)
                    + "Erreur : <strong>" + this.MessageErreur + "</strong>";
        }
    }

    /// <summary>
    /// Resultat d'une importation de fichier
    /// </summary>
    [DataContract()]
    public class ResultatImportation
    {
        /// <summary>
        /// DataContractSerializer runs neither constructors nor initializers, so a list absent from
        /// the payload stays null after deserialization. The counts and EstOk are not data members
        /// and are not transmitted.
        /// </summary>
        public ResultatImportation()
        {
            Informations = new List<string>();
        }

        [DataMember]
        public List<string> TexteErreurs
        {
            get;
            set;
        } = new List<string>();

        /// <summary>
        /// Liste des erreurs liées au fichier Excel
        /// </summary>
        [DataMember]
        public List<ExcelErreur> ExcelErreurs
        {
            get;
            set;
        } = new List<ExcelErreur>();

        [DataMember]
        public List<string> Informations { get; set;}

        /// <summary>
        /// Vraie si il n'y a pas eu d'erreur
        /// </summary>
        public bool EstOk
        {
            // Informations do not count as errors.
            get { return !TexteErreurs.Any() && !ExcelErreurs.Any(); }
        }

        /// <summary>
        /// Nombre de lignes ajoutées/importées
        /// </summary>
        public int NbAjouts { get; set; }
        /// <summary>
        /// Nombre de lignes modifiées
        /// </summary>
        public int NbModifications { get; set; }
        /// <summary>
        /// Nombre de lignes supprimées
        /// </summary>
        public int NbSuppressions { get; set; }

        /// <summary>
        /// Toutes les erreurs convergées en string
        /// </summary>
        public IReadOnlyList<string> Erreurs
        {
            get
            {
                // ajouter les chaines
                List<string> erreurs = new List<string>();
                // Built anew on each read: text errors first, then the Excel errors in HTML form.
                erreurs.AddRange(TexteErreurs);
                erreurs.AddRange(ExcelErreurs.Select(x=>x.ToString()));

                return erreurs;
            }
        }

        public void NettoyerCompte()
        {
            // Errors and informations are kept.
            NbModifications = NbSuppressions = NbAjouts = 0;
        }

        public void AjouterErreurs(ResultatImportation ris)
        {
            // Counts are not merged, and a null argument throws.
            ExcelErreurs.AddRange(ris.ExcelErreurs);
            TexteErreurs.AddRange(ris.TexteErreurs);
            Informations.AddRange(ris.Informations);
        }
    }
}
