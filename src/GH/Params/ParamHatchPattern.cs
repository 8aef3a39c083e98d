/*
 * Defines a Grasshopper parameter for hatch patterns. Through the ParamRefAttribute base it builds
 * HatchPatternAttribute items from a name or a VirtualHatchPattern. It offers the active Rhino
 * document's hatch pattern names as in-document references.
 */
using Pancake.GH.Attribute;
using Pancake.Utility;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pancake.GH.Params
{
    public sealed class ParamHatchPattern : ParamRefAttribute<HatchPatternAttribute, VirtualHatchPattern>
    {
        public override string LocalizedName => "HatchPattern";
        public override string LocalizedDescription => "";

        public override Guid ComponentGuid => new("{66044DBD-BEDB-4079-84F7-3C1E02CCEDD6}");
        protected override HatchPatternAttribute FromName(string name)
        {
            return HatchPatternAttribute.FromName(name);
        }

        protected override HatchPatternAttribute FromValue(VirtualHatchPattern value)
        {
            return HatchPatternAttribute.FromValue(value);
        }

        protected override IEnumerable<string> GetInDocRefIds()
        {
            var doc = RhinoDocServer.ActiveUiDoc;
            // Null rather than an empty sequence when no UI document is active.
            return doc?.HatchPatterns.Select(l => l.Name);
        }

    }
}
