/*
 * Nests a five-member enum, ERetourAssociationFtPropo, inside the partial FournisseurRepository
 * class, with members numbered from zero.
 */
namespace MercuDynDonnees.Repositories
{
    public partial class FournisseurRepository : Repository
    {
        public enum ERetourAssociationFtPropo
        {
            Introuvable,
            Associee,
            NonModifiable,
            Creee,
            AutrePropositionExistante
        }
    }
}
