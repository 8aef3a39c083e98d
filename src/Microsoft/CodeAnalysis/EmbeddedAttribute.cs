/*
 * Declares an empty internal sealed attribute that serves only as a marker.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
