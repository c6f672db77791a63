namespace Microsoft.CodeAnalysis
{
    // Used to indicate members from this assembly which have been embedded into downstream
    // assemblies.
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
