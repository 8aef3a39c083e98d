using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Pancake.Attributes;

namespace Pancake.Component.Obsolete
{
    /// <summary>
    /// The old form of pcExportTXT, without the encoding input: the file is written as utf-8.
    /// Obsolete, so it is hidden but still loads from older documents.
    /// </summary>
    [Obsolete]
    [ComponentCategory("output", 1)]
    public class pcExportTXTOld : pcExportTXT
    {
        public override Guid ComponentGuid => new Guid("04042ba4-ffff-42d6-a264-2eb6e701c115");

        protected override void RegisterInputs()
        {
            AddParam<Param_String>("content", GH_ParamAccess.list);
            AddParam<Param_String>("filelocation", GH_ParamAccess.item);
            AddParam("overwrite", false, GH_ParamAccess.item);
            AddParam("export", false, GH_ParamAccess.item);
        }
    }
}
