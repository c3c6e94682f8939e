/*
 * Declares the data contract the application calls for products, ranges, establishments,
 * suppliers, orders, mercuriale price lists, tariffs, inventories, exports and Hodis transfers. It
 * holds no state and no logic. Members return one of four things: an identifier, a model or view
 * object, a stream for exports, or IxneRo's RetourDomaine wrapper. Identifiers are strings for
 * products, orders, selections, tariffs and inventories, and ints for establishments, suppliers
 * and depots. Many operations come as overloads that differ only in scope, such as one
 * establishment or a list, one product or an array, so callers pick by the arguments they hold.
 */
using System;
using System.Collections.Generic;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Inventaire;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;

namespace MercuDynDonnees.Interfaces
{
    /// <summary>
    /// A class implementing this interface must provide every member, and each overload below
    /// counts as a separate member.
    /// </summary>
    public interface IMercudynAPI
    {
        /// <summary>
        /// Product identifiers are strings throughout the contract, so the string returned here has
        /// the type that ObtenirGammesDuProduit, SupprimerProduitclient and
        /// AjoutOuModifierProduitTiers take.
        /// </summary>
        string AjouterProduitHorsMarche(MercuDynDonnees.Modeles.Produit.ProduitClient produit);
        string AjouterProduitLocal(MercuDynDonnees.Modeles.Produit.ProduitLocal produit);
        /// <summary>
        /// This returns an int to the caller, while ModifGammesDansProduit on the next line returns
        /// nothing. Both take the product id as a string and the range ids as a list of int.
        /// </summary>
        int AffecterGammesDansProduit(string idProduit, System.Collections.Generic.List<int> gammesIds);
        void ModifGammesDansProduit(string idProduit, System.Collections.Generic.List<int> gammesIds);

        MercuDynDonnees.Vues.Utilisateur.VueIdentityUtilisateurMercu ConnexionApplication(string origineConnexion);
        /// <summary>
        /// The new order's id comes back as a string. The order members below, such as MajLignes,
        /// ObtenirCommandeDetaillee, EnvoyerBDC and SupprimerCommande, take commandeId as a string.
        /// </summary>
        string CreerCommande(string nom, int etablissementId);
        int CreerEtablissement(MercuDynDonnees.Modeles.Utilisateur.Etablissement eta);
        string CreerEtSauverSelection(MercuDynDonnees.Vues.Utilisateur.VueSelection vue);

        /// <summary>
        /// Quantities and prices are chosen separately through dupQ and dupPrix. The copy gets its
        /// own name and target establishment, and its new id is returned as a string.
        /// </summary>
        string DupliquerCommande(string nom, string commandeId, bool dupQ, bool dupPrix, int idEtab);

        void CreerEtabInfosFournisseurs(int fournId, int depotId, System.Collections.Generic.List<int> etabsId);
        void MajEtabInfosFournisseurs(MercuDynDonnees.Vues.Utilisateur.VueModifierInfoFournisseurParEtab vue);
        /// <summary>
        /// Update and delete members that return RetourDomaine&lt;bool&gt; give the caller a result
        /// object. Their void siblings, such as MajEtabInfosFournisseurs, hand back nothing.
        /// </summary>
        IxneRo.Infrastructure.RetourDomaine<bool> MajEtablissement(MercuDynDonnees.Modeles.Utilisateur.Etablissement eta);

        IxneRo.Infrastructure.RetourDomaine<bool> SupprimerEtablissement(MercuDynDonnees.Modeles.Utilisateur.Etablissement eta);
        IxneRo.Infrastructure.RetourDomaine<bool> SupprimerFournisseurLocal(int fournisseurId);

        /// <summary>
        /// Changed lines and per-supplier details travel in two separate lists for the same order.
        /// </summary>
        void MajLignes(string commandeId, System.Collections.Generic.List<MercuDynDonnees.Vues.Commande.VueLigneCommande> lignesModifiees, System.Collections.Generic.List<MercuDynDonnees.Vues.Commande.VueCommandeFournisseur> detailFournisseurs);

        void MajPrefFournisseur(MercuDynDonnees.Vues.Utilisateur.VueChoixFournisseur vue);
        void MajSelection(MercuDynDonnees.Vues.Utilisateur.VueSelection vue);

