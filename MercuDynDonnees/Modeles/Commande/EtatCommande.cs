/*
 * Defines order states: string ids for a few known states, the EtatCommande lookup pairing a state
 * id with a description, and EtatParCommande rows that attach a state to an order with the time it
 * was assigned and an optional end time. Both entity types turn a sequence of themselves into
 * concatenated INSERT text by filling a template per item. EtatParCommande also provides its own
 * template, whose placeholders match its filler.
 */
using MercuDynDonnees.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Commande
{
    public static class ConstantesEtatsCommandes
    {
        public static string PourHodis = "PourHodis";
        public static string HodisFait = "HodisFait";
        public static string EnAttenteValidationGestion = "EnAttenteValidationGestion";

    }

    public class EtatCommande
    {
        public EtatCommande()
        {
        }

        public EtatCommande(string etatCommandeId, string description)
        {
            EtatCommandeId = etatCommandeId;
            Description = description;
        }


        /// <summary>
        /// Key limited to 50 characters, which the constant ids above fit within.
        /// </summary>
        [Key, Required, StringLength(50)]
        public string EtatCommandeId { get; set; }

        [Required, StringLength(80)]
        public string Description { get; set; }

        private string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery.RemplacerParametreChaine("@0", this.EtatCommandeId)
                       .RemplacerParametreChaine("@1", this.Description) + Environment.NewLine;
        }


        /// <summary>
        /// An empty sequence gives an empty string; unlike Commande's version, no final newline is
        /// added after the per-item ones.
        /// </summary>
        public static string GenererRequetesInsertion(IEnumerable<EtatCommande> donnees, string query)
        {
            string requeteInsertionTableProduite = string.Empty;

            foreach (EtatCommande Etat in donnees)
            {
                requeteInsertionTableProduite = requeteInsertionTableProduite + Etat.RemplirSqlTemplateInsertion(query);

            }

            return requeteInsertionTableProduite;
        }


    }

    public class EtatParCommande
    {
        /// <summary>
        /// AffecteLe defaults to the current time; the two-argument constructor chains here, so it
        /// gets the same default.
        /// </summary>
        public EtatParCommande()
        {
            AffecteLe = DateTimeOffset.Now;
        }

        public EtatParCommande(string etatCommandeId, string commandeId)
            : this()
        {
            EtatCommandeId = etatCommandeId;
            CommandeId = commandeId;
        }

        [Key]
        public int Id { get; set; }

        [Required]
        public string EtatCommandeId { get; set; }

        public virtual EtatCommande EtatCommande { get; set; }

        [Required]
        public string CommandeId { get; set; }

        public DateTimeOffset AffecteLe { get; set; }

        /// <summary>
        /// Null means no end time has been recorded for this state.
        /// </summary>
        public DateTimeOffset? TermineLe { get; set; }

        /// <summary>
        /// Placeholders follow the column order of SqlPourInsertion, with Id first and the two
        /// dates last.
        /// </summary>
        private string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery.RemplacerParametreEntier("@0", Id)
                       .RemplacerParametreChaine("@1", EtatCommandeId)
                       .RemplacerParametreChaine("@2", CommandeId)
                       .RemplacerParametreDate("@3", AffecteLe, true)
                       .RemplacerParametreDate("@4", TermineLe, true) + Environment.NewLine;
        }

        [JsonIgnore, IgnoreDataMember]
        public static string SqlPourInsertion => "INSERT INTO EtatParCommandes (Id,EtatCommandeId,CommandeId,AffecteLe,TermineLe) VALUES (@0,@1,@2,@3,@4)";

        public static string GenererRequetesInsertion(IEnumerable<EtatParCommande> donnees, string query)
        {
            string requeteInsertionTableProduite = string.Empty;

            foreach (EtatParCommande Etat in donnees)
            {
                requeteInsertionTableProduite = requeteInsertionTableProduite + Etat.RemplirSqlTemplateInsertion(query);
            }

            return requeteInsertionTableProduite;
        }

    }
}
