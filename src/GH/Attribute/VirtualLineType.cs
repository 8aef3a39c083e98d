using Pancake.Utility;
using Rhino.DocObjects;
using Pancake.Interfaces;

namespace Pancake.GH.Attribute
{
    /// <summary>
    /// Linetype defined in Grasshopper by name, created in the export target on demand.
    /// </summary>
    public sealed class VirtualLineType : IVirtualDefinition
    {
        public string Name { get; set; }

        public ulong UniqueRuntimeId { get; private set; } = RandomNameGenerator.GenerateUniqueRuntimeId();

        /// <summary>
        /// A new, not yet added Linetype for the export target.
        /// </summary>
        public Linetype Construct(IExportContext context)
        {
            var linetype = new Linetype();
            linetype.Default();
            linetype.Name = Name;
            return linetype;
        }
    }
}