        void MajUtilisateur(string raisonSociale);
        IxneRo.Infrastructure.RetourDomaine<bool> ModifierProduit(MercuDynDonnees.Modeles.Produit.ProduitMinimum produit);

        /// <summary>
        /// With no argument, nbCommandes is 10.
        /// </summary>
        System.Collections.Generic.List<MercuDynDonnees.Vues.Commande.CommandePourListe> ObtenirDernieresCommandes(int nbCommandes = 10);
        MercuDynDonnees.Vues.Mercuriale.VueDetailOffre ObtenirDetailOffre(string tarifId);
        /// <summary>
        /// This is the overload of ObtenirDetailOffre that also takes an establishment id.
        /// </summary>
        MercuDynDonnees.Vues.Mercuriale.VueDetailOffre ObtenirDetailOffre(string tarifId, int idEtablissement);

        MercuDynDonnees.Modeles.Utilisateur.Etablissement ObtenirEtablissement(IUtilisateur user, int etablissementId);
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Utilisateur.Etablissement> ObtenirEtablissements(IUtilisateur user);
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Familles.Famille> ObtenirFamilles();
        System.Collections.Generic.List<FamilleOuGamme> ObtenirFamillesEtGammes();
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Familles.Famille> ObtenirFamillesPourEtab(int etabId);
        System.Collections.Generic.List<FamilleOuGamme> ObtenirFamillesEtGammesPourEtab(int etabId);
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Familles.Gamme> ObtenirGammesDuProduit(string produitId);
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Fournisseurs.Fournisseur> ObtenirFournisseurs();
        /// <summary>
        /// The overloads differ in return type: the parameterless one yields Fournisseur, this one
        /// FournisseurAbstrait, and ObtenirFournisseursMinimums yields FournisseurMinimum with a
        /// nullable establishment id.
        /// </summary>
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Fournisseurs.FournisseurAbstrait> ObtenirFournisseurs(int etablissementId);
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Fournisseurs.FournisseurMinimum> ObtenirFournisseursMinimums(int? etabId);
        /// <summary>
        /// The int ids returned here are the kind that AffecterFournisseurLocal and
        /// CreerEtabInfosFournisseurs take as flId, fournId and depotId.
        /// </summary>
        int AjouterFournisseurLocal(MercuDynDonnees.Modeles.Fournisseurs.FournisseurLocal fl);
        int AjouterDepot(MercuDynDonnees.Modeles.DepotFournisseur df);
        void AffecterFournisseurLocal(int flId, int etabId);
        /// <summary>
        /// This overload takes a list of establishment ids; the line above takes a single id.
        /// </summary>
        void AffecterFournisseurLocal(int flId, System.Collections.Generic.List<int> etabsId);
        void RemplacerReferencementFamillePar(System.Collections.Generic.List<object> famId, int fournId);

        /// <summary>
        /// Both dates are nullable here, unlike the weekly variant on the next declaration, which
        /// requires both.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<CommandePourListe>
            ObtenirListeCommande(DateTime? debut, DateTime? fin, int idEtablissement, int nbCommandes);
        System.Collections.ObjectModel.ObservableCollection<CommandePourListe>
            ObtenirListeCommandeParSemaine(DateTime debut, DateTime fin, int idEtablissement);
        /// <summary>
        /// With no argument, nbCommandes is -1.
        /// </summary>
        System.Collections.Generic.List<CommandeMinimale>
            ObtenirListeCommandeMinimale(int nbe, int nbCommandes = -1);
        void ModifierIndiceProduitsClients(System.Collections.Generic.List<MercuDynDonnees.Vues.Utilisateur.VueProduitSelectionne> produits);
        void ModifierIndiceProduitsLocaux(System.Collections.Generic.List<MercuDynDonnees.Vues.Utilisateur.VueProduitSelectionne> produits);

        /// <summary>
        /// The four mercuriale queries all return DonneesMercuriale. They differ in their inputs: a
        /// family or range with a date, a local variant whose date defaults to null, a client
        /// variant with no date, and a selection id.
        /// </summary>
        DonneesMercuriale ObtenirMercuriale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale, bool sansFournisseurs);
        DonneesMercuriale ObtenirMercurialeLocale(FamilleOuGamme famille, int etablissementId, DateTime? dateMercuriale = null);
        DonneesMercuriale ObtenirMercurialeClient(FamilleOuGamme familleId, int etablissementId, bool sansFournisseurs);

