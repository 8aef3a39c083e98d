/*
 * Enumerates three modes of layer correspondence: current, one or different.
 */
namespace Pancake.Component.Obsolete
{
    internal enum LayerCorrespondingMode
    {
        CurrentLayer,
        OneLayer,
        DifferentLayers,
    }
}
