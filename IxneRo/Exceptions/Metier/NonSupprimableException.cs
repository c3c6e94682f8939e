/*
 * Defines an exception type with only the three standard constructors, adding no state or
 * behaviour beyond its own type.
 */
using System;

namespace IxneRo.Exceptions.Metier
{
    [Serializable]
    public class NonSupprimableException : Exception
    {
        public NonSupprimableException()
        {
        }

        public NonSupprimableException(string message)
            : base(message)
        {
        }

        public NonSupprimableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
