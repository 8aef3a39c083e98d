using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Pancake.GH
{
    // ReSharper disable once InconsistentNaming
    public static class SmartSense
    {
        /// <summary>
        /// Members are declared in rising order so that Max() over sources picks the strongest fill
        /// kind; reordering changes what DetermineParamPreFilled returns.
        /// </summary>
        public enum PreFillType
        {
            Unknown,
            ByFixedInput,
            ByDynamicInput,
            NotPreFilled
        }

        public static PreFillType DetermineParamPreFilled(IGH_Param param)
        {
            if (param is GH_Panel) return PreFillType.ByFixedInput;
            if (param is GH_NumberSlider) return PreFillType.ByDynamicInput;

            // Floating params are checked after the panel and slider tests, so only other
            // floating params count as not pre-filled.
            if (param.Kind == GH_ParamKind.floating) return PreFillType.NotPreFilled;
            if (param is GH_ClusterInputHook) return PreFillType.NotPreFilled;

            // sliders, panels: already filled

            if (param.SourceCount == 0)
            {
                // With no input grip the param cannot take wires, so its value is treated as set
                // by the object itself.
                if (param.Attributes?.HasInputGrip != true) return PreFillType.ByDynamicInput;
                // Unwired but holding volatile data means persistent or internal values were set.
                if (param.VolatileDataCount != 0) return PreFillType.ByFixedInput;
                return PreFillType.NotPreFilled;
            }

            // Recursion follows sources upstream and keeps the highest rank; a cycle in the wiring
            // would not terminate here.
            return param.Sources.Select(DetermineParamPreFilled).Max();
        }

        /// <summary>
        /// Yields components that recompute when this param changes: the owners of the component
        /// input params among its recipients; a component can be yielded more than once.
        /// </summary>
        public static IEnumerable<GH_Component> GetDirectlyAffectedDownstreamComponents(IGH_Param param)
        {
            foreach (var downstreamParam in param.Recipients)
            {
                switch (downstreamParam.Kind)
                {
                    case GH_ParamKind.floating: // a floating param is recomputed itself; it is no component
                        break;
                    case GH_ParamKind.input:
                        // Input params are skipped unless their top-level owner is a component.
                        var comp = downstreamParam.Attributes?.GetTopLevel?.DocObject as GH_Component;
                        if (comp == null) continue;
                        yield return comp;
                        break;
                }
            }
        }

        /// <summary>
        /// Same walk as GetDirectlyAffectedDownstreamComponents, but yields the owned params
        /// instead of their components, and floating recipients themselves.
        /// </summary>
        public static IEnumerable<IGH_Param> GetDirectlyAffectedDownstreamParams(IGH_Param param)
        {
            foreach (var downstreamParam in param.Recipients)
            {
                switch (downstreamParam.Kind)
                {
                    case GH_ParamKind.floating: // a floating param is recomputed itself
                        yield return downstreamParam;
                        break;
                    case GH_ParamKind.input:
                        var owner = downstreamParam.Attributes?.GetTopLevel?.DocObject;
                        if (owner is GH_Component) yield return downstreamParam;
                        break;
                }
            }
        }
    }
}
