/*
 * Models a purchase order owned by one user and one establishment. It holds order lines,
 * per-supplier detail rows and a state history, and keeps its counts and totals derived from the
 * lines. Each path here that changes lines (adding a line or a product, applying edited view
 * lines, duplicating an order) ends by calling MajTotauxEtDetailsFournisseurs. That method
 * recounts lines, resums totals, refreshes the supplier details and stamps them with the order Id.
 * Order ids combine a timestamp and the user id, chosen under a lock shared by all instances, and
 * the order can render itself into SQL insert text from a template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using IxneRo;
using IxneRo.Interface;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using Newtonsoft.Json;

namespace MercuDynDonnees.Modeles.Commande
{
    [Serializable]
    [TrackChanges]
    [DebuggerDisplay("Commande : {Id} {Total}")]
    public class Commande : MyEntityData, IObjetUtilisateur
    {
        /// <summary>
        /// Passed to DomaineCommande.MiseAjourIDetailCommandeParFournisseur on every total update,
        /// after which each entry is given this order's Id.
        /// </summary>
        [XmlArray(ElementName = "Details"), XmlArrayItem(ElementName = "Detail")]
        public virtual List<CommandeDetailFournisseur> DetailFournisseurs { get; set; } =
            new List<CommandeDetailFournisseur>();

        /// <summary>
        /// Nothing in this class removes lines from this list: deletion sets Deleted, so readers
        /// that need live lines should use the filtered Lignes properties below.
        /// </summary>
        [XmlArray(ElementName = "Lignes"), XmlArrayItem(ElementName = "Ligne")]
        public virtual List<CommandeLigne> Lignes { get; set; } = new List<CommandeLigne>();

        public virtual List<EtatParCommande> Etats { get; set; } = new List<EtatParCommande>();

        /// <summary>
        /// Leaves Id, owner, establishment and DateCreation at their defaults; the other
        /// constructors are the ones that generate an Id.
        /// </summary>
        [Obsolete("pour WCF/EF")]
        public Commande()
        {
        }

        public Commande(int uId, int eId)
        {
            UtilisateurId = uId;
            EtablissementId = eId;
            DateCreation = DateTimeOffset.Now;
            // Must come after UtilisateurId is assigned, because the generated id ends with the
            // user id, e.g. user 42 gives an id ending in -42.
            Id = GenererId();
        }

        /// <summary>
        /// Duplique une commande
        /// </summary>
        /// <param name="source"></param>
        /// <param name="nom"></param>
        /// <param name="dupliquerQuantite"></param>
        /// <param name="dupliquerTarif"></param>
        /// <param name="idEtab"></param>
        public Commande(Commande source, string nom, bool dupliquerQuantite, bool dupliquerTarif, int? idEtab)
        {
            Nom = nom;
            UtilisateurId = source.UtilisateurId;

            // A given establishment places the copy there; null keeps the source order's
            // establishment.
            if (idEtab != null)
            {
                EtablissementId = idEtab.Value;
            }
            else
            {
                EtablissementId = source.EtablissementId;
            }

            // Generated after UtilisateurId is copied, so the new id carries the source order's
            // user.
            Id = GenererId();
            DateCreation = DateTimeOffset.Now;


            // Only lines are copied, each source line (deleted ones included) going through the
            // copy constructor with the quantity and tariff flags; supplier details, states and
            // extra data are not copied.
            foreach (var ligne in source.Lignes)
            {
                Lignes.Add(new CommandeLigne(ligne, dupliquerQuantite, dupliquerTarif));
            }

            // Totals and supplier details are rebuilt from the copied lines rather than taken from
            // the source.
            MajTotauxEtDetailsFournisseurs();
        }

        /// <summary>
        /// Stores a value only when it differs from the given default. Setting an existing key to
        /// the default removes it, and a missing key set to the default is not added. Example: with
        /// {"x":"1"} and default "0", setting x to "0" leaves {}, while setting y to "0" changes
        /// nothing.
        /// </summary>
        public void AjouterModifierDonneesSupplementaires(string cle, string valeur, string valeurParDefaut)
        {
            var modifiee = false;

            // The getter deserializes a fresh dictionary on each access, so edits persist only
            // through the reserialization at the end of this method.
            var donneesSupp = this.DonneesSupplementairesJSon;

            if (donneesSupp.TryGetValue(cle, out var valeurExistante))
            {
                if (valeur != valeurExistante)
                {
                    if (valeur == valeurParDefaut)
                    {
                        donneesSupp.Remove(cle);
                    }
                    else
                    {
                        donneesSupp[cle] = valeur;
                    }

                    modifiee = true;
                }
            }
            else
            {
                if (valeur != valeurParDefaut)
                {
                    donneesSupp.Add(cle, valeur);
                    modifiee = true;
                }
            }

            // Serializing only on change leaves DonneesSupplementaires untouched, null included,
            // when the value already matched.
            if (modifiee)
            {
                this.DonneesSupplementaires = JsonConvert.SerializeObject(donneesSupp);
            }
        }

        [DisplayName("Date de création"), DisplayFormat(DataFormatString = "{0:dd/MM/yyyy}", ApplyFormatInEditMode = true)]
        public DateTimeOffset DateCreation { get; set; }

        [DisplayName("Date de modification"), DisplayFormat(DataFormatString = "{0:dd/MM/yyyy}", ApplyFormatInEditMode = true)]
        public DateTimeOffset DateModification { get; set; }

        /// <summary>
        /// Gets or sets the etablissement.
        /// </summary>
        /// <value>The etablissement.</value>
        [IgnoreDataMember, XmlIgnore]
        public virtual Etablissement Etablissement { get; set; }

        public bool PeutEtreMisAjour { get; set; }

        public int EtablissementId { get; set; }

        [NotMapped, IgnoreDataMember, XmlIgnore]
        public List<CommandeLigne> LignesProduitsValides => Lignes.Where(x => x.Deleted == false && x.QuantiteDemandee > 0).ToList();

        [NotMapped, IgnoreDataMember, XmlIgnore]
        public List<CommandeLigne> LignesProduitsCommandables => Lignes.Where(x => x.Deleted == false && (x.QuantiteDemandee > 0 || x.EstUnCommentaire) && x.FournisseurId != null).ToList();

        [NotMapped, IgnoreDataMember, XmlIgnore]
        public List<CommandeLigne> LignesProduitsPurs => Lignes.Where(x => x.Deleted == false && !x.EstUnCommentaire).ToList();

        /// <summary>
        /// Retourne les lignes non supprimées
        /// </summary>
        [NotMapped, IgnoreDataMember, XmlIgnore]
        public List<CommandeLigne> LignesNonSupprimees => Lignes.Where(x => x.Deleted == false).ToList();

        /// <summary>
        /// Gets or sets the nb lignes total.
        /// </summary>
        /// <value>The nb lignes.</value>
        public int NbLignesTotal { get; set; }

        /// <summary>
        /// Gets or sets the nb lignes.
        /// </summary>
        /// <value>The nb lignes.</value>
        public int NbLignes { get; set; }


        [Required, DisplayName("Nom de la commande"), StringLength(80, MinimumLength = 3)]
        public string Nom { get; set; }

        /// <summary>
        /// Gets or sets the total.
        /// </summary>
        /// <value>The total.</value>
        [DisplayName("Total")]
        public decimal Total { get; set; }

        /// <summary>
        /// Gets or sets the total TTC.
        /// </summary>
        /// <value>The total TTC.</value>
        [DisplayName("Total TTC")]
        public decimal TotalTTC { get; set; }

        public int UtilisateurId { get; set; }

        [Display(Name = "Données JSON")]
        public string DonneesSupplementaires { get; set; }

        [NotMapped, JsonIgnore, IgnoreDataMember, XmlIgnore]
        public Dictionary<string, string> DonneesSupplementairesJSon
        {
            get
            {
                // A null or empty string gives an empty dictionary; otherwise the JSON is parsed
                // again on every access into a new instance.
                return string.IsNullOrEmpty(DonneesSupplementaires) ? new Dictionary<string, string>() :
                    JsonConvert.DeserializeObject<Dictionary<string, string>>(DonneesSupplementaires);
            }
        }

        /// <summary>
        /// Attaches the line to this order and numbers it after the last line in list order, not
        /// after the highest index, then recomputes totals. Example: indices 1, 2, 5 give 6; an
        /// empty list gives 1.
        /// </summary>
        public void AjouterLigne(CommandeLigne cl)
        {
            if (Lignes == null)
            {
                Lignes = new List<CommandeLigne>();
            }

            cl.CommandeId = Id;

            if (Lignes.Count == 0)
            {
                cl.Indice = 1;
            }
            else
            {
                cl.Indice = Lignes.ElementAt(Lignes.Count - 1).Indice + 1;
            }

            Lignes.Add(cl);
            MajTotauxEtDetailsFournisseurs();

        }

        public void AjouterProduit(Tarif tarif, decimal qteDemandee, IUtilisateur utilisateur)
        {
            // The index is computed from the existing lines and handed to the new view line.
            var indiceNouveau = Lignes.ObtenirNouvelIndice();

            var nouveauAjoutLigne = new VueLigneCommande(tarif, qteDemandee, utilisateur, indiceNouveau);

            // The argument is a VueLigneCommande, so the private overload taking that exact type
            // is chosen; it copies the view into a new CommandeLigne.
            this.AjouterLigne(nouveauAjoutLigne);
            MajTotauxEtDetailsFournisseurs();
        }


        /// <summary>
        /// Appliquer les lignes
        /// </summary>
        /// <param name="lignesModifiees">The lignes modifiees.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="ArgumentNullException"></exception>

        public void AppliquerLignes(IEnumerable<VueLigneCommande> lignesModifiees)
        {
            if (Lignes == null)
            {
                Lignes = new List<CommandeLigne>();
            }

            // Thrown after Lignes has already been initialized, so a null list on the order is
            // replaced even when the call fails.
            if (lignesModifiees == null) throw new ArgumentNullException("Aucune ligne");

            // Only lines flagged as changed are processed; FlagSynchro "S" soft-deletes, "M"
            // updates and "A" adds.
            foreach (VueLigneCommande ligne in lignesModifiees.Where(x => x.EstLigneChangee))
            {
                var flagSynchro = ligne.FlagSynchro;

                var ligneExistante = Lignes.FirstOrDefault(x => x.Id == ligne.Id);
                // A line that is not in the order cannot be deleted, so "S" is skipped; any other
                // flag on an unknown line becomes an add.
                if (ligneExistante == null)
                {
                    if (flagSynchro == "S")
                    {
                        continue;
                    }

                    flagSynchro = "A";
                }
                else
                {
                    if (flagSynchro == "A")
                    {
                        // Il s'agit surement du deuxième passage du foreach
                        flagSynchro = "M";
                    };
                }

                switch (flagSynchro)
                {
                    case "S":
                        // Soft delete: the line stays in Lignes and is left out by the filtered
                        // Lignes properties.
                        ligneExistante.Deleted = true;
                        break;
                    case "M":
                        ligneExistante.RemplirPar(ligne);

                        break;
                    case "A":
                        // Resolves to the private VueLigneCommande overload, not the public
                        // CommandeLigne one.
                        AjouterLigne(ligne);
                        break;
                }
            }

            MajTotauxEtDetailsFournisseurs();
        }

        private void AjouterLigne(VueLigneCommande ligne)
        {
            // The line type is parsed from the view's description text; the line is added to the
            // list before RemplirPar copies the view's values into it.
            var ajoutLigne = new CommandeLigne(Id, ligne.DesignationFournisseur, ligne.TypeLigneCommande.GetValueFromDescription<ETypeLigneCommande>());
            Lignes.Add(ajoutLigne);
            ajoutLigne.RemplirPar(ligne);

            // A line still without an Id after the copy gets one built from the user, the
            // establishment and the Indice it holds at this point.
            if (ajoutLigne.Id == null)
            {
                ajoutLigne.Id = CommandeLigne.GenererId(UtilisateurId, EtablissementId, ajoutLigne.Indice);

            }

            MajTotauxEtDetailsFournisseurs();
        }

        /// <summary>
        /// Shared by all orders in the process, so concurrent constructors choose their timestamps
        /// one at a time.
        /// </summary>
        private static readonly object VerrouGenerationId = new object();

        /// <summary>
        /// Last timestamp handed out; being static, the spacing holds across every instance.
        /// </summary>
        private static DateTimeOffset dernierHorodatageId = DateTimeOffset.MinValue;

        private string GenererId()
        {
            DateTimeOffset horodatage;
            lock (VerrouGenerationId)
            {
                horodatage = DateTimeOffset.Now;
                // Ids show only hundredths of a second, so consecutive ids are pushed at least 10
                // ms apart. Example: calls at .001 s and .005 s get .001 and .011, formatted 00
                // and 01.
                if (horodatage < dernierHorodatageId.AddMilliseconds(10))
                {
                    horodatage = dernierHorodatageId.AddMilliseconds(10);
                }

                dernierHorodatageId = horodatage;
            }

            return
                string.Format(@"{0:yyMMddHHmmssff}-{1}", horodatage, UtilisateurId);
        }


        /// <summary>
        /// Mettre à jour les totaux de la commande
        /// </summary>
        internal void MajTotauxEtDetailsFournisseurs()
        {
            // NbLignes counts commandable lines (comments included); NbLignesTotal counts every
            // non-deleted line.
            NbLignes = LignesProduitsCommandables.Count;
            NbLignesTotal = LignesNonSupprimees.Count;


            // Totals sum only valid lines, so comments and zero-quantity lines add nothing.
            Total = LignesProduitsValides.Sum(x => x.TotalHDT);
            TotalTTC = LignesProduitsValides.Sum(x => x.TotalTTC);
            // Supplier details are updated from the commandable lines, then every detail is
            // stamped with this order's Id.
            DomaineCommande.MiseAjourIDetailCommandeParFournisseur(this.LignesProduitsCommandables, this.DetailFournisseurs);

            this.DetailFournisseurs.ForEach(x =>
            {
                x.CommandeId = Id;

            });

            // Runs last, over the full Lignes list, deleted lines included.
            MercuDynDonnees.Helpers.Extensions.CorrectionsIndicesSiNecessaire(Lignes);
        }
        /// <summary>
        /// Combines the order's Version with each line's Version. Lines are sorted by Id so list
        /// order does not change the result, and unchecked lets the multiply by 397 wrap instead of
        /// throwing.
        /// </summary>
        public int GetVersionUnique()
        {
            var v = String.Join("", Version).GetHashCode();

            foreach (var ligne in Lignes.OrderBy(x => x.Id))
            {
                var str = String.Join("", ligne.Version);
                v = unchecked(v * 397) ^ (str.GetHashCode());
            }

            return v;
        }

        /// <summary>
        /// Appends one filled template per order, each ending in a newline, plus a final newline;
        /// an empty sequence gives just a newline.
        /// </summary>
        public static string GenererRequetesInsertion(IEnumerable<Commande> commandes, string sql)
        {
            string requeteInsertionTableProduite = string.Empty;

            foreach (Commande commande in commandes)
            {
                requeteInsertionTableProduite = requeteInsertionTableProduite + commande.RemplirSqlTemplateInsertion(sql);
            }

            return requeteInsertionTableProduite + Environment.NewLine;

        }

        private string RemplirSqlTemplateInsertion(string baseQuery)
        {
            return baseQuery.RemplacerParametreChaine("@0", Id)
                .RemplacerParametreDate("@1", DateCreation, true).RemplacerParametreDate("@2", DateModification, true)
                .RemplacerParametreBool("@3", PeutEtreMisAjour).RemplacerParametreEntier("@4", EtablissementId)
                .RemplacerParametreEntier("@5", NbLignesTotal).RemplacerParametreEntier("@6", NbLignes)
                .RemplacerParametreChaine("@7", Nom).RemplacerParametreDecimal("@8", Total)
                .RemplacerParametreDecimal("@9", TotalTTC).RemplacerParametreEntier("@10", UtilisateurId)
                .RemplacerParametreChaine("@11", DonneesSupplementaires)
                .RemplacerParametreBool("@12", Deleted) + Environment.NewLine;
        }
    }
}
