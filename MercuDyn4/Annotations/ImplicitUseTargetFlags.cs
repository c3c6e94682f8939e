using System;

// ReSharper disable once CheckNamespace
namespace MercuDyn4.Annotations {
	/// <summary>
	/// Allows overriding <see cref="ImplicitUseTargetFlags"/> in cases specified in the <see cref="UsedImplicitlyAttribute"/>  
	/// </summary>
	[Flags]
	public enum ImplicitUseTargetFlags {
		/// <summary>Use current flags.</summary>
		Default = ImplicitUseTargetFlags.Itself,

		/// <summary>Entity marked with attribute is considered used.</summary>
		Itself = 1,

		/// <summary>Members of entity marked with attribute are considered used.</summary>
		Members = 2,

		/// <summary>Entity marked with attribute and all its members considered used.</summary>
		WithMembers = ImplicitUseTargetFlags.Itself | ImplicitUseTargetFlags.Members
	}
}
