using System.Windows.Input;

namespace MercuDyn4.Classes
{
    /// <summary>
    /// Commands of the client's own that no WPF command set offers.
    /// </summary>
    public static class Motifs
    {
        /// <summary>
        /// Moves the rows selected on the left into the list on the right.
        /// </summary>
        public static readonly RoutedUICommand DeplacerADroite =
            new RoutedUICommand("Ajouter", nameof(DeplacerADroite), typeof(Motifs));

        /// <summary>
        /// Removes the rows selected in the list on the right.
        /// </summary>
        public static readonly RoutedUICommand SupprimerADroite =
            new RoutedUICommand("Retirer", nameof(SupprimerADroite), typeof(Motifs));
    }
}
