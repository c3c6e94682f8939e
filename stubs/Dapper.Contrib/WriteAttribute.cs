// Stand-in for the Dapper.Contrib package, which no registry serves: only the members MercuDyn calls.
// [Write(false)] leaves a property out of the UPDATE that SqlMapperExtensions.Update builds.
using System;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class WriteAttribute : Attribute
    {
        public WriteAttribute(bool write)
        {
            Write = write;
        }

        /// <summary>False when the property must not be written.</summary>
        public bool Write { get; }
    }
}
