/*
 * Models a purchase price (tarif) that ties one supplier to one product, with an optional validity
 * period, pack size, descriptive fields and a split of purchase units per order unit held both as
 * a "PCE;KG;L" string and as three decimals. Constructors build it fresh, from another tarif or
 * from an off-market view. Instance methods validate dates, copy edits, classify how far a new
 * version differs from an old one, and list changed properties by reflection. Static methods load
 * the active tarifs of given suppliers together with their rates, turn an @0..@15 SQL template
 * into {0}..{15} form, and call RemplirSqlTemplateInsertion once per eligible tarif to build
 * insert scripts. Identifiers are built from supplier, product and start date, and DecoupeId
 * splits them back.
 */
using System;
using System.Runtime.Serialization;
using MercuDynDonnees.Modeles.Enums;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using IxneRo;
using System.Globalization;
using MercuDynDonnees.Modeles.Fournisseurs;
using System.Data.Entity;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using MercuDynDonnees.Modeles.Produit;
using Newtonsoft.Json;
using System.Xml.Serialization;
using static System.String;
using MercuDynDonnees.Vues.Mercuriale;
using System.Collections.Generic;
using VELTAVIK_EF.Audit;
using System.Reflection;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Vues.Fournisseur;

namespace MercuDynDonnees.Modeles.Tarifs
{
    [Serializable]
    [DataContract, TrackChanges]
    [DebuggerDisplay("{" + nameof(DebugInfo) + "()}")]
    public class Tarif : MyEntityData
    {
        /// <summary>
        /// Writable properties compared by Compare, filled on its first call and then shared by
        /// every instance; navigation and audit properties are removed so they never show up as
        /// changes.
        /// </summary>
        private static List<PropertyInfo> _properties;

        /// <summary>
        /// Text shown by the DebuggerDisplay attribute: product/supplier, designation, price, dates
        /// and Id.
        /// </summary>
        private string DebugInfo() => $"{this.ProduitId}/{this.FournisseurId} {this.Designation} {this.PrixAchat} {this.DateDebut:yyyy-MM-dd}-{this.DateFin:yyyy-MM-dd} {this.Id}";

        [Obsolete("Uniquement pour WCF et EF)")]
        public Tarif() { }

        /// <summary>
        /// Only a Fournisseur tarif gets default dates (starting tomorrow, ending at the default
        /// end date); other types leave both dates null.
        /// </summary>
        public Tarif(int fournisseurId, string produitId, decimal prixAchat, decimal pcb, ETypeTarif tarif)
        {
            this.FournisseurId = fournisseurId;
            this.ProduitId = produitId;
            this.PrixAchat = prixAchat;
            this.PCB = pcb;
            this.TypeTarif = tarif;

            if (this.TypeTarif == ETypeTarif.Fournisseur)
            {
                // Today's date plus one day, so a new tarif passes the rule in
                // VerifierValiditeTarifPourMaJ that a restricted start date must come after today.
                this.DateDebut = DateTimeOffset.Now.Date.AddDays(1);
                this.DateFin = ConstantesGeneriques.DateFinParDefaut;
            }
        }

        /// <summary>
        /// Chains to the Fournisseur constructor and then replaces its start date; the default end
        /// date is kept.
        /// </summary>
        public Tarif(int fournisseurId, string produitId, decimal prixAchat, decimal pcb, DateTime dateDebut)
            : this(fournisseurId, produitId, prixAchat, pcb, ETypeTarif.Fournisseur)
        {
            this.DateDebut = dateDebut;
        }

        /// <summary>
        /// PCB starts at 1, TypeTarif keeps its enum default and both dates stay null.
        /// </summary>
        public Tarif(int fournisseurId, string produitId)
            : this()
        {
            this.FournisseurId = fournisseurId;
            this.ProduitId = produitId;
            this.PCB = 1;
        }

