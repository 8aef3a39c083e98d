/*
 * ILwGeometry exposes a transform that has been applied, and ReferenceBakeAction chooses between
 * duplicate and replace.
 */
namespace Pancake.Geometry
{
    public interface ILwGeometry
    {
        Rhino.Geometry.Transform AppliedTransform { get; }
    }

    public enum ReferenceBakeAction
    {
        Duplicate,
        Replace,
    }
}
