namespace IxneRo.Interface
{
    /// <summary>
    /// Objet appartenant à un utilisateur
    /// </summary>
    public interface IObjetUtilisateur
    {
        int UtilisateurId { get; }
    }
}
