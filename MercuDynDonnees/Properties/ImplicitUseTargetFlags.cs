using System;

namespace MercuDynDonnees.Properties
{
    /// <summary>
    /// Specifies what is considered to be used implicitly when annotated with <see cref="MeansImplicitUseAttribute"/>.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default refers to Itself, so it equals 1 even though Itself is declared after it.
        /// </summary>
        Default = Itself,
        Itself = 1,
        /// <summary>Members of entity marked with attribute are considered used.</summary>
        Members = 2,
        /// <summary>
        /// Itself | Members = 1 | 2 = 3.
        /// </summary>
        WithMembers = Itself | Members
    }
}
