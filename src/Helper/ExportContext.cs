/*
 * Enumerates the strategies for resolving name conflicts during export and the kinds of export
 * context by source and target.
 */
namespace Pancake.Helper
{
    public enum ConflictResolvingStrategy
    {
        Rename,
        Overwrite,
        UseExisting,
        Ignore,
        Abort,
    }

    public enum ExportContextType
    {
        Undefined,
        ActiveRhinoDoc,
        RhinoDocToRhinoDoc,
        RhinoDocToFile3dm,
    }
}
