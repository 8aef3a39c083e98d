/*
 * Declares a module-level attribute, allowed once and not inherited, that carries an integer
 * version in a public readonly field set by its constructor.
 */
using System;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed class RefSafetyRulesAttribute : Attribute
{
    public readonly int Version;

    public RefSafetyRulesAttribute(int version) => Version = version;
}
