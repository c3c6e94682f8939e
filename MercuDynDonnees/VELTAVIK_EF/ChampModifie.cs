using System;

namespace VELTAVIK_EF.Audit
{
    /// <summary>
    /// Un champ modifié : nom (Item1), ancienne valeur (Item2), nouvelle valeur (Item3)
    /// </summary>
    public class ChampModifie : Tuple<string, object, object>
    {
        public ChampModifie(string nomChamp, object ancienneValeur, object nouvelleValeur)
            : base(nomChamp, ancienneValeur, nouvelleValeur)
        {
        }
    }
}
