using System;
using Grasshopper.Kernel;
using Pancake.Attributes;

namespace Pancake.Component.Obsolete
{
    /// <summary>
    /// The old form of pcAssocToKv, without the depth input: nested associations are not unwrapped.
    /// Obsolete, so it is hidden but still loads from older documents.
    /// </summary>
    [Obsolete]
    [ComponentCategory("logic", 1)]
    public class pcAssocToKvOld : pcAssocToKv
    {
        public override Guid ComponentGuid => new Guid("91ac4e40-bdd3-4ce7-bc82-2898829480e3");

        protected override void RegisterInputs()
        {
            AddParam("assoc", GH_ParamAccess.item);
        }
    }
}
