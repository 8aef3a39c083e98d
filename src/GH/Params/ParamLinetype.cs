/*
 * Defines a Grasshopper parameter for linetypes, built on a base that also takes an
 * ObjectLinetypeSource. LinetypeAttribute items come from a name or a VirtualLineType. The
 * by-parent and by-layer values are handed to the base, and the active document's linetype names
 * are offered as in-document references.
 */
using Pancake.GH.Attribute;
using Pancake.Utility;
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pancake.GH.Params
{
    public sealed class ParamLinetype : ParamRefAttributeWithSource<LinetypeAttribute, VirtualLineType, ObjectLinetypeSource>
    {
        public override string LocalizedName => "Linetype";
        public override string LocalizedDescription => "";
        public override Guid ComponentGuid => new ("{66044DBD-BEDB-4079-84F7-3C1E02CCEDD5}");
        protected override LinetypeAttribute FromName(string name)
        {
            return LinetypeAttribute.FromName(name);
        }

        protected override LinetypeAttribute FromValue(VirtualLineType value)
        {
            return LinetypeAttribute.FromValue(value);
        }

        /// <summary>
        /// Hands the base the fixed by-parent and by-layer linetype values so it can use them for
        /// the matching sources.
        /// </summary>
        protected override LinetypeAttribute ValByParent => LinetypeAttribute.ByParent;
        protected override LinetypeAttribute ValByLayer => LinetypeAttribute.ByLayer;
        protected override IEnumerable<string> GetInDocRefIds()
        {
            var doc = RhinoDocServer.ActiveUiDoc;
            // The null-conditional yields null when no UI document is active.
            return doc?.Linetypes.Select(l => l.Name);
        }
    }
}
