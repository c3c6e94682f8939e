/*
 * Declares static routed UI commands owned by FenetrePrincipale, each with display text and a
 * name. Every binding that uses one of these fields shares the same command instance.
 */
using System.Windows.Input;

namespace MercuDyn4.Fenetres
{
	public static class CommandesFenetre
	{
        public static readonly RoutedUICommand GenererErreur = new RoutedUICommand("Generer une erreur", nameof(GenererErreur), typeof(FenetrePrincipale));
        public static readonly RoutedUICommand NaviguerSynchro = new RoutedUICommand("Naviguer Vers Synchro", nameof(NaviguerSynchro), typeof(FenetrePrincipale));
        public static readonly RoutedUICommand NaviguerParametres = new RoutedUICommand("Naviguer vers les paramètres", nameof(NaviguerParametres), typeof(FenetrePrincipale));
	}
}
