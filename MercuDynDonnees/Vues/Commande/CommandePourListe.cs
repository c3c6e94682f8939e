/*
 * Read-only list row for an order, built from order models by DeCommandes, which copies the
 * headline fields and turns each state record into a VueEtatCommande. The state list drives the
 * derived properties: FiltreSurEtatHodis and FiltreSurEtatValidation reduce Etats to one label
 * each, and EstTerminee combines those two labels. Because the class carries DataContract, the
 * data contract serializer writes only the DataMember properties, so TotalTTC and the computed
 * texts are not written.
 */
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Commande;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MercuDynDonnees.Vues.Commande
{
    [DataContract]
    public class CommandePourListe : CommandeMinimale
    {
        [DataMember]
        public DateTimeOffset DateCreation { get; set; }
        [DataMember]
        public DateTimeOffset DateModification { get; set; }
        [DataMember]
        public int NbLignes { get; set; }
        [DataMember]
        public int NbLignesTotal { get; set; }
        /// <summary>
        /// Shows done over total lines, for example NbLignes 3 and NbLignesTotal 10 give "3 / 10".
        /// </summary>
        public string TexteNbLignes
        {
            get { return string.Format("{0} / {1}", this.NbLignes, this.NbLignesTotal); }
        }
        [DataMember]
        public decimal Total { get; set; }
        public decimal TotalTTC { get; set; }
        [JsonIgnore]
        public string TotalFormateAvecSymbole { get { return TarifHelper.PrixAfficheAvecSymbole(Total); } }
        [DataMember]
        public string Etablissement { get; set; }

        /// <summary>
        /// With Nom "A" and the counts above, this gives "A - dd/MM/yyyy (3 / 10)"; the "/" in the
        /// format is the current culture's date separator.
        /// </summary>
        public string IntitulePourCombo
        {
            get
            {
                return this.Nom + " - "
                    + DateCreation.ToString("dd/MM/yyyy") +
                     " (" + TexteNbLignes + ")";
            }
        }

        /// <summary>
        /// HodisFait is checked first, so an order holding both states reports HodisFait; with
        /// neither state it returns null.
        /// </summary>
        public string FiltreSurEtatHodis
        {
            get
            {
                if (Etats.Any(x => x.Etat == ConstantesEtatsCommandes.HodisFait))
                {
                    return ConstantesEtatsCommandes.HodisFait;
                }
                else if (Etats.Any(x => x.Etat == ConstantesEtatsCommandes.PourHodis))
                {
                    return ConstantesEtatsCommandes.PourHodis;
                }
                else return null;
            }
        }

        /// <summary>
        /// An open validation state, meaning TermineLe is null, wins over a closed one; with no
        /// validation state it returns an empty string rather than null.
        /// </summary>
        public string FiltreSurEtatValidation
        {
            get
            {
                if (Etats.Any(x=>x.Etat ==  ConstantesEtatsCommandes.EnAttenteValidationGestion
                    && !x.TermineLe.HasValue))
                {
                    return "En Validation";
                } else if (Etats.Any(x=>x.Etat ==  ConstantesEtatsCommandes.EnAttenteValidationGestion 
                    && x.TermineLe.HasValue))
                {
                    return "Validé";
                }
                else return "";
            }
        }

        /// <summary>
        /// True as soon as either the Hodis label is HodisFait or the validation label is "Validé".
        /// </summary>
        public bool EstTerminee
        {
            get
            {
                return FiltreSurEtatHodis == ConstantesEtatsCommandes.HodisFait
                    || FiltreSurEtatValidation == "Validé"
                    ;
            }

        }

        [DataMember]
        public List<VueEtatCommande> Etats { get; set; } = new List<VueEtatCommande>();

        /// <summary>
        /// Returns true on the first searched state present in Etats; it returns false for an empty
        /// argument list.
        /// </summary>
        public bool AEtatParmi(params string[] etatsAChercher)
        {
            foreach (var etat in etatsAChercher)
            {
                if(Etats.Any(x=>x.Etat==etat))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// DateModification is not set here and keeps its default value.
        /// </summary>
        public static List<CommandePourListe> DeCommandes(List<Modeles.Commande.Commande> commandes)
        {
            List<CommandePourListe> reponses = new List<CommandePourListe>();

            foreach (var commande in commandes)
            {
                CommandePourListe cpl = new CommandePourListe()
                {
                    CommandeId = commande.Id,
                    Nom = commande.Nom,
                    DateCreation = commande.DateCreation,
                    NbLignes = commande.NbLignes,
                    NbLignesTotal = commande.NbLignesTotal,
                    Total = commande.Total,
                    TotalTTC = commande.TotalTTC,
                    Etablissement = commande.Etablissement.RaisonSociale,
                    Etats = commande.Etats?.Select(e => new VueEtatCommande { Etat = e.EtatCommandeId, AffecteLe = e.AffecteLe, TermineLe = e.TermineLe }).ToList() ?? new List<VueEtatCommande>()
                };

                reponses.Add(cpl);
            }
            return reponses;
        }

    }
}
