using Pancake.Utility;
using Rhino.DocObjects;
using Pancake.Interfaces;

namespace Pancake.GH.Attribute
{
    /// <summary>
    /// Material defined in Grasshopper by name, created in the export target on demand.
    /// </summary>
    public sealed class VirtualMaterial : IVirtualDefinition
    {
        public string Name { get; set; }

        public ulong UniqueRuntimeId { get; private set; } = RandomNameGenerator.GenerateUniqueRuntimeId();

        /// <summary>
        /// A new, not yet added Material for the export target.
        /// </summary>
        public Material Construct(IExportContext context)
        {
            var material = new Material();
            material.Default();
            material.Name = Name;
            return material;
        }
    }
}
