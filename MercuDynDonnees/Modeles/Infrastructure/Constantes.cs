using System;
using System.Collections.Generic;

namespace MercuDynDonnees.Modeles.Infrastructure
{
    public static class Constantes
    {
        /// <summary>
        /// Price-list reference values longer than 20 characters exceed this limit.
        /// </summary>
        public const int TailleMaxReferenceTarif = 20;

        /// <summary>
        /// Price-list brand values longer than 30 characters exceed this limit.
        /// </summary>
        public const int TailleMaxMarqueTarif = 30;

        /// <summary>
        /// Pas plus de 200 caractères dans la 'Raison du refus' quand on accorde une demande d'achats sur dépôt
        /// </summary>
        public const int TailleMaxRaisonRefus = 200;

        /// <summary>
        /// Si ce tag est associé à un client, les candidatures à cette opération seront considérées 'par défaut' comme concernant toute la France
        /// </summary>
        public const string CouvreLaFrance = "99";

        /// <summary>
        /// Le template Excel qui sera rempli puis téléchargé par le client.
        /// </summary>
        public const string NomModeleExportInventaireExcel = "Inventaire";

        /// <summary>
        /// Le template PDF qui sera rempli puis téléchargé par le client
        /// </summary>
        public const string NomModeleExportInventairePDF = "InventairePDF";


        /// <summary>
        /// L'onglet Excel généré sera attendu dans l'ordre des colonnes.
        /// </summary>
        public const string NomOngletModeleExportInventaire = "MATRICE EXPORT ARTICLES";

        /// <summary>
        /// Le nom du modèle qui génère la feuille de synhèse
        /// </summary>
        public const string NomOngletModeleSynthese = "Synthèse";
        /// <summary>
        /// Pour permettre aux clients HODIS de commander des articles de l'ancien système HODIS.
        /// </summary>
        public const string OptionHodis = "HODIS";

        /// <summary>
        /// Pour permettre d'alimenter le panier avec du contenu hors marché public.
        /// </summary>
        public const string OptionHorsMarche = "HorsMarche";

        /// <summary>
        /// Pour permettre à un client de commander les produits sélectionnés sur la plateforme par les autres membres du sous-compte.<br />
        /// Fonctionner de pair avec <see cref="OptionHorsMarche"/>
        /// </summary>
        public const string OptionSelectionsPourSousComptes = "SelSsCpt";

        /// <summary>
        /// <para>Vaut pour client, on ne récupère des fournisseurs et composants que ceux linké au client.</para>
        /// Dans le cas de client HODIS, on ne récupère aussi que les fournisseurs ayant une couverture locale et on récupère systématiquement tous les produits hodis.
        /// </summary>
        public const string OptionFournisseursLocaux = "FourLoc";

        /// <summary>
        /// Pour n'offrir que les produits génériques parmi les produits <see cref="OptionFournisseursLocaux"/>
        /// </summary>
        public const string OptionProduitGeneriqueUniquement = "GenOnly";

        /// <summary>
        /// Pour client : pour obliger l'utilisateur à attendre la validation par son coordonnateur de la commande avant qu'elle soit réellement validée<br/>
        /// c'était auparavant systématique, mais les comptes hodis ne valident pas les commandes....
        /// </summary>
        public const string OptionValiderCommandesParF = "ValCmdF";

        /// <summary>
        /// Le client veut ignorer les exclusions effectuées par des tags parent, ainsi le client pourra commander pour les fournisseur exclus.
        /// </summary>
        public const string OptionIgnoreEclusionsParents = "IgnExlPrt";

        /// <summary>
        /// les commandes des autres membres du sous compte ne sont plus visibles
        /// </summary>
        public const string OptionCommandesAutruiInvisibles = "CmdAutInv";

