namespace IxneRo.Interface
{
    /// <summary>
    /// Élément ordonné par un indice
    /// </summary>
    public interface IAvecIndice
    {
        int Indice { get; set; }
    }
}
