using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using IxneRo.Interface;
using VELTAVIK_EF.Audit;
using Dapper.Contrib.Extensions;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Tarifs;
using Newtonsoft.Json;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.Modeles.Produit
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Catalogue product with an optional JSON dictionary of extra data.
    /// </summary>
    [DebuggerDisplay("{Id} {Designation} {UC} I:{Indice}")]
    public class Produit : ProduitAbstrait
    {
        #region Private Fields

        /// <summary>
        /// Property list shared by all instances, built once on the first Compare; it is built from
        /// the runtime type of that first caller.
        /// </summary>
        private static List<PropertyInfo> _properties;

        #endregion

        #region Constructors and Destructors

        public Produit()
        {
            this.EstTop = false;
        }

        public Produit(int familleId, string desig, EHierarchieProduit hierarchie)
            : base(familleId)
        {
            this.Designation = desig;
            this.Hierarchie = hierarchie;
            this.EstTop = false;
        }

        #endregion

        #region Public Properties

        [Display(Name = "Données JSON")]
        public string DonneesSupplementaires { get; set; }

        /// <summary>
        /// Mis en avant
        /// </summary>
        [Required]
        [DefaultValue(0)]
        public bool EstTop { get; set; }

        /// <summary>
        /// Marque désirée, donnée par un client
        /// </summary>
        [StringLength(50)]
        public string MarqueDesiree { get; set; }

        /// <summary>
        /// Gets or sets the propositions tarifs.
        /// </summary>
        [IgnoreDataMember, XmlIgnore, Write(false)]
        public virtual ICollection<PropositionTarif> PropositionsTarifs { get; set; }

        #endregion

        #region Public Methods and Operators

        #region ClicMarche

        /// <summary>
        /// Gets a value indicating whether est obligatoire clic marche.
        /// </summary>
        [NotMapped, JsonIgnore, IgnoreDataMember, Write(false)]
        public bool EstObligatoireClicMarche
        {
            // Reads key "CM-OBLIG" from the extra data, false when absent.
            get { return this.ObtenirDonneeSupplementaire<bool>("CM-OBLIG", false); }
        }

        #endregion

        /// <summary>
        /// Genere un Id en se basant sur le CODE d'une FAMILLE et un Nombre de produits
        /// </summary>
        /// <param name="codeFamille"></param>
        /// <param name="nbProduits"></param>
        /// <returns></returns>
        public string GenererId(string codeFamille, int nbProduits)
        {
            // Family code followed by the count padded to six digits, e.g. "VIA" and 42 give
            // "VIA000042".
            return $"{codeFamille}{nbProduits:000000}";
        }

        /// <summary>
        /// Données supplémentaires sous forme de dictionnaire.
        /// </summary>
        [NotMapped, IgnoreDataMember, XmlIgnore, Write(false), JsonIgnore]
        public Dictionary<string, string> DonneesSupplementairesJSon
        {
            // Deserialised anew on every read, so changes to the returned dictionary are lost
            // unless written back to DonneesSupplementaires.
            get
            {
                if (!string.IsNullOrEmpty(this.DonneesSupplementaires))
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(this.DonneesSupplementaires);
                }

                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Obtenir une donnée supplémentaire
        /// </summary>
        /// <typeparam name="T">Le type de la donnée (string, int, bool, etc.)</typeparam>
        /// <param name="cle">Clé de la donnée</param>
        /// <param name="valeurParDefaut">Valeur par défaut de la donnée</param>
        /// <returns></returns>
        public T ObtenirDonneeSupplementaire<T>(string cle, T valeurParDefaut)
        {
            // Récupérer la valeur par défaut
            T valeur = valeurParDefaut;

            // tente de charger la donnée
            string s;
            // Each call parses the whole JSON again.
            if (this.DonneesSupplementairesJSon.TryGetValue(cle, out s))
            {
                // Si la donnée existe
                if (s == null)
                {
                    return valeurParDefaut;
                }
                // convertie la donnée dans le type attendu
                valeur = (T) Convert.ChangeType(s, typeof(T));
            }
            return valeur;
        }

        /// <summary>
        /// Ajoute/modifie les données supplémentaires
        /// </summary>
        /// <param name="cle">clé de la donnée</param>
        /// <param name="valeur">valeur de la donnée</param>
        /// <param name="valeurParDefaut">valeur par défaut d'un clé</param>
        public void AjouterModifierDonneesSupplementaires(string cle, string valeur, string valeurParDefaut)
        {
            // Keys whose value equals the default are never stored: setting the default removes
            // the key, so the JSON only holds non-default values.
            bool modifie = false;
            Dictionary<string, string> donneesJson = this.DonneesSupplementairesJSon;
            string donnees;

            if (donneesJson.TryGetValue(cle, out donnees))
            {
                // Le clé existe déjà
                if (valeur != donnees)
                {
                    // Il y a des changements on met à jour les données JSons
                    
                    // Si la clé est la valeur par défaut, on supprime le clé
                    if (valeur != valeurParDefaut)
                    {
                        donneesJson[cle] = valeur;
                    }
                    else
                    {
                        donneesJson.Remove(cle);
                    }
                    modifie = true;
                }
            }
            else
            {
                // Le clé n'existe pas

                // Si la valeur du clé est différent à la valeur par défaut, on ajoute le clé
                if (valeur != valeurParDefaut)
                {
                    donneesJson.Add(cle, valeur);
                    modifie = true;
                }
            }

            // The JSON text is only rewritten when something changed, so an unchanged product
            // keeps its stored string as is.
            if (modifie)
            {
                this.DonneesSupplementaires = JsonConvert.SerializeObject(donneesJson, Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// Permet de remplir un template de requête d'insertion pour un type de produit
        /// </summary>
        /// <param name="baseQuery">Template de requête</param>
        /// <returns>La requête avec les paramètres du produit remplacés</returns>
        public override string RemplirSqlTemplateInsertion(string baseQuery)
        {
            // Placeholders @0 to @13 come from the base; this adds @15, @16 and @18.
            string res = base.RemplirSqlTemplateInsertion(baseQuery);

            #region Remplacer les paramètres

            // Si les données supplémentaires sont null
            if (this.DonneesSupplementaires == null)
            {
                // On supprime la donnée données supplémentaires
                res = res.Replace(",@15,", ",").Replace("[DonneesSupplementaires],", "");
            }
            else
            {
                // On insère la valeur des données supplémentaires
                res = res.RemplacerParametreChaine("@15", this.DonneesSupplementaires);
            }

            if (!this.EstTop)
            {
                // A false EstTop is omitted the same way, leaving the column to its default.
                res = res.Replace(",@16,", ",").Replace("[EstTop],", "");
            }
            else
            {
                res = res.RemplacerParametreBool("@16", this.EstTop);
            }

            res = res.RemplacerParametreChaine("@18", this.MarqueDesiree, nameof(this.MarqueDesiree));
            return res + System.Environment.NewLine;
            #endregion
        }

        #region Commun

        /// <summary>
        /// Vérifier si 2 produits sont différents lors de la validation des changements dans un contexte.
        /// </summary>
        /// <param name="ancienProduit">le produit auquel on va comparer !</param>
        /// <returns>Liste des différences</returns>
        public List<ChampModifie> Compare(object ancienProduit)
        {
            // Returns the properties whose values differ; with a null old product every non-null
            // property is reported.
            List<ChampModifie> changes = new List<ChampModifie>();

            if (_properties == null)
            {
                // Only writable properties are compared; navigation collections, the family,
                // versioning and timestamps are excluded.
                _properties = this.GetType().GetProperties().ToList();
                _properties.RemoveAll(x => !x.CanWrite);
                _properties.RemoveAll(x => x.Name == "Tarifs");
                _properties.RemoveAll(x => x.Name == "Famille");
                _properties.RemoveAll(x => x.Name == "Version");
                _properties.RemoveAll(x => x.Name == "CreatedAt");
                _properties.RemoveAll(x => x.Name == "UpdatedAt");
            }

            foreach (PropertyInfo p in _properties)
            {
                object v = null;
                if (ancienProduit != null)
                {
                    v = p.GetValue(ancienProduit);
                }

                ChampModifie diff = new ChampModifie(p.Name, v, p.GetValue(this));
                // Properties null on both sides are skipped; Equals compares references for
                // collections and other navigation objects.
                if (diff.Item2 != null || diff.Item3 != null)
                {
                    // On vérifie si il y a une différence entre le Produit et l'ancien (on test si les valeurs des propriétés sont différentes)
                    if (ancienProduit == null
                        || (diff.Item2 == null && diff.Item3 != null)
                        || (diff.Item3 == null && diff.Item2 != null)
                        || !diff.Item2.Equals(diff.Item3))
                    {
                        // On ajoute le changement au tableau des changements
                        changes.Add(diff);
                    }
                }
            }
            return changes;
        }

        #endregion

        #endregion
    }
}
