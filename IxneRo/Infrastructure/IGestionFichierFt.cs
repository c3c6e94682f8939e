namespace IxneRo.Infrastructure
{
    /// <summary>
    /// Stockage des fichiers des fiches techniques
    /// </summary>
    public interface IGestionFichierFt
    {
        bool Exists(string source);
        void Move(string source, string destination);
        void Upload(string source, string destination);
    }
}
