using System;
using MercuDyn4.Annotations;

// ReSharper disable once CheckNamespace
namespace MercuDyn4.Annotations {
	/// <summary>
	/// Allows overriding <see cref="ImplicitUseKindFlags"/> in cases specified in the <see cref="UsedImplicitlyAttribute"/>  
	/// </summary>
	[Flags]
	public enum ImplicitUseKindFlags {
		/// <summary>Use current flags.</summary>
		Default = ImplicitUseKindFlags.Access | ImplicitUseKindFlags.Assign | ImplicitUseKindFlags.InstantiatedWithFixedConstructorSignature,
		/// <summary>Only entity marked with attribute considered used.</summary>
		Access = 1,
		/// <summary>Indicates implicit assignment or call of the tagged entity.</summary>
		Assign = 2,

		/// <summary>
		/// Indicates implicit instantiation of a type with fixed constructor signature.
		/// That means any unused constructor parameters won't be reported as such.
		/// </summary>
		InstantiatedWithFixedConstructorSignature = 4,

		/// <summary>Indicates implicit instantiation of a type.</summary>
		InstantiatedNoFixedConstructorSignature = 8
	}

}
