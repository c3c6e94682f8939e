/*
 * Pages that can be disposed, prepare to close, react after navigation, and flag refresh.
 */
using System;

namespace MercuDyn4.Pages {
	internal interface IMercudynPage : IDisposable {
		void PreparerFermeture();

		void ApresNavigationSur();

		bool DoitEtreMiseAjour { get; set; }
	}
}
