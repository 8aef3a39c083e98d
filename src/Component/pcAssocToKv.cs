/*
 * Reads one association and flattens it into two parallel output lists, keys and values, that
 * match by position. SolveInstance checks the input and passes new lists to Unwrap. Unwrap walks
 * the entries in order and appends to those lists in place, calling itself for nested associations
 * while depth remains.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Pancake.Attributes;
using Pancake.GH.Params;
using Pancake.Utility;

namespace Pancake.Component
{
    /// <summary>
    /// Splits an association into its keys and values. Nested associations are unwrapped down to
    /// the given depth (0 = not unwrapped); an unwrapped entry's key is the path of names joined
    /// by "/", an unnamed level being written as its index. pcAssocToKvOld shares this solve
    /// without the depth input.
    /// </summary>
    [ComponentCategory("logic", 1)]
    public class pcAssocToKv : PancakeComponent
    {
        public const string PathSeparator = "/";

        public override string LocalizedName => Strings.DeconstructAssociativeArray;
        public override string LocalizedDescription => Strings.DeconstructAssociaitveArrayAsKeyValueList;
        public override Guid ComponentGuid => new Guid("{68D5751E-EFD3-41B5-96D0-C90466B2F58F}");
        protected override Bitmap LightModeIcon => ComponentIcon.DeAssocKV;

        protected override void RegisterInputs()
        {
            AddParam("assoc", GH_ParamAccess.item);
            AddParam("depth", 0, GH_ParamAccess.item);
        }

        protected override void RegisterOutputs()
        {
            AddParam<Param_String>("keys", GH_ParamAccess.list);
            AddParam<Param_GenericObject>("values", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object input = null;
            var depth = 0;
            if (!DA.GetData(0, ref input)) return;
            // With a single input, depth stays 0 and no nested association is unwrapped.
            if (Params.Input.Count > 1) DA.GetData(1, ref depth);

            // A null association is rejected the same way as a value that is not an association.
            if (!GooHelper.TryGetOrCastToInstance(input, out GhAssoc assoc) || assoc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.InputMustBeAnAssociativeArray);
                return;
            }

            var keys = new List<string>();
            var values = new List<object>();
            // A null prefix marks the top level, where each key is used exactly as stored, even
            // when it is null.
            Unwrap(assoc, null, depth, keys, values);
            DA.SetDataList(0, keys);
            DA.SetDataList(1, values);
        }

        private static void Unwrap(GhAssoc assoc, string prefix, int depth, List<string> keys, List<object> values)
        {
            var index = 0;
            foreach (var pair in assoc.GetNamedValues())
            {
                // Below the top level, a null name is replaced by the entry's position: under
                // prefix "a", an unnamed third entry becomes "a/2". An empty-string name is not
                // null, so it gives "a/".
                var key = prefix == null ? pair.Key : prefix + PathSeparator + (pair.Key ?? index.ToString());
                // A zero or negative depth keeps nested associations as single values. An unnamed
                // nested entry at the top uses its index as the prefix, so at depth 1 an unnamed
                // first entry holding "x" yields "0/x".
                if (depth > 0 && pair.Value is GhAssoc nested)
                    Unwrap(nested, key ?? index.ToString(), depth - 1, keys, values);
                else
                {
                    keys.Add(key);
                    values.Add(pair.Value);
                }
                // The index counts every entry at this level, unwrapped or not, so it always
                // equals the entry's position.
                index++;
            }
        }
    }
}