        /// <summary>
        /// Non applicables aux clic-marché ; une fois que des commandes sont envoyées dans une session, ces commandes deviennent verrouillées.<br />
        /// Il n'est possible de les modifier que si l'utilisateur dispose des droits 'panier master', ou bien si l'utilisateur dispose de l'optint <see cref="OptionValiderCommandesParF"/>
        /// </summary>
        public const string OptionVerrouillageApresEnvoiCommande = "VerCmdEnv";

        /// <summary>
        /// Rend le client admin du demon syncho HODIS
        /// </summary>
        public const string JSonHodisAdmin = "HODIS-ADMIN";

        /// <summary>
        /// These option keys are compared as exact strings; renaming one would stop matching values
        /// already stored for clients.
        /// </summary>
        public const string JSonHodisFtp = "HODIS-FTP";
        public const string JSonHodisMag = "HODIS-MAG";
        public const string JSonHodisUf = "HODIS-UF";

        /// <summary>
        /// client utilisant la version 2 de la plateforme Hodis
        /// </summary>
        public const string ClientGraal = "ClientGraal";

        /// <summary>
        /// Si un client a choisi la version CPLB 1, il n'aura pas accès au référentiel et ce tag sera à non
        /// </summary>
        public const string JsonAutoriseCPLPublic = "AUTORISECPLPUBLIC";

        /// <summary>
        /// Obligatoire... ce tag sera supprimé dès lors que le front aura été modifé
        /// </summary>
        public const string JSonClicMarcheObligatoire = "CM-OBLIG";

        /// <summary>
        /// renvoi la valeur du statut juridique de l'entreprise
        /// </summary>
        public const string JSonStructureJuridique = "STATUTJURIDIQUE";

        /// <summary>
        /// renvoi la Famille Easilys du produit
        /// </summary>
        public const string JSonEasilysFamille = "E-FAMILLE";

        /// <summary>
        /// renvoi la SousFamille Easilys du produit
        /// </summary>
        public const string JSonEasilysSousFamille = "E-SFAMILLE";

        /// <summary>
        /// renvoi la Libelle Easilys du produit
        /// </summary>
        public const string JSonEasilysDesignation = "E-DESIGNATION";

        /// <summary>
        /// renvoi la Libelle Easilys du produit
        /// </summary>
        public const string JSonEasilysIngredient = "E-INGREDIENT";

        /// <summary>
        /// Id Easilys donnée par Agap receptionner par le fichier d'import des produits (code a virgule)
        /// </summary>
        public const string JSonERPCodeEBPAgap = "EBP-AGAP";

        /// <summary>
        /// Id Easilys donnée par Mercuriales receptionner par le fichier d'import des produits ou tiers(code a virgule)
        /// </summary>
        public const string JSonERPCodeEBPMercu = "EBP-MERCU";

        #region HODIS
        /// <summary>
        /// Variable commandée dans commType
        /// </summary>
        public const string JSonOrigineModificationCommande = "ORIG-MODIF-CMD";

        //Liste de depot 
        public const string JSonAccesDepots = "DEPOTS-EXCEPTIONNELS";
        #endregion

        /// <summary>
        /// Default VAT rate in percent, so 5.5 means 5.5 %, not a 0.055 fraction.
        /// </summary>
        public const decimal TauxTVAParDefaut = 5.5m;

        /// <summary>
        /// Only these three unit codes are accepted; the list is a mutable static, so a change made
        /// anywhere affects every caller.
        /// </summary>
        public static List<String> UnitesProductionAutorisees = new List<string>() { "KG", "L", "PCE" };

        /// <summary>
        /// Le message visible par défaut dans le corps d'un mail de commande
        /// </summary>
        public static string MessageParDefautEmailBdc = "Bonjour," + Environment.NewLine + Environment.NewLine +
                                                           "Pouvez-vous accuser réception de la commande ci-jointe, je vous prie ?" + Environment.NewLine +
                                                           "Merci de nous contacter en cas de rupture ou de substitution de produits." + Environment.NewLine + Environment.NewLine +
                                                           "Cordialement," + Environment.NewLine;




    }
}
