using System;
using System.Diagnostics;

namespace MercuDynDonnees.Vues
{
    /// <summary>
    /// The number of price proposals of one status per family, supplier and activation date;
    /// read by Dapper (DomaineFournisseur.ObtenirVueIndexPropositions), the SQL aliases name the
    /// properties.
    /// </summary>
    [DebuggerDisplay("{CodeFamille} {FournisseurId} {DateActivation} : {Propositions}")]
    public class VueIndexPropositions
    {
        /// <summary> Nombre de propositions </summary>
        public int Propositions { get; set; }

        /// <summary> Code de la famille </summary>
        public string CodeFamille { get; set; }

        public int FournisseurId { get; set; }

        /// <summary> Date d'activation des tarifs proposés </summary>
        public DateTime DateActivation { get; set; }
    }
}
