/*
 * Lists seven accessor value kinds; Boolean is 0, the default.
 */
using System;

namespace Pancake.Utility.UniversalModifier
{
    public enum AccessorType
    {
        Boolean,
        Integer,
        Double,
        Enum,
        Guid,
        String,
        Other,
    }
}
