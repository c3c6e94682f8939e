/*
 * Models a supplier-side user with civility, name, job title, phone numbers, validity dates and
 * links to the suppliers it manages, and renders it as SQL insert text. GenererRequetesInsertion
 * loads exactly one such user, detaches it from the context and fills the template through
 * RemplirSqlTemplateInsertion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using IxneRo;
using IxneRo.Interface;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Utilisateur
{
    public class UtilisateurFournisseur : IUtilisateurFournisseur, IObjetUtilisateur
    {
        /// <summary>
        /// Dates default to today's local date and the shared default end date, the same way as for
        /// a client user.
        /// </summary>
        public UtilisateurFournisseur()
        {
            DateDebut = DateTimeOffset.Now.Date;
            DateFin = ConstantesGeneriques.DateFinParDefaut;
        }

        public UtilisateurFournisseur(int utilisateurId) : this()
        {
            UtilisateurId = utilisateurId;
        }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int UtilisateurId { get; set; }

        [Required]
        public ECivilite Civilite { get; set; }

        [Required]
        public string Nom { get; set; }
        public string Prenom { get; set; }
        public string Fonction { get; set; }

        [Required]
        public DateTime DateDebut { get; set; }

        [Required]
        public DateTime DateFin { get; set; }

        public virtual List<FournisseurGerePar> AssociationFournisseurs { get; set; }

        /// <summary>
        /// A phone must have 10 to 12 characters when set; a null value passes this length check.
        /// </summary>
        [StringLength(12, MinimumLength = 10)]
        [DisplayName("Téléphone principal")]
        public string Telephone { get; set; }

        [StringLength(12, MinimumLength = 10)]
        [DisplayName("Téléphone secondaire")]
        public string Telephone2 { get; set; }

        /// <summary>
        /// Not mapped to the database, so it stays null unless code assigns it.
        /// </summary>
        [NotMapped]
        public List<FournisseurAbstrait> Fournisseurs { get; set; }

        public bool EstToujoursValide()
        {
            // Valid from DateDebut to DateFin, with both days included.
            return (DateDebut <= DateTimeOffset.Now.Date) && (DateFin >= DateTimeOffset.Now.Date);
        }

        public bool ListeAffilies { get; set; }

        public string RemplirSqlTemplateInsertion(string baseQuery)
        {
            // Only the id, names, job title and the two dates go into placeholders @0 to @5;
            // civility, phones and ListeAffilies are not part of the insert text.
            return baseQuery
                .RemplacerParametreEntier("@0", UtilisateurId)
                .RemplacerParametreChaine("@1", Nom)
                .RemplacerParametreChaine("@2", Prenom)
                .RemplacerParametreChaine("@3", Fonction)
                .RemplacerParametreDate("@4", DateDebut, false)
                .RemplacerParametreDate("@5", DateFin, false);
        }

        public static string GenererRequetesInsertion(MercuDynContexte contexte, string sql, int utilisateurId)
        {
            // Single throws when no user or several users match the id.
            var user = contexte.UtilisateursFournisseurs.Single(x => x.UtilisateurId == utilisateurId);
            contexte.Entry(user).State = EntityState.Detached;
            return user.RemplirSqlTemplateInsertion(sql);
        }
    }
}