        /// <summary>
        /// Copies the business fields but not Id, so the copy carries no identifier of its own and
        /// EstEnCoursajours depends on whatever Id the base class gives it.
        /// </summary>
        public Tarif(Tarif @base)
            : this()
        {
            this.PCB = @base.PCB;
            this.PrixAchat = @base.PrixAchat;
            this.DateDebut = @base.DateDebut;
            this.DateFin = @base.DateFin;
            this.FournisseurId = @base.FournisseurId;
            this.ProduitId = @base.ProduitId;
            this.TypeTarif = @base.TypeTarif;
            this.Reference = @base.Reference;
            this.Marque = @base.Marque;
            this.Designation = @base.Designation;
            this.RepartitionUpParUc = @base.RepartitionUpParUc;
            this.UPenKG = @base.UPenKG;
            this.UPenL = @base.UPenL;
            this.UPenPCE = @base.UPenPCE;

        }

        /// <summary>
        /// Keeps the view's Id and marks the tarif as Cient; dates and unit splits are not set.
        /// </summary>
        public Tarif(VueTarifHorsMarche ta)
        {
            this.Id = ta.Id;
            this.ProduitId = ta.ProduitId;
            this.PrixAchat = ta.PrixAchat;
            this.Designation = ta.Designation;
            this.Marque = ta.Marque;
            this.FournisseurId = ta.FournisseurId;
            this.PCB = ta.PCB;
            this.Reference = ta.Reference;
            this.TypeTarif = ETypeTarif.Cient;
        }

        [DataMember, DisplayName("Date de début")]
        public DateTime? DateDebut { get; set; }
        [DataMember]
        public DateTime? DateFin { get; set; }


        [DataMember]
        [DisplayName("Désignation"), StringLength(120, ErrorMessage = "Longueur max. : 120 caractères")]
        public string Designation { get; set; }
        /// <summary>
        /// True for every type other than Fournisseur, the same test as EstTarifFinal.
        /// </summary>
        [JsonIgnore]
        public bool EstSansTaux => this.TypeTarif != ETypeTarif.Fournisseur;
        /// <summary>
        /// RemplirSqlTemplateInsertion writes the price unchanged only when this is true; a
        /// Fournisseur tarif is first recomputed with the supplier rate.
        /// </summary>
        [JsonIgnore]
        public bool EstTarifFinal => this.TypeTarif != ETypeTarif.Fournisseur;

        [JsonIgnore]
        [XmlIgnore]
        [IgnoreDataMember]
        public virtual FournisseurAbstrait Fournisseur { get; set; }
        [DataMember]
        public int FournisseurId { get; set; }

        [DataMember]
        [StringLength(40)]
        public string Marque { get; set; }
        [DataMember]
        public decimal PCB { get; set; }
        [DataMember]
        [DisplayName("Prix achat")]
        public decimal PrixAchat { get; set; }

        [IgnoreDataMember]
        [JsonIgnore]
        [XmlIgnore]
        public virtual ProduitAbstrait Produit { get; set; }
        /// <summary>
        /// Produit associé
        /// </summary>
        [DataMember]
        public string ProduitId { get; set; }

        [DataMember, DisplayName("Référence"), StringLength(Constantes.TailleMaxReferenceTarif)]
        public string Reference { get; set; }

        [DataMember]
        public ETypeTarif TypeTarif { get; set; }

        /// <summary>
        /// Same data as UPenPCE, UPenKG and UPenL in PCE;KG;L order; IndividualiserRepartitions
        /// copies string to decimals and DefinirRepartitionUpEnUc copies decimals to string.
        /// </summary>
        [DataMember, Obsolete, StringLength(50), DisplayName("Répartition UP par UC (format :  PCE;KG;L )")]
        public string RepartitionUpParUc { get; set; }

        /// <summary>
        /// An invalid string sets all three decimals to 0; a well-formed but non-numeric part makes
        /// Repartitions throw.
        /// </summary>
        public void IndividualiserRepartitions()
        {
            var reps = this.Repartitions;
            UPenKG = reps.kg;
            UPenL = reps.l;
            UPenPCE = reps.pce;
        }

        /// <summary>
        /// Zero parts become 1 here: PCE 0, KG 2.5, L 0 gives "1;2.5;1".
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        [XmlIgnore]
        [IgnoreDataMember]
        public string RepartitionUpEnUcPourEasilys => (this.UPenPCE == decimal.Zero ? 1 : UPenPCE).ToString(CultureInfo.InvariantCulture) + ";" + (this.UPenKG == decimal.Zero ? 1 : UPenKG).ToString(CultureInfo.InvariantCulture) + ";" + (this.UPenL == decimal.Zero ? 1 : UPenL).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Unlike RepartitionUpEnUcPourEasilys, zeros are kept: PCE 0, KG 2.5, L 0 gives "0;2.5;0".
        /// </summary>
        public void DefinirRepartitionUpEnUc()
        {
            this.RepartitionUpParUc = UPenPCE.ToString(CultureInfo.InvariantCulture) + ";" + UPenKG.ToString(CultureInfo.InvariantCulture) + ";" + UPenL.ToString(CultureInfo.InvariantCulture);
        }

