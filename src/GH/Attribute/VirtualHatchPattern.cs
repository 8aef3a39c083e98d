/*
 * Describes a hatch pattern by name only, and builds a new Rhino HatchPattern with that name; each
 * instance draws its own runtime id.
 */
using Pancake.Utility;
using Rhino;
using Rhino.DocObjects;
using System;
using Pancake.Interfaces;

namespace Pancake.GH.Attribute
{
    public sealed class VirtualHatchPattern : IVirtualDefinition
    {
        public string Name { get; set; }

        public ulong UniqueRuntimeId { get; private set; } = RandomNameGenerator.GenerateUniqueRuntimeId();

        public HatchPattern Construct(IExportContext context)
        {
            return new HatchPattern { Name = Name };
        }
    }
}
