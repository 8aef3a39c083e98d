/*
 * Turns the reports of an export into runtime messages on the component that owns this host: a
 * name conflict settled by a strategy becomes a remark, and every other report becomes a warning.
 */
using Grasshopper.Kernel;
using Pancake.Interfaces;

namespace Pancake.Helper
{
    /// <summary>
    /// Error host an export component hands out: every report becomes a runtime message on it.
    /// </summary>
    internal sealed class ComponentErrorHost : IExportErrorHost
    {
        private readonly GH_ActiveObject _owner;

        public ComponentErrorHost(GH_ActiveObject owner)
        {
            _owner = owner;
        }

        public void ReportNameConflict(string category, string name, ConflictResolvingStrategy effective)
        {
            // Only this report is a remark, because the strategy named in effective was applied
            // and the export went on.
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{category}: \"{name}\" already exists ({effective}).");
        }

        public void ReportUnresolvableNameConflict(string category, string name, ConflictResolvingStrategy anticipated, string reason)
        {
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{category}: \"{name}\" already exists and cannot be resolved by {anticipated}: {reason}");
        }

        public void ReportInvalidDefinition(Pancake.Block.BlockDefinition def)
        {
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Invalid block definition: {def}");
        }

        public void ReportInvalidGeometryObject(object obj)
        {
            // Only the type name is shown; a null object gives "Invalid geometry: null".
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Invalid geometry: {obj?.GetType().Name ?? "null"}");
        }

        public void ReportOther(string message)
        {
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
        }
    }
}