        DonneesMercuriale ObtenirMercurialePourSelection(int etablissementId, DateTime? dateMercuriale, string selectionId, bool sansFournisseurs);

        /// <summary>
        /// ObtenirMieuxDisantPour, OptimiserMieuxDisantPour and AffecterFournisseurA share the same
        /// inputs: valid lines, an establishment and excluded supplier ids. AffecterFournisseurA
        /// adds a target supplier id first.
        /// </summary>
        System.Collections.Generic.List<DetailOffreFournisseurParProduit>
            ObtenirMieuxDisantPour(System.Collections.Generic.IEnumerable<VueLigneCommande> lignesProduitsValides, int etablissementId,
                System.Collections.Generic.IEnumerable<int> idFournisseursExclus);
        System.Collections.Generic.List<DetailOffreFournisseurParProduit>
            OptimiserMieuxDisantPour(System.Collections.Generic.IEnumerable<VueLigneCommande> lignesProduitsValides, int etablissementId,
                System.Collections.Generic.IEnumerable<int> idFournisseursExclus);
        System.Collections.Generic.List<DetailOffreFournisseurParProduit>
            AffecterFournisseurA(int idFournisseur, System.Collections.Generic.IEnumerable<VueLigneCommande> lignesProduitsValides,
                int etablissementId, System.Collections.Generic.IEnumerable<int> idFournisseursExclus);
        /// <summary>
        /// The caller passes an int hash code together with the order id and gets a string back.
        /// </summary>
        string ObtenirModifieurConcurrent(string commandeId, int hashCode);
        VueCommandeDetaillee ObtenirCommandeDetaillee(string commandeId);
        /// <summary>
        /// This shares its signature with ObtenirCommandeDetaillee on the line above but has a
        /// different name, so the two stay separate members.
        /// </summary>
        VueCommandeDetaillee MaJEtObtenirCommandeDetaillee(string commandeId);
        void EnvoyerBDC(string commandeId, ParametresEnvoiBDC parametres);

        void ModifierTarif(MercuDynDonnees.Vues.Mercuriale.VueDetailOffre t);
        void SupprimerTarif(string tarifId);
        string AjouterTarif(Tarif t);

        ProduitMinimum ObtenirProduitMinimum(string produitId);
        System.Collections.Generic.List<VueRechercheToutesFamilles> ObtenirProduitsPourRechercheToutesFamilles();
        System.Collections.Generic.List<MercuDynDonnees.Vues.Utilisateur.VueChoixFournisseurParFamille> ObtenirPreferenceFournisseur(int etablissementId);

        VueSelection ObtenirSelection(string selectionId);
        OffresProduit OffrePourProduit(string produitId, decimal qteDemandee, int etablissementId);
        System.Collections.Generic.IList<MercuDynDonnees.Vues.Utilisateur.VueSelection> ObtenirSelections(int familleId);
        IxneRo.Infrastructure.RetourDomaine<bool> SupprimerProduitclient(string produitId);
        void SupprimerProduitLocal(string produitId);
        void SupprimerSelection(string selectionId);

        MercuDynDonnees.Vues.ParametrageGlobal ObtenirParametrageGlobal();
        /// <summary>
        /// Options come either as the full list, filtered by avecInactifs, or as those assigned to
        /// one user id. Both are returned as read-only lists.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<MercuDynDonnees.Modeles.OptionMercudyn> ObtenirOptionsMercudyn(bool avecInactifs);
        System.Collections.Generic.IReadOnlyList<MercuDynDonnees.Modeles.OptionMercudyn> ObtenirOptionsAffecteesA(int idUtilisateur);
        int AjoutOuModifierProduitTiers(string produitId, int? fourId, string tiersApp, string codeTiers);
        /// <summary>
        /// This overload of ModifierIndiceProduitsClients takes product ids and an int deplacement
        /// instead of a list of view objects.
        /// </summary>
        void ModifierIndiceProduitsClients(System.Collections.Generic.List<string> ids, int deplacement);

        void ModifierNomCommande(string id, string nom);
        void SupprimerCommande(string commandeId);

