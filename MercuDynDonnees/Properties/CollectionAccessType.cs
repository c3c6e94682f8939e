using System;

namespace MercuDynDonnees.Properties
{
    /// <summary>
    /// Specifies the kind of collection access.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// Method does not use or modify content of the collection.
        /// </summary>
        None = 0,

        /// <summary>
        /// Method only reads content of the collection but does not modify it.
        /// </summary>
        Read = 0x1,

        /// <summary>
        /// Method can change content of the collection but does not add new elements.
        /// </summary>
        ModifyExistingContent = 0x2,

        /// <summary>
        /// Method can add new elements to the collection.
        /// </summary>
        UpdatedContent = 0x2 | 0x4
    }
}
