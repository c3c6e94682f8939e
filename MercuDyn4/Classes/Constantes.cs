namespace MercuDyn4.Classes {
	/// <summary>
	/// Fixed main window size, plus the theme, page and button names referred to by string.
	/// </summary>
	internal static class Constantes {
		public const double LargeurFenetre = 1220.0;
		public const double HauteurFenetre = 697.015;
		public const string NomTheme = "Office2013LightGray";
		public const string NomPageSpeciaux = "BwPageSpeciaux";
		public const string NomPageDepart = "BwPageDepart";
		public const string NomBoutonCommandeEnCours = "BtnNavCommandeCours";
	}

    /// <summary>
    /// Dialog severities, from information to danger. Their implicit values are 0 to 3, so
    /// reordering them changes those values.
    /// </summary>
    public enum EnumTypeDialog
    {
        //
        // Résumé :
        //     Description : Envoyer une notification d’information à l’utilisateur.
        Info,
        //
        // Résumé :
        //     Description : Envoyer une notification de réussite à l’utilisateur.
        Success,
        //
        // Résumé :
        //     Description : Envoyer une notification d’avertissement à l’utilisateur.
        Warning,
        //
        // Résumé :
        //     Description : Envoyer une notification de danger à l’utilisateur.
        Danger
	}
}
