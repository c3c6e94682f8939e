namespace MercuDynDonnees.Properties
{
    /// <summary>
    /// Specifies the condition type.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// Condition an assertion method checks on its argument.
        /// </summary>
        IS_TRUE = 0,

        IS_FALSE = 1,

        IS_NULL = 2,

        IS_NOT_NULL = 3
    }
}
