/*
 * Describes a dimension style by name only, and builds a new Rhino DimensionStyle carrying that
 * name; each instance draws a runtime id when created.
 */
using Pancake.Utility;
using Rhino;
using Rhino.DocObjects;
using System;
using Pancake.Interfaces;

namespace Pancake.GH.Attribute
{
    public sealed class VirtualAnnotationStyle : IVirtualDefinition
    {
        public string Name { get; set; }

        public ulong UniqueRuntimeId { get; private set; } = RandomNameGenerator.GenerateUniqueRuntimeId();

        public DimensionStyle Construct(IExportContext context)
        {
            return new DimensionStyle { Name = Name };
        }
    }
}
