/*
 * Declares an empty internal sealed attribute that serves only as a marker.
 */
using System;

namespace System.Runtime.CompilerServices 
{
    internal sealed class IsReadOnlyAttribute : Attribute { }
}
