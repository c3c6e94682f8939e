namespace MercuDyn4.Classes.Messages {
	/// <summary>
	/// Indique le type de l'événement
	/// </summary>
	public enum EntityMessageType {
		/// <summary>
		/// Implicit values are 0, 1 and 2, so reordering changes them.
		/// </summary>
		Added,

		Deleted,

		Changed
	}
}
