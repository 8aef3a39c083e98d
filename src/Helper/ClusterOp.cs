/*
 * Applies batch edits to Grasshopper clusters: copying each internal hook's name, nickname and
 * description onto the matching outer parameter, and rewiring duplicate cluster inputs onto one
 * hook before deleting the extra hooks. GetAppliedCluster picks the targets from the current
 * selection, or from the whole document when nothing is selected, filtered by the cached
 * SkipReferenced setting and by DocumentId. Outer parameters are tied to hooks through the hook
 * map from GhCluster, keyed by the parameter's InstanceGuid. The canvas-level entry points read
 * the active canvas document, edit it, then clear its attribute cache and redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Pancake.Dataset;
using Pancake.GH;
using Pancake.GH.Tweaks;
using Pancake.UI;

#nullable enable

namespace Pancake.Helper
{
    class ClusterOp
    {
        /// <summary>
        /// Persisted switch that excludes clusters whose Synchronisation is not syncinternal; the
        /// getter reads the config key once into _skipref, and the setter updates both the cache
        /// and the stored string.
        /// </summary>
        public static bool SkipReferenced
        {
            set
            {
                _skipref = value;
                Config.Write("SkipRefCluster", value.ToString());
            }
            get
            {
                if (!_skipref.HasValue)
                {
                    _skipref = Config.Read("SkipRefCluster", true, true);
                }

                return _skipref.Value;
            }
        }

        private static bool? _skipref;


        /// <summary>
        /// Get the cluster that is applied to this operation.
        /// </summary>
        public static GH_Cluster[] GetAppliedCluster(GH_Document doc, out bool entireDocument, bool ignoreSkip = false, bool skipFamily = true)
        {
            entireDocument = false;

            var objs = doc.SelectedObjects();
            // An empty selection falls back to every document object and is reported through
            // entireDocument.
            if (objs.Count == 0)
            {
                entireDocument = true;
                objs = doc.Objects.ToList();
            }

            var clusters = objs.OfType<GH_Cluster>().ToArray();

            // Skip family
            var clusterGuid = new HashSet<Guid>();
            // The sync test runs first and && short-circuits, so an excluded cluster never claims
            // its DocumentId; with skipFamily, HashSet.Add returns false for a repeat id, so only
            // the first instance per id is kept. Example: internal instances A and B sharing one
            // id plus C with another id give A and C.
            return clusters.Where(cluster => (ignoreSkip || !SkipReferenced || cluster.Synchronisation == GH_Synchronisation.syncinternal) && (!skipFamily || clusterGuid.Add(cluster.DocumentId))).ToArray();
        }

        static public void RefreshNicknames()
        {
            var doc = Instances.ActiveCanvas?.Document;

            if (doc is null)
            {
                UiHelper.MinorError("ClusterOp.DocInvalid", Strings.ClusterOp_RefreshNicknames_DocumentInvalid);
                return;
            }

            // With ignoreSkip on and family skipping off, every cluster instance in scope is
            // refreshed, referenced ones included.
            foreach (var cluster in GetAppliedCluster(doc, out _, true, false))
            {
                RefreshClusterParamName(cluster);
            }

            // Finish
            doc.DestroyAttributeCache();
            Instances.RedrawCanvas();
            return;
        }

        #region RefreshParamName
        /// <summary>
        /// Returns true at the first input or output whose name, nickname or description differs
        /// from its hook; false when the hook map or internal document is missing or every matched
        /// pair agrees.
        /// </summary>
        static public bool IsClusterParamNameObsolete(GH_Cluster cluster)
        {
            var clusterhookmap = GhCluster.GetClusterHookmap(cluster, GhCluster.HookMapDirection.Param);
            var internaldoc = GhCluster.GetInternalDocument(cluster);
            if (clusterhookmap is null || internaldoc is null) return false;

            foreach (var param in cluster.Params.Input.Concat(cluster.Params.Output).ToArray())
            {
                try
                {
                    // Parameters whose mapped object is absent or not a cluster hook are passed
                    // over, and any exception in the lookup is swallowed so one bad entry does not
                    // end the scan.
                    if (internaldoc.FindObject(clusterhookmap[param.InstanceGuid], true) is not GH_ClusterHook hook) continue;

                    if (param.Name != hook.Name ||
                        param.NickName != hook.NickName ||
                        param.Description != hook.Description)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Same lookup as IsClusterParamNameObsolete, but copies the hook's texts onto the
        /// parameter; returns true whenever the map and internal document exist, even if nothing
        /// changed.
        /// </summary>
        static public bool RefreshClusterParamName(GH_Cluster cluster)
        {
            var clusterhookmap = GhCluster.GetClusterHookmap(cluster, GhCluster.HookMapDirection.Param);
            var internaldoc = GhCluster.GetInternalDocument(cluster);
            if (clusterhookmap is null || internaldoc is null) return false;

            foreach (var param in cluster.Params.Input.Concat(cluster.Params.Output).ToArray())
            {
                try
                {
                    if (internaldoc.FindObject(clusterhookmap[param.InstanceGuid], true) is not GH_ClusterHook hook) continue;
                    param.Name = hook.Name;
                    param.NickName = hook.NickName;
                    param.Description = hook.Description;
                }
                catch (Exception)
                {
                }
            }

            // Layout is redone once after all renames, then the solution is expired and
            // recomputed.
            cluster.Attributes.PerformLayout();
            cluster.ExpireSolution(true);
            return true;
        }
        #endregion

        #region Merge duplicated inputs
        /// <summary>
        /// Config.AlternativeMode picks the scope: the alternative path merges every applicable
        /// cluster in the selection or document after a confirmation, the normal path only merges
        /// the active document when it is a cluster's internal document.
        /// </summary>
        static public void MergeDuplicatedInputs()
        {
            var alt = Config.AlternativeMode;

            var doc = Instances.ActiveCanvas?.Document;

            if (alt)
            {
                if (doc is null)
                {
                    UiHelper.MinorError("ClusterOp.DocInvalid", Strings.ClusterOp_RefreshNicknames_DocumentInvalid);
                    return;
                }
                var clusters = GetAppliedCluster(doc, out var entireDocument, false, true);

                if (clusters.Length == 0)
                {
                    UiHelper.MinorError("ClusterOp.NoCluster", Strings.ClusterOp_MergeDuplicatedInputs_CannotFindAnyCluster);
                    return;
                }

                var doc_desc = entireDocument ? Strings.ClusterOp_MergeDuplicatedInputs_AllClusters : Strings.ClusterOp_MergeDuplicatedInputs_AllSelectedClusters;
                var doc_skip = SkipReferenced ? Strings.ClusterOp_MergeDuplicatedInputs_AllReferencedClustersAreSkippedRN : Strings.ClusterOp_MergeDuplicatedInputs_IfTheClusterIsLinkedWithAFileTheFileWillBeModifiedImmediatelyRN;
                // The warning names the scope and whether linked files are skipped or rewritten;
                // declining returns before anything changes.
                if (!UiHelper.UndoWarning(string.Format(Strings.ClusterOp_MergeDuplicatedInputs_UndoWarning, doc_desc, doc_skip)))
                {
                    return;
                }

                // The list starts with an UndoBlocker and gets no other entry, so the recorded
                // event holds only that blocker.
                var actions = new List<Grasshopper.Kernel.Undo.IGH_UndoAction>() { new UndoBlocker("Merge cluster inputs") };

                foreach (var cluster in clusters)
                {
                    // Skip reference, when the option is set
                    if (SkipReferenced && cluster.Synchronisation != GH_Synchronisation.syncinternal) continue;

                    var internaldoc = GhCluster.GetInternalDocument(cluster);
                    if (internaldoc is null)
                    {
                        continue;
                    }

                    if (!MergeDuplicatedInputs(internaldoc))
                    {
                        continue;
                    }

                    // Runs only when the merge accepted the document; subsidiaries are updated and
                    // closed before the cluster is told its internal document changed.
                    internaldoc.UpdateAllSubsidiaries();
                    internaldoc.CloseAllSubsidiaries();
                    GhCluster.SafeInternalDocumentModified(cluster);
                }

                if (actions.Count > 0)
                {
                    doc.DestroyAttributeCache();
                    doc.UndoUtil.RecordEvent("Pancake.Core.MergeClusterInputs", actions);
                }

                Instances.RedrawCanvas();
                return;
            }
            else
            {
                // A document with no Owner cannot belong to a cluster, which the merge below
                // requires.
                if (doc?.Owner is null)
                {
                    UiHelper.Information(Strings.ClusterOp_MergeDuplicatedInputs_InClusterOnly);
                    return;
                }

                MergeDuplicatedInputs(doc);
                return;
            }
        }

        static public bool MergeDuplicatedInputs(GH_Cluster cluster)
        {
            var internaldoc = GhCluster.GetInternalDocument(cluster);
            if (internaldoc is null) return false;
            return MergeDuplicatedInputs(internaldoc);
        }

        /// <summary>
        /// Returns false only when the owner is not a cluster; otherwise true even when no
        /// duplicate exists. The owner supplies both the outer inputs and the hook map.
        /// </summary>
        static public bool MergeDuplicatedInputs(GH_Document doc)
        {
            if (doc?.Owner is not GH_Cluster cluster) return false;

            var hookmap = GhCluster.GetClusterHookmap(cluster, GhCluster.HookMapDirection.Param);
            var oldinputs = cluster.Params.Input;
            // Maps a duplicate input index to the index it merges into, ordered by the duplicate's
            // index.
            var duplicated = new SortedDictionary<int, int>();

            // Collect duplicated parameters in unique ID
            for (int i = 0; i < oldinputs.Count; i++)
            {
                for (int j = i + 1; j < oldinputs.Count; j++)
                {
                    if (!duplicated.ContainsKey(j) && GhAction.TestParamIdentity(oldinputs[i], oldinputs[j]))
                    {
                        // Redirect makes every target a first occurrence. Example: inputs 0≈1 and
                        // 1≈2 but 0 not ≈ 2; at i=0, 1 maps to 0; at i=1, 2 would target 1, which
                        // is mapped, so 2 maps to 0.
                        int target = i;

                        // redirect
                        if (duplicated.ContainsKey(target))
                            target = duplicated[target];

                        duplicated.Add(j, target);
                    }
                }
            }

            // Merge duplicated
            var duplicatedHook = new HashSet<GH_ClusterInputHook>();
            foreach (var dup in duplicated)
            {
                var hookdup = (GH_ClusterInputHook)doc.FindObject(hookmap[oldinputs[dup.Key].InstanceGuid], true);

                var hookmain = (GH_ClusterInputHook)doc.FindObject(hookmap[oldinputs[dup.Value].InstanceGuid], true);

                if (hookdup is null || hookmain is null)
                {
                    continue;
                }
                // Only a hook whose recipients can be moved to its main hook is removed.
                duplicatedHook.Add(hookdup);

                // Recipients is copied first because ReplaceSource changes which objects read from
                // hookdup.
                foreach (var obj in hookdup.Recipients.ToArray())
                {
                    obj.ReplaceSource(hookdup, hookmain);
                }
            }

            // Removal happens after all rewiring; a target index is never a key, so main hooks are
            // never removed.
            doc.RemoveObjects(duplicatedHook, false);
            Instances.RedrawCanvas();

            return true;
        }
        #endregion
    }
}