        MercuDynDonnees.Vues.Inventaire.VueInventaire ObtenirInventaire(int etabId);
        decimal? ObtenirPrixInventairePour(int etabId, string productId);
        /// <summary>
        /// The array form returns a VueRetourMajPrix view. The single-product form above returns a
        /// nullable decimal.
        /// </summary>
        MercuDynDonnees.Vues.Inventaire.VueRetourMajPrix ObtenirPrixInventairePour(int etabId, string[] productId);
        string SauverInventaire(MercuDynDonnees.Vues.Inventaire.VueInventaire vueInventaire);
        System.IO.MemoryStream ExporterMercuPapier(int etabId, System.DateTime dateMercu);
        /// <summary>
        /// Import takes a file path and wraps the resulting VueInventaire in RetourDomaine. The two
        /// export members return a MemoryStream, and ExporterInventaire has pdf set to false by
        /// default.
        /// </summary>
        IxneRo.Infrastructure.RetourDomaine<MercuDynDonnees.Vues.Inventaire.VueInventaire> ImporterInventaire(string path, int etabId);
        System.IO.MemoryStream ExporterInventaire(MercuDynDonnees.Vues.Inventaire.VueInventaire vi, bool pdf = false);

        System.Collections.Generic.List<MercuDynDonnees.Vues.Utilisateur.VueModifierInfoFournisseurParEtab> ObtenirInfoNonExclueFourEtab(MercuDynDonnees.Modeles.Utilisateur.Etablissement e);
        System.Collections.Generic.List<MercuDynDonnees.Vues.Utilisateur.VueModifierInfoFournisseurParEtab> ObtenirInfoFourEtab(MercuDynDonnees.Modeles.Utilisateur.Etablissement e);
        /// <summary>
        /// This overload locates one entry by establishment id and supplier id. The two above take
        /// a whole Etablissement and return lists.
        /// </summary>
        MercuDynDonnees.Vues.Utilisateur.VueModifierInfoFournisseurParEtab ObtenirInfoFourEtab(int vcfEtablissementId, int vcfFournisseurId);

        void AffecterEtatCommande(string commandeId, string etatId);
        EtatParCommande ObtenirEtatCommande(string commandeId);

        FournisseurMinimum ObtenirFournisseurMinimum(int detailTarifFournisseurId);
        System.Collections.Generic.List<FournisseurAbstrait> ObtenirFournisseursPour(string join);
        /// <summary>
        /// TransfererHodis returns bytes per establishment inside RetourDomaine. Validation also
        /// works per establishment, while cancellation works on one order.
        /// </summary>
        IxneRo.Infrastructure.RetourDomaine<byte[]> TransfererHodis(int etabId);
        IxneRo.Infrastructure.RetourDomaine<bool> ValiderTransfertHodisSurCommandes(int etabId);
        void AnnulerTransfertHodisSurCommande(string commandeId);

        /// <summary>
        /// These two are yes/no checks on an order's state. AffecterEtatCommande and
        /// ObtenirEtatCommande set and read the state by string ids.
        /// </summary>
        bool CommandeEstTerminee(string commandeId);
        bool CommandeEstEnValidation(string commandeId);

        bool AffectationsHodisManquantes(List<string> idProduits);

        IxneRo.Infrastructure.RetourDomaine<bool> DemanderValidationCommande(string commandeId);

        /// <summary>
        /// Validation takes the supplier id and an engagement number alongside the order id.
        /// </summary>
        IxneRo.Infrastructure.RetourDomaine<bool> ValiderCommande(string commandeId, int fournisseurId, string numeroEngagement);

        System.Collections.Generic.List<MercuDynDonnees.Vues.VueSpeciaux> ObtenirListSpeciaux(int departement);
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Fournisseurs.FournisseurImage> ObtenirImagesFournisseurs(List<int> fournisseurs);
        System.Collections.Generic.List<MercuDynDonnees.Modeles.Fournisseurs.FournisseurImage> ObtenirLogosFournisseurPourAccueil();
        IxneRo.Infrastructure.RetourDomaine<bool> IncrementerCompteurSpeciaux(int speciauxId);
        System.Collections.Generic.List<MercuDynDonnees.Modeles.InformationAccueil> ObtenirInformationsAccueil();
        /// <summary>
        /// Export of order statistics takes a list of order ids and returns a MemoryStream.
        /// </summary>
        System.IO.MemoryStream ExporterStatsCommandes(List<string> commandesId);
    }
}
