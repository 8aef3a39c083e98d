/*
 * Replaces components that have a downgrade rule in DowngradeTable: a plain rule gives a
 * replacement component Guid, swapped in through GH_UpgradeUtil.SwapComponents, while a special
 * rule supplies a delegate that builds the replacement. DowngradeComponents walks the document
 * under a GhDocLock, keeps each success as a remove and add undo pair, then commits them all as
 * one undo event, selects and zooms to the components that failed, and reports both counts.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Pancake.Dataset;
using Pancake.GH.Tweaks;
using Pancake.UI;

namespace Pancake.Helper
{
    class Downgrade
    {
        /// <summary>
        /// A component qualifies when either table has an entry for its ComponentGuid; an empty
        /// Guid or a null delegate means no rule.
        /// </summary>
        private static bool ShouldBeDowngraded(Grasshopper.Kernel.IGH_DocumentObject oComponent)
        {
            if (DowngradeTable.QueryRule(oComponent.ComponentGuid) != Guid.Empty) return true;
            if (DowngradeTable.QuerySpecialRule(oComponent.ComponentGuid) != null) return true;
            return false;
        }

        public static void DowngradeComponents(GH_Document doc = null)
        {
            var undos = new List<GH_UndoAction>();
            var zoomObjs = new List<IGH_DocumentObject>();

            // An active canvas is required even when doc is passed in; the canvas document is used
            // only when doc is null.
            var ac = Instances.ActiveCanvas;
            if (ac is null) return;

            var document = doc ?? ac.Document;
            int cntSucc = 0, cntFail = 0;

            using (var lok = new GhDocLock(document, true))
            {
                // The plain rule is checked first, so a component with both kinds of rule takes
                // the plain path.
                GhAction.FilterWalkThroughDocument(document, ShouldBeDowngraded, oComponent => {
                    var dgTarget = DowngradeTable.QueryRule(oComponent.ComponentGuid);
                    if (dgTarget != Guid.Empty)
                    {
                        // Downgrade to normal component
                        try
                        {
                            // The removal is taken before swapping, so undo can restore the
                            // original; it is kept only once the swap has succeeded.
                            var removal = new GH_RemoveObjectAction(oComponent);

                            var newcomponent = GH_UpgradeUtil.SwapComponents((oComponent as IGH_Component), dgTarget, true);

                            var addition = new GH_AddObjectAction(newcomponent);
                            undos.Add(removal);
                            undos.Add(addition);

                            cntSucc++;
                        }
                        catch (Exception)
                        {
                            // A failed swap adds nothing to the undo list; the component is
                            // remembered for selection and zoom afterwards.
                            zoomObjs.Add(oComponent);
                            cntFail++;

                        }
                    }
                    else
                    {
                        // Downgrade special component
                        try
                        {
                            var removal = new GH_RemoveObjectAction(oComponent);
                            var newcomponent = DowngradeTable.QuerySpecialRule(oComponent.ComponentGuid)?.Invoke(oComponent as IGH_ActiveObject);

                            var addition = new GH_AddObjectAction(newcomponent);
                            undos.Add(removal);
                            undos.Add(addition);

                            cntSucc++;
                        }
                        catch (Exception)
                        {
                            zoomObjs.Add(oComponent);
                            cntFail++;

                        }
                    }
                }, false);
            }

            // All swaps go into one undo record, written after the lock has been released.
            if (undos.Count != 0)
                document.UndoUtil.RecordEvent("Pancake.Core.Downgrade", undos);

            if (zoomObjs.Count != 0)
            {
                GhGui.SelectObjects(zoomObjs);
                GhGui.ZoomToObjects(zoomObjs);
            }

            UiHelper.Information(string.Format(Strings.Downgrade_DowngradeComponents__0__successful___1__failed_, cntSucc, cntFail));

        }

        enum ConvertResult
        {
            NotApplicable = 0,
            Successful = 1,
            FoundButFailed = 2,
            GeneralFailed = 3,
            OnlyInNewer = 4
        }
        private static readonly Guid clusterGuid = new Guid("{f31d8d7a-7536-4ac8-9c96-fde6ecda4d0a}");
    }
}
