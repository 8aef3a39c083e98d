/*
 * Upgrades an old component to its replacement. SwapComponents puts the new component in place of
 * the old one, then a Depth item input with persistent value 0 is appended as the last input.
 * Returns null when the target is not a component or the swap does not yield a pcAssocToKv.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Pancake.Component;
using Rhino.Geometry;

namespace Pancake.GH.Upgrader
{
    public class AssocToKvUpgrader : IGH_UpgradeObject
    {
        public DateTime Version => new DateTime(2020, 4, 9, 12, 53, 0);
        /// <summary>
        /// GUIDs of the component being replaced and of the component that replaces it.
        /// </summary>
        public Guid UpgradeFrom => new Guid("91ac4e40-bdd3-4ce7-bc82-2898829480e3");
        public Guid UpgradeTo => new Guid("{68D5751E-EFD3-41B5-96D0-C90466B2F58F}");

        public IGH_DocumentObject Upgrade(IGH_DocumentObject target, GH_Document document)
        {
            if (!(target is IGH_Component old)) return null;

            if (!(GH_UpgradeUtil.SwapComponents(old, UpgradeTo) is pcAssocToKv comp)) return null;

            var depth = new Param_Integer
            {
                Name = "Depth",
                NickName = "D",
                Description = Strings.HowDeepTheDataIsUnwrappedByDefault0ZeroMeansAssocIs,
                Access = GH_ParamAccess.item
            };
            depth.SetPersistentData(new GH_Integer(0));
            comp.Params.Input.Add(depth);

            return comp;
        }
    }
}