        [JsonIgnore]
        [XmlIgnore]
        [IgnoreDataMember]
        public (decimal pce, decimal kg, decimal l) Repartitions
        {
            get
            {
                // An invalid string yields (0, 0, 0) instead of an exception.
                if (!this.EstValideRepartitionUcParUp) return (0, 0, 0);

                // Commas become dots so "1,5;2;0" reads as 1.5, 2, 0; the validity check
                // guarantees exactly three parts.
                var temp = this.RepartitionUpParUc.Replace(",", ".").Split(';');
                try
                {
                    return (Convert.ToDecimal(temp[0], CultureInfo.InvariantCulture),
                    Convert.ToDecimal(temp[1], CultureInfo.InvariantCulture),
                    Convert.ToDecimal(temp[2], CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    // Keeps the raw string and the Id in the message, with the parse error as
                    // inner exception.
                    throw new Exception("Erreur Lecture Repartition " + this.RepartitionUpParUc + " sur " + this.Id, ex);
                }
            }
        }


        /// <summary>
        /// Builds one statement per eligible tarif. The user must exist (Single throws otherwise),
        /// and each supplier with an eligible tarif needs a rate row for the user's TauxId, or
        /// First throws.
        /// </summary>
        public static string GenererRequetesInsertion(MercuDynContexte contexte, List<int> fournisseurIds, string baseSql, int utilisateurId)
        {
            StringBuilder newSql = new StringBuilder(500000);
            var tauxId = contexte.Utilisateurs.Single(x => x.UtilisateurId == utilisateurId).TauxId;

            // Tarifs ending today or later are kept, including those that have not started yet.
            DateTime date = DateTimeOffset.Now.Date;

            Stopwatch st = new Stopwatch();
            st.Start();

            List<Tarif> tarifs = null;
            try
            {
                // Produit is included because the loop reads TypeProduit and, for client products,
                // UtilisateurId.
                tarifs = contexte.Tarifs.AsNoTracking().Include(x => x.Produit)
                                                  .Where(x => x.DateFin >= date && fournisseurIds.Contains(x.FournisseurId) && x.Produit.Actif)
                                                  .ToList();
            }
            catch (Exception e)
            {
                st.Stop();
                // Adds the elapsed load time to the exception before rethrowing it with its stack
                // intact.
                e.Data.Add("Info", $"Recup Tarif : {st.ElapsedMilliseconds} ms");
                throw;
            }

            // Rates for all suppliers are loaded once and matched in memory per tarif.
            List<FournisseurTauxValeur> taux = contexte.FournisseurTauxValeurs.AsNoTracking().Where(x => fournisseurIds.Contains(x.FournisseurId)).ToList();
            // Counting down matters: replacing @1 first would turn "@15" into "{1}5", so two-digit
            // names are handled before their one-digit prefixes.
            for (int i = 15; i >= 0; i--)
            {
                baseSql = baseSql.Replace("@" + i, "{" + i + "}");    // Remplacement pour syntaxe RemplissageSqlTemplateInsertion
            }

            // Each filled statement then ends its own line in the output.
            baseSql = baseSql + Environment.NewLine;  // Nécessaire, dans Générateur de script (meme si syntaxe SQL ne le nécessite pas)


            foreach (var tarif in tarifs)
            {
                // Only generic products, or client products owned by this user, are exported;
                // other tarifs are skipped.
                if (tarif.Produit.TypeProduit =="Produit" || (tarif.Produit.TypeProduit == "ProduitClient" && ((ProduitClient)tarif.Produit).UtilisateurId == utilisateurId))
                {
                    newSql.Append(tarif.RemplirSqlTemplateInsertion(baseSql, taux.First(x => x.TauxId == tauxId && x.FournisseurId == tarif.FournisseurId)));
                }
            }
            st.Stop();
            // Logs the loaded count and the time in seconds, for example 1234 ms shows as 1.234.
            System.Diagnostics.Trace.WriteLine($"Generation SQL Synchro Tarifs : {tarifs.Count} en {(decimal)st.ElapsedMilliseconds / 1000:0.0##}");
            return newSql.ToString();
        }

        /// <summary>
        /// Same selection as GenererRequetesInsertion, but rows are grouped into multi-row INSERT
        /// statements of at most three rows each. The template must contain ") VALUES " so the row
        /// part can be cut out.
        /// </summary>
        public static string GenererRequetesInsertionRegroupe(MercuDynContexte contexte, List<int> fournisseurIds, string baseSql, int utilisateurId)
        {
            var tauxId = contexte.Utilisateurs.Single(x => x.UtilisateurId == utilisateurId).TauxId;

            StringBuilder newSql = new StringBuilder(5000000);

            DateTime date = DateTimeOffset.Now.Date;


            Stopwatch st = new Stopwatch();
            st.Start();

            List<Tarif> tarifs = null;
            try
            {
                tarifs = contexte.Tarifs.AsNoTracking().Include(x => x.Produit)
                                                  .Where(x => x.DateFin >= date && fournisseurIds.Contains(x.FournisseurId) && x.Produit.Actif)
                                                  .ToList();
            }
            catch (Exception e)
            {
                st.Stop();
                e.Data.Add("Info", $"Recupération Tarif : {st.ElapsedMilliseconds} ms");
                throw;
            }

            List<FournisseurTauxValeur> taux = contexte.FournisseurTauxValeurs.AsNoTracking().Where(x => fournisseurIds.Contains(x.FournisseurId)).ToList();
            for (int i = 15; i >= 0; i--)
            {
                baseSql = baseSql.Replace("@" + i, "{" + i + "}");    // Remplacement pour syntaxe RemplissageSqlTemplateInsertion
            }

            // With every ";" removed, statement ends are added only by the grouping loop below.
            baseSql = baseSql.Replace(";","").Trim();  // Nécessaire, dans Générateur de script (meme si syntaxe SQL ne le nécessite pas), On retire ; qui delimite les requetes individuelles
                                                       // Dans mode fusion, il faut garder seulement entête pour 1ere ligne

            var posFinEntete = baseSql.IndexOf(") VALUES ", 0, StringComparison.InvariantCultureIgnoreCase) + " VALUES ".Length;
            // The cut starts just after "VALUES", so "INSERT INTO T (a,b) VALUES ({0},{1})" gives
            // ", ({0},{1})", a row that can follow another row.
            var baseSqlLignesSuivantes = ","+baseSql.Substring(posFinEntete);
            baseSqlLignesSuivantes = baseSqlLignesSuivantes.Trim();

            // Rows in the current statement: the first uses the full template with its header, the
            // next ones only the row part; after three rows the statement is closed. Seven
            // eligible tarifs give statements of 3, 3 and 1 rows.
            int compteur = 0;
            foreach (var tarif in tarifs)
            {
                if (tarif.Produit.TypeProduit == "Produit" || (tarif.Produit.TypeProduit == "ProduitClient" && ((ProduitClient)tarif.Produit).UtilisateurId == utilisateurId))
                {
                     // Throws if this supplier has no rate for the user's TauxId.
                     var taux1 = taux.First(y => y.FournisseurId == tarif.FournisseurId && y.TauxId == tauxId);
                    if (compteur == 0)
                    {
                        newSql.Append(tarif.RemplirSqlTemplateInsertion(baseSql, taux1));  // Requete complete
                    }
                    else
                    {
                        newSql.Append(tarif.RemplirSqlTemplateInsertion(baseSqlLignesSuivantes, taux1));  // Requete partielle
                    }
                    compteur++;

                    if (compteur == 3)
                    {
                        newSql.AppendLine(";");
                        compteur = 0;
                    }
                }
            }
            // Closes a last, partly filled statement; with no eligible tarif the result is empty.
            if (compteur > 0)
            {
                newSql.AppendLine(";");
            }


            st.Stop();
            System.Diagnostics.Trace.WriteLine($"Generation SQL Synchro Tarifs : {tarifs.Count} en {(decimal)st.ElapsedMilliseconds / 1000:0.0##}");
            return newSql.ToString();
        }

        /// <summary>
        /// Fills a {0}..{15} template: {15} is replaced through RemplacerParametreBool with
        /// Deleted, then string.Format fills the rest.
        /// </summary>
        private string RemplirSqlTemplateInsertion(string baseQuery, FournisseurTauxValeur taux)
        {
            var typetarif = this.TypeTarif;

            var prix = this.PrixAchat;
            // A supplier price is turned into the final price with the supplier rate and saved as
            // FournisseurCalcule; other types are written as is.
            if (!this.EstTarifFinal)
            {
                prix = TarifHelper.ObtenirPrix(prix, taux);
                typetarif = ETypeTarif.FournisseurCalcule;
            }

            var result = baseQuery.RemplacerParametreBool("{15}", this.Deleted, nameof(this.Deleted));
            // Index order is Id, start, end, designation, supplier, brand, PCB, price, product,
            // reference, type as int, split string, then PCE, KG and L. Id and the split string
            // are quoted by hand with quotes doubled, and numbers use the invariant culture so the
            // decimal mark is always a dot.
            result = string.Format(result, "'" + Id?.Replace("'", "''") + "'", ((DateTimeOffset?)DateDebut).ValeurFormateePour(false), ((DateTimeOffset?)DateFin).ValeurFormateePour(false), Designation.ChaineSQL(),

                FournisseurId,
                Marque.ChaineSQL(),
                PCB.ToString(CultureInfo.InvariantCulture),
                prix.ToString(CultureInfo.InvariantCulture),
                ProduitId.ChaineSQL(),
                Reference.ChaineSQL(), (int)typetarif, "'" + RepartitionUpParUc?.Replace("'", "''") + "'", this.UPenPCE.ToString(CultureInfo.InvariantCulture), this.UPenKG.ToString(CultureInfo.InvariantCulture),
                this.UPenL.ToString(CultureInfo.InvariantCulture));

            return result;
        }

        /// <summary>
        /// Identique means nothing compared changed, SansRecreation means only the split string
        /// changed, AvecRecreation means a business field changed.
        /// </summary>
        internal enum QualiteModificationTarif
        {
            Identique,SansRecreation,AvecRecreation
        }


        /// <summary>
        /// Throws when supplier or product differ. A price change returns at once; otherwise
        /// designation, reference, brand and PCB are checked in turn until one differs. Dates, type
        /// and the three split decimals are not compared. Strings compare ordinally, so "abc"
        /// against "ABC" is a change, while decimals compare by value, so PCB 6 equals 6.0.
        /// </summary>
        internal QualiteModificationTarif InchangeParRapportA(Tarif ancienTarif)
        {
            if (this.FournisseurId != ancienTarif.FournisseurId || this.ProduitId != ancienTarif.ProduitId)
            {
                throw (new InvalidOperationException("Comparaison de deux tarifs sans rapport"));
            }

            var qualite = QualiteModificationTarif.Identique;
            if (!this.PrixAchat.Equals(ancienTarif.PrixAchat)) { return QualiteModificationTarif.AvecRecreation; }
            if (this.Designation == null)
            {
                if (ancienTarif.Designation != null) { qualite = QualiteModificationTarif.AvecRecreation; }
            }
            else
            {
                if (!this.Designation.Equals(ancienTarif.Designation)) { qualite = QualiteModificationTarif.AvecRecreation; }
            }

            if (qualite != QualiteModificationTarif.AvecRecreation)
            {
                if (this.Reference == null)
                {
                    if (ancienTarif.Reference != null) { qualite = QualiteModificationTarif.AvecRecreation; }
                }
                else
                {
                    if (!this.Reference.Equals(ancienTarif.Reference)) { qualite = QualiteModificationTarif.AvecRecreation; }
                }
            }

            if (qualite != QualiteModificationTarif.AvecRecreation)
            {
                if (this.Marque == null)
                {
                    if (ancienTarif.Marque != null) { qualite = QualiteModificationTarif.AvecRecreation; }
                }
                else
                {
                    if (!this.Marque.Equals(ancienTarif.Marque))
                    {
                        qualite = QualiteModificationTarif.AvecRecreation;
                    }
                }
            }
            if (qualite != QualiteModificationTarif.AvecRecreation)
            {
                if (!this.PCB.Equals(ancienTarif.PCB)) { qualite = QualiteModificationTarif.AvecRecreation; }
            }

            if (qualite != QualiteModificationTarif.AvecRecreation)
            {
                // Reached only if nothing above changed, so a split-only change never outranks a
                // business change.
                if ( (this.RepartitionUpParUc !=  ancienTarif.RepartitionUpParUc)) { qualite = QualiteModificationTarif.SansRecreation; }
            }

            return qualite;
        }


        /// <summary>
        /// Only a Cient tarif of the same supplier accepts offer data; dates and unit splits are
        /// left untouched.
        /// </summary>
        public void MettreAjourTarifHorsMarche(VueDetailOffre vdt)
        {
            if (this.TypeTarif != ETypeTarif.Cient) throw new InvalidOperationException("Seuls les tarifs sur produits hors marché sont modifiables a partir d'une offre");

            if (vdt.FournisseurId != this.FournisseurId) throw new InvalidOperationException("Le fournisseur hors marché ne correspond pas");

            this.Marque = vdt.Marque;
            this.Designation = vdt.Designation;
            this.PrixAchat = vdt.PrixAchat;
            this.PCB = vdt.PCB;
            this.Reference = vdt.Reference;
        }

        internal decimal DeterminerPrixUnitaire(string tauxId)
        {
            return TarifHelper.ObtenirPrix(this, tauxId);
        }

        /// <summary>
        /// A null start date passes both date checks because lifted comparisons with null are
        /// false.
        /// </summary>
        public void VerifierValiditeTarifPourMaJ(bool pasDeRestrictionSurDateDebut)
        {
            if (this.DateFin == null) throw (new ArgumentNullException("Il faut indiquer la date de fin"));
            // Equal dates are refused as well, so a tarif must last at least one tick.
            if (this.DateDebut >= this.DateFin) throw (new ArgumentOutOfRangeException("La date de début du tarif ne peut pas être supérieure à la date de fin"));
            if (!pasDeRestrictionSurDateDebut)
            {
                // A start of today is refused; the constructors' default of tomorrow passes.
                if (this.DateDebut <= DateTimeOffset.Now.Date) throw (new ArgumentOutOfRangeException("La date de début du tarif ne peut pas être inférieure ou égale à la date actuelle"));
            }

        }


        /// <summary>
        /// True when Id is null or empty.
        /// </summary>
        [JsonIgnore]
        public bool EstEnCoursajours => string.IsNullOrEmpty(this.Id);

        [JsonIgnore]
        public object IdentifiantPourDebug => $"{Designation} {Id} {FournisseurId} {this.Produit} {DateDebut?.ToString("yyyy-M-d")} {DateFin?.ToString("yyyy-M-d")}";

        /// <summary>
        /// Copies editable fields only; Id, supplier, product and type stay as they were.
        /// </summary>
        public void RemplirPourModifPar(Tarif tarif)
        {
            this.Marque = tarif.Marque;
            this.PrixAchat = tarif.PrixAchat;
            this.PCB = tarif.PCB;
            this.Reference = tarif.Reference;
            this.Designation = tarif.Designation;
            this.DateDebut = tarif.DateDebut;
            this.DateFin = tarif.DateFin;
            this.RepartitionUpParUc = tarif.RepartitionUpParUc;
            this.UPenKG = tarif.UPenKG;
            this.UPenL = tarif.UPenL;
            this.UPenPCE = tarif.UPenPCE;
        }

        /// <summary>
        /// Expects a Tarif or null. Each cached property is read from both objects and recorded as
        /// (name, old, new) when the values differ by Equals; with a null old object every non-null
        /// property counts as changed.
        /// </summary>
        public List<ChampModifie> Compare(object ancienProduit)
        {
            var retour = new List<ChampModifie>();
            if (_properties == null)
            {
                _properties = this.GetType().GetProperties().ToList();
                _properties.RemoveAll(x => !x.CanWrite);
                _properties.RemoveAll(x => x.Name == "Produit");
                _properties.RemoveAll(x => x.Name == "Fournisseur");
                _properties.RemoveAll(x => x.Name == "Version");
                _properties.RemoveAll(x => x.Name == "CreatedAt");
                _properties.RemoveAll(x => x.Name == "UpdatedAt");
            }

            foreach (var proprieteProduit in _properties)
            {
                object ap = null;
                if (ancienProduit != null)
                {
                    ap = proprieteProduit.GetValue(ancienProduit);
                }
                var temoinModif = new ChampModifie(proprieteProduit.Name, ap, proprieteProduit.GetValue(this));

                // Properties null on both sides are never reported.
                if (temoinModif.Item2 != null || temoinModif.Item3 != null)
                {
                    if (ancienProduit == null || (temoinModif.Item2 == null && temoinModif.Item3 != null) || (temoinModif.Item3 == null && temoinModif.Item2 != null)
                    || (!temoinModif.Item2.Equals(temoinModif.Item3)))
                    {
                        retour.Add(temoinModif);
                    }
                }
            }
            return retour;
        }


        [JsonIgnore]
        [XmlIgnore]
        [IgnoreDataMember]
        public string IdGenere
        {
            get
            {
                // Supplier id padded to five digits, then product id, then start date as yyMMdd:
                // supplier 42 and product "ABC" give "00042ABC" followed by six date digits.
                if (DateDebut.HasValue)
                {
                    return $"{FournisseurId:00000}{ProduitId}{DateDebut.Value:yyMMdd}".Trim();
                }
                else
                {
                    // Without a start date the id has underscores and a timestamp, which does not
                    // follow the layout DecoupeId reads.
                    return this.IdGenereHorsMarche;
                }
            }
        }

        [JsonIgnore]
        [XmlIgnore]
        [IgnoreDataMember]
        public string IdGenereHorsMarche => $"{FournisseurId:00000}_{ProduitId}_{DateTimeOffset.Now:yyMMddhhmmss}".Trim();

        /// <summary>
        /// Same as IdGenere without the date, so every period of one supplier/product pair shares
        /// it.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        [IgnoreDataMember]
        public string IdArticleEasilys => $"{FournisseurId:00000}{ProduitId}".Trim(); // Format 5 pour fournisseur + Reference

        public string LibelleIndustrielEasilys()
        {
            // Needs Produit to be a Produit.Produit and Fournisseur loaded; the product's
            // designation is passed as second argument for the "E-DESIGNATION" lookup.
            return (this.Produit as Produit.Produit).ObtenirDonneeSupplementaire<string>("E-DESIGNATION", this.Produit.Designation) + " " + this.Fournisseur.NomCourt;
        }

        public string UniteCommandeEasilys()
        {
            // PCB 1 gives the unit alone; otherwise "X", the PCB and the unit, with PCB formatted
            // in the current culture, so 2.5 may show as "2,5".
            if (this.PCB == decimal.One)
            {
                return this.Produit.UC;
            }
            return $"X {this.PCB} {this.Produit.UC}";
        }


        /// <summary>
        /// Needs a non-blank string with exactly two ";" and more than two characters: ";;" fails,
        /// while "1;;" passes here but makes Repartitions throw on its empty parts.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        [IgnoreDataMember]
        public bool EstValideRepartitionUcParUp => !string.IsNullOrWhiteSpace(this.RepartitionUpParUc) &&
          this.RepartitionUpParUc.Count(x => x == ';') == 2 &&
          this.RepartitionUpParUc.Length > 2;

        /// <summary>
        /// Inverse of IdGenere: "00042ABC" plus six date digits gives 42, "ABC" and that date. The
        /// id needs at least 11 characters and a supplier part of exactly five digits.
        /// </summary>
        public static Tuple<int, string, DateTime> DecoupeId(string id)
        {
            var fournisseurId = Convert.ToInt32(id.Substring(0, 5));
            var reference = id.Substring(5, id.Length - 11);
            var dateDebut = DateTime.ParseExact(id.Substring(id.Length - 6), "yyMMdd", CultureInfo.InvariantCulture);
            return new Tuple<int, string, DateTime>(fournisseurId, reference, dateDebut);
        }
        /// <summary>
        /// Separate columns for the split; RemplirSqlTemplateInsertion writes them as the last
        /// three values.
        /// </summary>
        [DataMember]
        public decimal UPenPCE { get; set; }
        [DataMember]
        public decimal UPenKG { get; set; }
        [DataMember]
        public decimal UPenL { get; set; }
    }
}
