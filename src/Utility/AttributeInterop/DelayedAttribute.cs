using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using Pancake.GH.Attribute;
using Pancake.Interfaces;
using Rhino.DocObjects;

namespace Pancake.Utility.AttributeInterop
{
    /// <summary>
    /// One attribute input, kept as given until an export context turns it into ObjectAttributes:
    /// raw Rhino attributes (RawWrapped), a GhObjAttr (PancakeObjAttr), or a layer given by full
    /// path or index (LayerDesignation).
    /// </summary>
    public sealed class DelayedAttribute : IDisposable
    {
        public object RawAttributes { get; set; }
        public DelayedAttributeType Type { get; set; }

        /// <summary>
        /// Attributes built here are owned by this instance and disposed with it.
        /// </summary>
        private ObjectAttributes _constructed;

        /// <summary>
        /// The result may be broadcast to several objects, so it is never handed over for the
        /// caller to consume: intact is always false and the caller works on a duplicate.
        /// </summary>
        public bool TryGetObjectAttributes(IExportContext ctx, out ObjectAttributes attr, out bool intact)
        {
            intact = false;
            attr = _constructed;
            if (attr != null) return true;
            try
            {
                switch (Type)
                {
                    case DelayedAttributeType.RawWrapped:
                        attr = RawAttributes as ObjectAttributes;
                        break;
                    case DelayedAttributeType.PancakeObjAttr:
                        if (RawAttributes is GhObjAttr objAttr)
                            attr = _constructed = objAttr.Construct(ctx);
                        break;
                    case DelayedAttributeType.LayerDesignation:
                        if (RawAttributes is string layerName)
                            attr = _constructed = GhObjAttr.GetByLayerName(layerName).Construct(ctx);
                        else if (RawAttributes is int layerIndex)
                            attr = _constructed = new ObjectAttributes { LayerIndex = layerIndex };
                        break;
                }
            }
            catch (Exception)
            {
                attr = null;
            }
            return attr != null;
        }

        public IdentifierType GetLayerIdentifier(out int index, out string name)
        {
            index = -1;
            name = null;
            switch (RawAttributes)
            {
                case string layerName:
                    name = layerName;
                    return IdentifierType.Name;
                case int layerIndex:
                    index = layerIndex;
                    return IdentifierType.Index;
                case ObjectAttributes attr:
                    index = attr.LayerIndex;
                    return IdentifierType.Index;
                case GhObjAttr objAttr when objAttr.Layer != null && objAttr.Layer.IsReferenced:
                    name = objAttr.Layer.ReferenceIdentifier;
                    return IdentifierType.Name;
                default:
                    return IdentifierType.None;
            }
        }

        public void Dispose()
        {
            _constructed?.Dispose();
            _constructed = null;
        }
    }

    public static class DelayedAttributeGroup
    {
        /// <summary>
        /// Null items and empty layer names take the default attribute. Anything that is neither
        /// an attribute nor a layer designation fails the whole list.
        /// </summary>
        public static bool TryCreateDelayedAttributes(List<object> attrInput, DelayedAttribute defaultAttr,
            List<DelayedAttribute> output, out string error)
        {
            error = null;
            for (var i = 0; i < attrInput.Count; i++)
            {
                var item = attrInput[i];
                if (item is GH_ObjectWrapper wrapper) item = wrapper.Value;

                switch (item)
                {
                    case null:
                        output.Add(defaultAttr);
                        break;
                    case GhObjAttr objAttr:
                        output.Add(new DelayedAttribute { RawAttributes = objAttr, Type = DelayedAttributeType.PancakeObjAttr });
                        break;
                    case ObjectAttributes attr:
                        output.Add(new DelayedAttribute { RawAttributes = attr, Type = DelayedAttributeType.RawWrapped });
                        break;
                    case GH_String str:
                        output.Add(string.IsNullOrEmpty(str.Value) ? defaultAttr
                            : new DelayedAttribute { RawAttributes = str.Value, Type = DelayedAttributeType.LayerDesignation });
                        break;
                    case string layerName:
                        output.Add(string.IsNullOrEmpty(layerName) ? defaultAttr
                            : new DelayedAttribute { RawAttributes = layerName, Type = DelayedAttributeType.LayerDesignation });
                        break;
                    case GH_Integer integer:
                        output.Add(new DelayedAttribute { RawAttributes = integer.Value, Type = DelayedAttributeType.LayerDesignation });
                        break;
                    case int layerIndex:
                        output.Add(new DelayedAttribute { RawAttributes = layerIndex, Type = DelayedAttributeType.LayerDesignation });
                        break;
                    default:
                        error = $"Invalid attribute at position {i}: {item.GetType().Name} is not supported.";
                        return false;
                }
            }
            return true;
        }
    }
}
