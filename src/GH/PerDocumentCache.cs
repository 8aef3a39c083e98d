/*
 * Declares an internal class whose only member is an empty public constructor, so it holds no
 * state and does nothing.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Pancake.Dataset;
using Pancake.GH.Tweaks;
using Pancake.Helper;
using Pancake.Utility;
#pragma warning disable 1591
// ReSharper disable UnusedType.Global
// ReSharper disable UnusedMember.Global
namespace Pancake.GH
{
    internal class PerDocumentCache
    {
        public PerDocumentCache()
        {
        }
    }
}
