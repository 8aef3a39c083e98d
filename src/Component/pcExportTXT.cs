/*
 * Collects the lines, the target path and the flags, and writes only when export is true,
 * reporting the result on the ok output. Ok is set to false before any check, so every failure
 * leaves false behind; only a completed write sets it to true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Pancake.Attributes;

namespace Pancake.Component
{
    /// <summary>
    /// Writes lines of text to a file with the given encoding. The inputs before the encoding
    /// are those of the older component the upgrader swaps for this one, pcExportTXTOld, which
    /// shares this solve: without the encoding input it writes utf-8.
    /// </summary>
    [ComponentCategory("output", 1)]
    public class pcExportTXT : PancakeComponent
    {
        public override string LocalizedName => Strings.ExportTXT;
        public override string LocalizedDescription => Strings.ThisComponentExportsTextToAFile;
        public override Guid ComponentGuid => new Guid("04042ba4-ffff-42d6-a264-2eb6e701c116");
        protected override Bitmap LightModeIcon => ComponentIcon.ToTxt;

        protected override void RegisterInputs()
        {
            AddParam<Param_String>("content", GH_ParamAccess.list);
            AddParam<Param_String>("filelocation", GH_ParamAccess.item);
            AddParam("overwrite", false, GH_ParamAccess.item);
            AddParam("encoding", "utf-8");
            AddParam("export", false, GH_ParamAccess.item);
        }

        protected override void RegisterOutputs()
        {
            AddParam<Param_Boolean>("ok", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var content = new List<string>();
            string filePath = null;
            var overwrite = false;
            var encodingName = "utf-8";
            var export = false;
            // Export is always the last input. With five inputs, last is 4 and encoding sits at 3.
            // With four inputs, last is 3, encoding is skipped and stays "utf-8".
            var last = Params.Input.Count - 1;
            DA.GetDataList(0, content);
            DA.GetData(1, ref filePath);
            DA.GetData(2, ref overwrite);
            // Encoding is read only when an input exists between overwrite and export.
            if (last > 3) DA.GetData(3, ref encodingName);
            DA.GetData(last, ref export);
            // When export is false, the ok output is not set at all.
            if (!export) return;
            DA.SetData(0, false);

            // File.Exists returns false for a null path, so a missing path gets past this check
            // and fails later inside the try block.
            if (!overwrite && File.Exists(filePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.TargetFileExistsAndOverwriteIsFalse);
                return;
            }

            // If the name does not resolve to an encoding, ok stays false.
            if (!TryGetEncoding(encodingName, out var encoding)) return;

            try
            {
                var dir = Path.GetDirectoryName(filePath);
                // Missing folders are created first. A bare file name has an empty directory part,
                // so this step is skipped.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(filePath, content, encoding);
            }
            catch (Exception)
            {
                // Any failure, such as access rights or a malformed path, ends in this one message
                // with ok still false.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.CannotWriteToTheFile);
                return;
            }
            DA.SetData(0, true);
        }
    }
}
