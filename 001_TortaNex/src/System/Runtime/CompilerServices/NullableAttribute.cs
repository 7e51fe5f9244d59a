/*
 * Attribute that holds nullable annotation flags as a byte array.
 */
using System;
using Microsoft.CodeAnalysis;

namespace System.Runtime.CompilerServices
{
    [Embedded]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps the single flag in a one-element array.
        /// </summary>
        public NullableAttribute(byte flag)
        {
            NullableFlags = new byte[1] { flag };
        }

        /// <summary>
        /// Keeps the given array reference; the array is not copied.
        /// </summary>
        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }
    }
}
