#nullable enable

using System;

namespace System.Runtime.CompilerServices
{
    // Used by the compiler to indicate nullability in metadata.
    // Note: This is not a public type and should not be referenced directly by consumers.
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
        /// <summary>
        /// Default nullability flag for members in this scope that carry no NullableAttribute of
        /// their own.
        /// </summary>
        public NullableContextAttribute(byte p) => Flag = p;
    }
}
