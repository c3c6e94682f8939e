/*
 * Runs raw SQL through an EF Database and returns the rows as ExpandoObject instances, one member
 * per column. The connection is opened only if it was closed and is restored to that state, and
 * the command joins the transaction EF has open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Dynamic;

namespace VELTAVIK_EF
{
    /// <summary>
    /// Requêtes SQL brutes dont les lignes sont lues en objets dynamiques (un membre par colonne)
    /// </summary>
    public static class DatabaseExtensions
    {
        public static IEnumerable<dynamic> DynamicSqlQuery(this Database database, string sql, params object[] parametres)
        {
            var connexion = database.Connection;
            // The connection is left as it was found, open or closed.
            bool ouverte = connexion.State == ConnectionState.Open;
            if (!ouverte) connexion.Open();
            try
            {
                using (var commande = connexion.CreateCommand())
                {
                    commande.CommandText = sql;
                    commande.Transaction = database.CurrentTransaction?.UnderlyingTransaction;
                    // Each parameter must be a parameter object of the connection's provider.
                    foreach (var parametre in parametres)
                        commande.Parameters.Add(parametre);

                    var lignes = new List<dynamic>();
                    using (var lecteur = commande.ExecuteReader())
                    {
                        while (lecteur.Read())
                        {
                            // A repeated column name overwrites the earlier value in the row.
                            IDictionary<string, object> ligne = new ExpandoObject();
                            for (int i = 0; i < lecteur.FieldCount; i++)
                                ligne[lecteur.GetName(i)] = lecteur.IsDBNull(i) ? null : lecteur.GetValue(i);
                            lignes.Add(ligne);
                        }
                    }
                    // Every row has been read before the reader and the connection close.
                    return lignes;
                }
            }
            finally
            {
                if (!ouverte) connexion.Close();
            }
        }
    }
}
