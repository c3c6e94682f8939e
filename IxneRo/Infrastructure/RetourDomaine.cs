using IxneRo.Interface;

namespace IxneRo.Infrastructure
{
    /// <summary>
    /// Objet générique  repésentant la classe retour des classes de la couche domaine
    /// </summary>
    /// <typeparam name="T">le type d'obj à retourner</typeparam>
    public class RetourDomaine<T>
    {

        public RetourDomaine(IMessageErreur erreur, T resultat)
        {
            Erreur = erreur;
            Resultat = resultat;
        }
        
        public RetourDomaine()
        {
            
        }

        public IMessageErreur Erreur { get; set; } = null;
        /// <summary>
        /// Only Erreur decides, so a result can be present alongside an error.
        /// </summary>
        public bool AUneErreur { get { return Erreur != null; } }
        public T Resultat { get; set; } = default(T);
    }
}
