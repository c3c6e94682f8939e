using System;

namespace MercuDynDonnees.Properties
{
    /// <summary>
    /// Specifies the details implicitly used symbol should be otherwise treated as used (by code analysis).
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Specifies the simple mark on symbol as used.
        /// </summary>
        Default = 0x0007,

        /// <summary>
        /// Specifies the symbol should be treated as used when it's accessed (any usage).
        /// </summary>
        Access = 0x0001,

        /// <summary>
        /// Specifies the symbol should be treated as used when it's assigned from outside using operator '='.
        /// </summary>
        Assign = 0x0002,

        /// <summary>
        /// 0x4 is a separate bit, so it can be combined with Access and Assign.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 0x0004,

        /// <summary>
        /// 0x8 is outside Default (0x0007), so it is never included unless set explicitly.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 0x0008
    }
}
