#nullable enable

using System;

namespace System.Runtime.CompilerServices
{
    // Used by the compiler to indicate nullability in metadata.
    // Note: This is not a public type and should not be referenced directly by consumers.
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field
        | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue
        | AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;
        /// <summary>
        /// Single-byte form: one flag applies to the type and all its type arguments.
        /// </summary>
        public NullableAttribute(byte p) => NullableFlags = new byte[] { p };
        /// <summary>
        /// Array form: one flag per type, in order through the type and its nested type arguments.
        /// </summary>
        public NullableAttribute(byte[] p) => NullableFlags = p;
    }
}
