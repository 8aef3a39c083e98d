/*
 * Enumerates the hosts the code distinguishes, including headless and unknown ones.
 */
namespace Pancake.Dataset
{
    public enum RunningEnvironment
    {
        Rhino,
        RhinoInsideRevit,
        RhinoCompute,
        UnknownHeadless,
        Unknown,
    }
}
