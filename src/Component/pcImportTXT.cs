/*
 * Takes a file path and an encoding name, resolves the encoding, and outputs the file's lines
 * decoded with it. Any read failure becomes an error message carrying the exception's own text.
 */
using System;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Pancake.Attributes;

namespace Pancake.Component
{
    /// <summary>
    /// Reads a text file with the given encoding into its lines.
    /// </summary>
    [ComponentCategory("input", 1)]
    [Beta]
    public class pcImportTXT : PancakeComponent
    {
        public override string LocalizedName => Strings.ImportTXT;
        public override string LocalizedDescription => Strings.ReadTextFileWithASpecificEncoding;
        public override Guid ComponentGuid => new Guid("{3F1B8C52-6D0E-4A7B-9C41-2E5D7A90B6F3}");
        protected override Bitmap LightModeIcon => ComponentIcon.Import;

        protected override void RegisterInputs()
        {
            AddParam<Param_FilePath>("file", GH_ParamAccess.item);
            AddParam("encoding", "utf-8");
        }

        protected override void RegisterOutputs()
        {
            AddParam<Param_String>("lines", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string file = null;
            var encodingName = "utf-8";
            // Without a file, the component does nothing and leaves the output unset.
            if (!DA.GetData(0, ref file)) return;
            // If no encoding arrives, the name stays "utf-8".
            DA.GetData(1, ref encodingName);

            if (!TryGetEncoding(encodingName, out var encoding)) return;

            try
            {
                // ReadAllLines drops the line endings. An empty file gives an empty list.
                DA.SetDataList(0, File.ReadAllLines(file, encoding));
            }
            catch (Exception e)
            {
                // After a failure, the lines output is left unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
            }
        }
    }
}
