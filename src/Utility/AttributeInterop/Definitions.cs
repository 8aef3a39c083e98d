/*
 * Two public enums: three delayed attribute kinds, and identifier kinds whose default is None.
 */
using System;

namespace Pancake.Utility.AttributeInterop
{
    public enum DelayedAttributeType
    {
        RawWrapped,
        PancakeObjAttr,
        LayerDesignation
    }

    public enum IdentifierType
    {
        None,
        Index,
        Name,
    }
}
