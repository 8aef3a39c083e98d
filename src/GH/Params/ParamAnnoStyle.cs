/*
 * Defines a Grasshopper parameter for annotation styles. The ParamRefAttribute base builds
 * AnnotationStyleAttribute items from either a name or a VirtualAnnotationStyle through the two
 * overrides. The names offered as in-document references are the dimension style names of the
 * active Rhino document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pancake.GH.Attribute;
using Pancake.Utility;
using Rhino;

namespace Pancake.GH.Params
{
    public sealed class ParamAnnoStyle : ParamRefAttribute<AnnotationStyleAttribute, VirtualAnnotationStyle>
    {
        public override string LocalizedName => "AnnotationStyle";
        public override string LocalizedDescription => "";

        public override Guid ComponentGuid => new("{66044DBD-BEDB-4079-84F7-3C1E02CCEDD7}");

        protected override AnnotationStyleAttribute FromName(string name)
        {
            return AnnotationStyleAttribute.FromName(name);
        }

        protected override AnnotationStyleAttribute FromValue(VirtualAnnotationStyle value)
        {
            return AnnotationStyleAttribute.FromValue(value);
        }

        protected override IEnumerable<string> GetInDocRefIds()
        {
            var doc = RhinoDocServer.ActiveUiDoc;
            // With no active UI document the null-conditional returns null instead of an empty
            // sequence.
            return doc?.DimStyles.Select(l => l.Name);
        }
    }
}
