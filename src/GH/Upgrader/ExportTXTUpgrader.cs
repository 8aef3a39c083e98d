/*
 * Upgrades the old text-export component to the version with an Encoding input. After
 * SwapComponents replaces it, a string input defaulting to "utf-8" is inserted at index 3, so it
 * becomes the fourth input and later inputs shift down. Returns null when the target is not a
 * component or the swap does not yield a pcExportTXT.
 */
using System;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Pancake.Component;
using Rhino.Geometry;

namespace Pancake.GH.Upgrader
{
    public class ExportTXTUpgrader : IGH_UpgradeObject
    {
        public DateTime Version => new DateTime(2020, 5, 6, 14, 0, 0);
        public Guid UpgradeFrom => new Guid("04042ba4-ffff-42d6-a264-2eb6e701c115");
        public Guid UpgradeTo => new Guid("04042ba4-ffff-42d6-a264-2eb6e701c116");

        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component old)) return null;

            if (!(GH_UpgradeUtil.SwapComponents(old, UpgradeTo) is pcExportTXT comp)) return null;

            var encoding = new Param_String
            {
                Name = "Encoding",
                NickName = "E",
                Description = Strings.EncodingThatTheFileShouldBeTreatedAs,
                Access = GH_ParamAccess.item
            };
            encoding.SetPersistentData(new GH_String("utf-8"));

            // List.Insert requires at least three existing inputs; index 3 places the new input
            // right after the first three.
            comp.Params.Input.Insert(3, encoding);

            return comp;
        }
    }
}
