using Pancake.Utility;
using Rhino.DocObjects;
using Pancake.Interfaces;

namespace Pancake.GH.Attribute
{
    /// <summary>
    /// Layer defined in Grasshopper by name, created in the export target on demand.
    /// </summary>
    public sealed class VirtualLayer : IVirtualDefinition
    {
        public string Name { get; set; }

        public ulong UniqueRuntimeId { get; private set; } = RandomNameGenerator.GenerateUniqueRuntimeId();

        /// <summary>
        /// A new, not yet added Layer for the export target.
        /// </summary>
        public Layer Construct(IExportContext context)
        {
            return new Layer { Name = Name };
        }
    }
}
