/*
 * Provides helpers for working on a Grasshopper document: pausing it, walking its objects
 * including those inside clusters, running postponed start-up tasks, and comparing parameters.
 * GhDocLock wraps the pause as a disposable scope: its constructor calls GhAction.LockDocument and
 * Dispose calls UnlockDocument, which restores values that LockDocument saved in static fields.
 * Walking either applies an action eagerly or yields objects lazily, visiting each object before
 * the contents of a cluster it holds. TestParamIdentity checks kind, type and mapping settings,
 * then hands the connected sources or recipients to TestParamGroup, which checks them pairwise
 * with TestParamMapping.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.Linq;
using Pancake.Utility;
using Pancake.UI;

namespace Pancake.GH.Tweaks
{

    /// <summary>
    /// Lock / pause a Grasshopper document by addressing IDisposable
    /// Suppresses a document's events and solutions while operating its objects
    /// Mention this is not thread-safe :P
    /// </summary>
    /// <remarks>
    /// These need being refreshed after modifying GH_Document objects & attributes:
    /// DestroyAttributeCache
    /// DestroyObjectTable
    /// </remarks>
    class GhDocLock : IDisposable
    {
        #region IDisposable

        /// <summary>
        /// Passed to both lock and unlock; null means only the global solution switch is saved and
        /// changed.
        /// </summary>
        private GH_Document _curDoc;
        /// <summary>
        /// Set once the lock is taken and cleared by Dispose, so the finalizer unlocks only a lock
        /// that was never disposed.
        /// </summary>
        private bool _disposable;

        /// <summary>
        /// Lock this document until disposed
        /// </summary>
        public GhDocLock(GH_Document gh, bool disableSolution = true)
        {
            _curDoc = gh;
            GhAction.LockDocument(_curDoc, disableSolution: disableSolution);
            _disposable = true;
        }
        /// <summary>
        /// Locks no particular document: only solutions are paused and later restored.
        /// </summary>
        public GhDocLock() : this(null, true) { }

        ~GhDocLock()
        {
            if (_disposable)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Runs UnlockDocument each time it is called; the flag cleared here only stops the
        /// finalizer from running it again.
        /// </summary>
        public void Dispose()
        {
            GhAction.UnlockDocument(_curDoc);
            _disposable = false;
        }
        #endregion
    }

    static class GhAction
    {

        /// <summary>
        /// Operate a document with defined procedure
        /// </summary>
        public static void WalkThroughDocument(GH_Document ghDoc, Action<IGH_DocumentObject> procedure, bool recursive = false)
        {
            // A null document, a null object list or an empty one ends the walk silently, before
            // the procedure is checked.
            if (ghDoc?.Objects == null || ghDoc.Objects.Count == 0)
                return;

            if (procedure == null)
            {
                UiHelper.ErrorReport("Core.WalkThrough.UnknownProcedure");
                return;
            }

            //Do Action
            foreach (var obj in ghDoc.Objects)
            {
                if (obj == null)
                    continue;
                // The object is handled before anything inside it, so a cluster gets its procedure
                // call before its internal objects do.
                procedure.Invoke(obj);

                if (!recursive) continue;
                if (!(obj is GH_Cluster cluster))
                    continue;
                // A cluster without an internal document is still passed to the procedure; only
                // the descent is skipped.
                var inGhDoc = GhCluster.GetInternalDocument(cluster);
                if (inGhDoc == null)
                    continue;
                WalkThroughDocument(inGhDoc, procedure, recursive);
            }
        }

        /// <summary>
        /// Lazy and always recursive: nothing is read until the caller enumerates, and nested
        /// clusters are entered at any depth.
        /// </summary>
        public static IEnumerable<IGH_DocumentObject> ObjectsRecursive(this GH_Document ghDoc)
        {
            if (ghDoc?.Objects == null || ghDoc.Objects.Count == 0)
                yield break;

            foreach (var obj in ghDoc.Objects)
            {
                if (obj == null)
                    continue;
                yield return obj;

                if (!(obj is GH_Cluster cluster))
                    continue;

                if (GhCluster.GetInternalDocument(cluster) is GH_Document inGhDoc)
                    foreach (var inObj in inGhDoc.ObjectsRecursive())
                        yield return inObj;
            }
        }

        public static IEnumerable<IGH_DocumentObject> ObjectsRecursive(this GH_Document ghDoc, Predicate<GH_Cluster> clusterFilter)
        {
            if (ghDoc?.Objects == null || ghDoc.Objects.Count == 0)
                yield break;

            foreach (var obj in ghDoc.Objects)
            {
                if (obj == null)
                    continue;
                yield return obj;

                if (!(obj is GH_Cluster cluster))
                    continue;

                // A rejected cluster is still yielded itself; the filter only decides whether its
                // contents follow.
                if (!clusterFilter(cluster))
                    continue;

                if (GhCluster.GetInternalDocument(cluster) is GH_Document inGhDoc)
                    foreach (var inObj in inGhDoc.ObjectsRecursive(clusterFilter))
                        yield return inObj;
            }
        }

        /// <summary>
        /// Operate a document with defined rules
        /// </summary>
        /// <param name="filterProcedure">return bool, false if operation is not needed</param>
        public static void FilterWalkThroughDocument(GH_Document ghDoc, Func<IGH_DocumentObject, bool> filterProcedure, Action<IGH_DocumentObject> procedure, bool recursive = false)
        {
            // Matches are gathered first and handled after the walk, so the procedure runs only
            // once enumeration of the document's objects has ended.
            List<IGH_DocumentObject> compList = new List<IGH_DocumentObject>();
            //Get components
            WalkThroughDocument(ghDoc, oComponent =>
            {
                if (filterProcedure.Invoke(oComponent))
                {
                    compList.Add(oComponent);
                }
            }, recursive);

            //modify it
            foreach (var component in compList)
            {
                procedure.Invoke(component);
            }
        }

        #region Pause
        /// <summary>
        /// One saved pair is shared by all locks, so each LockDocument should be undone by its
        /// UnlockDocument before another lock is taken; otherwise the later lock saves the
        /// already-paused values and its unlock restores those.
        /// </summary>
        private static bool _bSolutionStatus = true;
        private static bool _bEventRaisingStatus = true;

        /// <summary>
        /// Lock document to pause
        /// Events of this document are suppressed and solutions are optionally disabled until it is unlocked
        /// </summary>
        public static void LockDocument(GH_Document ghDoc, bool disableSolution = true)
        {
            // Saved even when disableSolution is false, so unlock writes back the value the switch
            // had here.
            _bSolutionStatus = GH_Document.EnableSolutions;
            if (ghDoc != null)
            {
                _bEventRaisingStatus = ghDoc.RaiseEvents;
                ghDoc.RaiseEvents = false;
            }

            //Disable solutions
            if (disableSolution)
                GH_Document.EnableSolutions = false;
        }

        /// <summary>
        /// restore document after pausing
        /// </summary>
        public static void UnlockDocument(GH_Document ghDoc)
        {
            if (ghDoc != null)
            {
                // Cached attributes and the object table are dropped so edits made while locked
                // are rebuilt afresh.
                ghDoc.DestroyAttributeCache();
                ghDoc.DestroyObjectTable();
                ghDoc.RaiseEvents = _bEventRaisingStatus;
            }
            GH_Document.EnableSolutions = _bSolutionStatus;
            //restore canvas
            Instances.RedrawCanvas();
        }

        #endregion

        /// <summary>
        /// Register some task to run after Grasshopper is loaded
        /// </summary>
        public static event Action PostponedStartTasks;
        public static event Action<GH_Canvas> PostponedStartTasksUi;

        /// <summary>
        /// UI tasks receive the canvas and run before the tasks that take no argument.
        /// </summary>
        public static void PostponedStart(GH_Canvas canvas)
        {
            PostponedStartTasksUi?.Invoke(canvas);
            PostponedStartTasks?.Invoke();
        }

        internal static bool TestParamMapping(IGH_Param a, IGH_Param b)
        {
            //comparition of mapping properties
            if (a.DataMapping != b.DataMapping || a.Simplify != b.Simplify || a.Reverse != b.Reverse)
                return false;

            //Special type
            {
                // Filled only for the parameter types matched below; any other type skips the
                // value comparison and counts as matching once the three mapping flags agree.
                IComparable t = null, o = null;
                bool compareValues = false;
                switch (a)
                {
                    case Grasshopper.Kernel.Parameters.Param_Vector _:
                        compareValues = true;
                        // Reads private fields by name as comparable values; a null read on either
                        // side makes the params differ.
                        t = (IComparable)ReflectionHelper.GetField(a, "m_unitize");
                        o = (IComparable)ReflectionHelper.GetField(b, "m_unitize");
                        break;
                    case Grasshopper.Kernel.Parameters.Param_Boolean _:
                        compareValues = true;
                        t = (IComparable)ReflectionHelper.GetField(a, "m_invert");
                        o = (IComparable)ReflectionHelper.GetField(b, "m_invert");
                        break;
                    case Grasshopper.Kernel.Parameters.Param_Curve _:
                    case Grasshopper.Kernel.Parameters.Param_Surface _:
                        compareValues = true;
                        t = (IComparable)ReflectionHelper.GetField(a, "m_reparameterize");
                        o = (IComparable)ReflectionHelper.GetField(b, "m_reparameterize");
                        break;
                    // Reached only if no earlier case fits, since the first matching case wins.
                    // Two null expressions match, one null differs, otherwise the expressions must
                    // be equal.
                    case Grasshopper.Kernel.Parameters.IGH_ExpressionParameter _:
                        compareValues = true;
                        t = ((Grasshopper.Kernel.Parameters.IGH_ExpressionParameter)a).Expression;
                        o = ((Grasshopper.Kernel.Parameters.IGH_ExpressionParameter)b).Expression;
                        if (t == null && o == null)
                            return true;
                        if (t == null || o == null)
                            return false;
                        return t.Equals(o);
                }
                if (compareValues)
                {
                    if (t == null || o == null)
                        return false;
                    if (t.CompareTo(o) != 0)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Test if 2 group of params is identical
        /// </summary>
        internal static bool TestParamGroup(IList<IGH_Param> a, IList<IGH_Param> b)
        {
            // Order matters: sources [X, Y] against [Y, X] fail on the first pair even though the
            // same params are present.
            if (a.Count != b.Count)
                return false;

            var arrA = a.ToArray();
            var arrB = b.ToArray();

            for (var i = 0; i < arrA.Length; i++)
            {
                // Pairs must be the very same parameters by InstanceGuid, and each pair must also
                // agree on mapping settings.
                if (arrA[i].InstanceGuid != arrB[i].InstanceGuid)
                    return false;
                if (!TestParamMapping(arrA[i], arrB[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Test 2 Params if considered identical
        /// </summary>
        public static bool TestParamIdentity(IGH_Param a, IGH_Param b)
        {
            if (a.Kind != b.Kind)
                return false;
            // Exact runtime types must match, so a subclass never counts as identical to its base
            // type.
            if (a.GetType() != b.GetType())
                return false;

            if (!TestParamMapping(a, b))
                return false;

            switch (a.Kind)
            {
                // Floating params are never considered identical, even when compared with
                // themselves.
                case GH_ParamKind.floating:
                    return false;

                case GH_ParamKind.input:
                    return TestParamGroup(a.Sources, b.Sources);

                case GH_ParamKind.output:
                    return TestParamGroup(a.Recipients, b.Recipients);

                default:
                    // Any kind other than floating, input or output throws instead of returning
                    // false.
                    throw new ArgumentException("Param kind unknown.");
            }
        }

    }

}
