/*
 * Defines an exception type with the three standard constructors and no added members, so it can
 * be caught by its type.
 */
using System;

namespace IxneRo.Exceptions
{
    [Serializable]
    public class NonTrouveException : Exception
    {
        public NonTrouveException()
        {
        }
        public NonTrouveException(string message)
            : base(message)
        {
        }

        public NonTrouveException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
