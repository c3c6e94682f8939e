/*
 * Gives one entry point to the data domains. Each domain is created on first access from the same
 * lazily built database context and the current identity service, then cached for the object's
 * lifetime. Because all domains share ContexteDb, changes made through any of them are written
 * together by SauverChangement. The technical-sheet file handler is either injected or, by
 * default, an AzureBlob built from a name that depends on whether a debugger is attached. Only the
 * supplier repository receives that handler.
 */
using IxneRo.Interface;
using MercuDynDonnees.Domaines;

namespace MercuDynDonnees
{
    public class AccesDonnees
    {
        private DomaineUtilisateur _domaineUtilisateur;
        private DomaineCommande _domaineCommande;
        private DomaineMercuriale _domaineMercuriale;
        private DomaineGeneral _domaineGeneral;
        private DomaineIntegrationTiers _domaineIntegration;
        private DomaineFournisseur _domaineFournisseur;
        private DomaineNutrition _domaineMenu;
        private DomaineSpeciaux _domaineSpeciaux;
        private DomaineAnalyse _domaineAnalyse;
        private DomaineNutrition _domaineNutrition;
        private IxneRo.Infrastructure.IGestionFichierFt _gestionFichierFt;

        /// <summary>
        /// Null when the identity service returns no identity for the current user; ContexteDb then
        /// falls back to the parameterless context constructor.
        /// </summary>
        public string CnxStringUtilisee => ServiceIdentite.ObtenirIdentityPourUserCourant()?.ConnectionString;

        public IIdentityService ServiceIdentite { get; set; }

        private MercuDynContexte _contexteDb;
        /// <summary>
        /// Built once, on the first read of this property or of any domain. Later changes to
        /// ServiceIdentite or to its current user do not replace a context that already exists.
        /// </summary>
        public MercuDynContexte ContexteDb => _contexteDb ?? (_contexteDb = CnxStringUtilisee != null ? new MercuDynContexte(CnxStringUtilisee) : new MercuDynContexte());

        public AccesDonnees(IIdentityService serviceIdentite, IxneRo.Infrastructure.IGestionFichierFt gestionFichierFt = null)
        {
            ServiceIdentite = serviceIdentite;
            _gestionFichierFt = gestionFichierFt ?? new Infrastructure.AzureBlob(System.Diagnostics.Debugger.IsAttached ? "test" : "fichestech");
        }

        /// <summary>
        /// A null contexte is not an error here: ContexteDb then builds one lazily, as with the
        /// other constructor.
        /// </summary>
        public AccesDonnees(IIdentityService serviceIdentite, MercuDynContexte contexte, IxneRo.Infrastructure.IGestionFichierFt gestionFichierFt = null)
        {
            ServiceIdentite = serviceIdentite;
            _contexteDb = contexte;
            _gestionFichierFt = gestionFichierFt ?? new Infrastructure.AzureBlob(System.Diagnostics.Debugger.IsAttached ? "test" : "fichestech");
        }

        public DomaineNutrition DomaineNutrition => _domaineNutrition ?? (_domaineNutrition = new DomaineNutrition(ContexteDb, ServiceIdentite));

        public DomaineCommande DomaineCommande => _domaineCommande ?? (_domaineCommande = new DomaineCommande(ContexteDb, ServiceIdentite));

        public DomaineFournisseur DomaineFournisseur => _domaineFournisseur ?? (_domaineFournisseur = new DomaineFournisseur(ContexteDb, ServiceIdentite, new Repositories.FournisseurRepository(ContexteDb, _gestionFichierFt)));

        public DomaineUtilisateur DomaineUtilisateur => _domaineUtilisateur ?? (_domaineUtilisateur = new DomaineUtilisateur(ContexteDb, ServiceIdentite));

        public DomaineMercuriale DomaineMercuriale => _domaineMercuriale ?? (_domaineMercuriale = new DomaineMercuriale(ContexteDb, ServiceIdentite));


        public DomaineAnalyse DomaineAnalyse => _domaineAnalyse ?? (_domaineAnalyse = new DomaineAnalyse(ContexteDb, ServiceIdentite));


        /// <summary>
        /// This is a separate cached instance from DomaineNutrition, so the two properties return
        /// two distinct objects over the same context.
        /// </summary>
        public DomaineNutrition DomaineMenu => _domaineMenu ?? (_domaineMenu = new DomaineNutrition(ContexteDb, ServiceIdentite));

        public DomaineSpeciaux DomaineSpeciaux => _domaineSpeciaux ?? (_domaineSpeciaux = new DomaineSpeciaux(ContexteDb, ServiceIdentite));

        public DomaineGeneral DomaineGeneral => _domaineGeneral ?? (_domaineGeneral = new DomaineGeneral(ContexteDb, ServiceIdentite));

        public DomaineIntegrationTiers DomaineIntegration => _domaineIntegration ?? (_domaineIntegration = new DomaineIntegrationTiers(ContexteDb, ServiceIdentite));

        public int SauverChangement(bool histoManuelle)
        {
            // Returns the context's own result, and histoManuelle is passed through unchanged.
            return ContexteDb.SauverChangement(histoManuelle);
        }
    }
}
