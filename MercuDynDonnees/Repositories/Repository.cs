/*
 * Base for repositories: keeps the context and provides a read-through cache in the process-wide
 * MemoryCache.Default, shared by every repository instance.
 */
using System;
using System.Runtime.Caching;

namespace MercuDynDonnees.Repositories
{
	public class Repository
	{
		protected MercuDynContexte ContexteDb;
		public Repository(MercuDynContexte contexteDb)
		{
			ContexteDb = contexteDb;
		}

		/// <summary>
		/// On a hit, returns the stored object cast to T. On a miss, runs funcAction and stores its
		/// result under the given policy, unless the context disables caching. Keys share one
		/// global cache, so they must be unique across all callers.
		/// </summary>
		protected T ObtenirCache<T>(string cle, CacheItemPolicy cip, Func<T> funcAction)
		{

			T resultat;
			if (ACachePour(cle))
			{
				resultat = (T)MemoryCache.Default[cle];
			}
			else
			{
				resultat = funcAction();
				if (!ContexteDb.NePasUtiliserMemoryCache)
				{
					MemoryCache.Default.Set(cle, resultat, cip);
				}
			}

			return resultat;
		}

		public bool ACachePour(string cle)
		{
			return MemoryCache.Default.Contains(cle);
		}


	}
}
