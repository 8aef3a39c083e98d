/*
 * Turns referenced geometry held in Grasshopper parameters into internalized data, so the
 * parameters no longer point at objects outside the definition. Internalize walks the given
 * objects, or the whole document when none are given. It handles standalone params and components'
 * input params that have no wired sources, records undo actions, and reports which objects and
 * geometry IDs succeeded or failed. A shared GUID filter can limit which references are touched.
 * InternalizeInteractive wraps this for the active canvas, and when a selection yields nothing it
 * offers to fall back to each param's own internalise menu handler, called through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Pancake.GH.Tweaks;
using Pancake.UI;
using Pancake.Utility;

namespace Pancake.Helper
{
    internal class InternalizeGeo
    {
        /// <summary>
        /// Shared static state read by every filter check; while it is empty, all referenced
        /// geometry passes, and once it holds IDs only those references are processed.
        /// </summary>
        internal static readonly HashSet<Guid> GeometryGuidFilter = new HashSet<Guid>();

        /// <summary>
        /// Argument array for the reflected menu handler: two elements, both null.
        /// </summary>
        private static readonly object[] EmptyParameters = new object[2];
        /// <summary>
        /// Is the geometry is in the list.
        /// </summary>
        public static bool CheckGeometryGuidFilter(Guid geometry)
        {
            // Example: with an empty set any ID returns true; with the set holding only A,
            // reference B returns false and is left untouched.
            return GeometryGuidFilter.Count==0||GeometryGuidFilter.Contains(geometry);
        }

        /// <summary>
        /// Does it contain a geometry reference.
        /// </summary>
        public static bool ContainGeometryReference(IGH_Param param)
        {
            try
            {
                // PersistentData is read through reflection so any param type can be inspected; a
                // param where this is not enumerable counts as having no reference.
                if (ReflectionHelper.GetProperty(param, "PersistentData", false) is IEnumerable data)
                {
                    foreach (var goo in data)
                    {
                        if (goo is IGH_GeometricGoo geometricGoo)
                        {
                            if (geometricGoo.IsReferencedGeometry)
                            {
                                // Every referenced item is tested against the filter until one
                                // passes.
                                if (CheckGeometryGuidFilter(geometricGoo.ReferenceID)) return true;
                            }
                        }
                    }
                }
                // No item was both referenced and accepted by the filter.
                return false;
            }
            catch (Exception)
            {
                // Any failure while reading or enumerating the data is treated as "no reference"
                // rather than propagated.
                return false;
            }
            
        }

        /// <summary>
        /// Internalize reference geometry for typical param.
        /// </summary>
        public static bool InternalizeReferencedGeometry(IGH_Param param,out int sucCnt,out int failCnt,ICollection<Guid> sucGeos=null,ICollection<Guid> failGeos = null)
        {
            try
            {
                // Counts start at zero, so a param with no matching referenced items finishes with
                // 0 and 0 and is reported as a success.
                sucCnt = failCnt = 0;
                if (!(ReflectionHelper.GetProperty(param, "PersistentData", false) is IEnumerable data))
                {
                    return false;
                }
                foreach (var goo in data)
                {
                    if (goo is IGH_GeometricGoo geometricGoo)
                    {
                        if (geometricGoo.IsReferencedGeometry)
                        {
                            var pendingGuid = geometricGoo.ReferenceID;
                            if (CheckGeometryGuidFilter(pendingGuid))
                            {
                                // The optional ID collections receive the reference ID captured
                                // before internalizing, since a successful internalize clears
                                // ReferenceID on the goo.
                                if (InternalizeGeometricGoo(geometricGoo))
                                {
                                    sucCnt++;
                                    sucGeos?.Add(pendingGuid);
                                }
                                else
                                {
                                    failCnt++;
                                    failGeos?.Add(pendingGuid);
                                }
                            }

                        }
                    }
                }
                // Sources are removed only when every filtered item was internalized; one failure
                // leaves the wiring and returns false.
                if (failCnt==0)
                {
                    param.RemoveAllSources();
                }
                return failCnt==0;
            }
            catch (Exception)
            {
                // -1 in both counts marks an exception, as distinct from an ordinary run with zero
                // counts.
                sucCnt = failCnt = -1;
                return false;
            }
        }

        /// <summary>
        /// Does this param pair is working and does not have input.
        /// </summary>
        public static bool IsIndependentParam(IGH_Param param)
        {
            // Only floating params and component inputs qualify, and only when nothing is wired
            // into them, so computed data is never internalized.
            return (param.Kind == GH_ParamKind.floating || param.Kind == GH_ParamKind.input)&&param.SourceCount==0;
        }

        /// <summary>
        /// Internalize a raw referenced GeometricGoo.
        /// </summary>
        private static bool InternalizeGeometricGoo(IGH_GeometricGoo goo)
        {
            try
            {
                // Goo that is already internal counts as success with no change.
                if (!goo.IsReferencedGeometry)
                {
                    return true;
                }
                if (!goo.IsGeometryLoaded)
                {
                    // The geometry has to be in memory before the reference is dropped; if loading
                    // fails, the goo keeps its reference and the item counts as failed.
                    if (!goo.LoadGeometry())
                    {
                        return false;
                    }
                }
                // Clearing ReferenceID to Guid.Empty drops the link to the referenced object while
                // keeping the loaded geometry.
                goo.ReferenceID = Guid.Empty;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Three-way result: null when the reflection lookup finds no handler for this param type,
        /// false when invoking it throws, true otherwise.
        /// </summary>
        private static bool? InternalizeAndRemoveSources(IGH_Param param)
        {
            var function = ReflectionHelper.GetForeignMethod(param.GetType(), "Menu_InternaliseDataClicked",false);
            if (function is null)
            {
                return null;
            }
            try
            {
                // The handler is invoked on the param instance with the two-null argument array;
                // its exceptions are swallowed and reported as false.
                function.Invoke(param, EmptyParameters);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Internalize and remove source
        /// </summary>
        private static OperationResult? InternalizeAndRemoveSources(IEnumerable<IGH_DocumentObject> objs)
        {
            // The result built here fills only the object lists; SuccessfulGeometry and
            // FailedGeometry remain null.
            var modifSuc = new List<IGH_DocumentObject>();
            var modifFailed = new List<IGH_DocumentObject>();
            foreach (var obj in objs)
            {
                if (obj is IGH_Param param)
                {
                    var result = InternalizeAndRemoveSources(param);
                    if (!result.HasValue)
                    {
                        // Params without the handler are neither successes nor failures.
                        continue;
                    }
                    if (result.Value)
                    {
                        modifSuc.Add(obj);
                    }
                    else
                    {
                        modifFailed.Add(obj);
                    }
                }
                else if (obj is IGH_Component component)
                {
                    // A component counts as a success only if at least one input internalized and
                    // none failed. The first failing input marks the whole component failed and
                    // stops the loop, so later inputs are not attempted.
                    var flag = false;
                    foreach (var inputParam in component.Params.Input)
                    {
                        var result = InternalizeAndRemoveSources(inputParam);
                        if (!result.HasValue)
                        {
                            continue;
                        }
                        if (result.Value)
                        {
                            flag = true;
                        }
                        else
                        {
                            modifFailed.Add(obj);
                            flag = false;
                            break;
                        }
                    }
                    if (flag)
                    {
                        modifSuc.Add(obj);
                    }
                }
            }
            return new OperationResult()
            {
                SuccessfulDocumentObjects = modifSuc,
                FailedDocumentObjects = modifFailed
            };
        }

        /// <summary>
        /// keepCache is passed through to Internalize, where it suppresses change events, expiry
        /// and re-solving.
        /// </summary>
        public static void InternalizeInteractive(bool keepCache = false)
        {
            var tryAgain = false;
            var canvas = Instances.ActiveCanvas;
            var selection = canvas.Document?.SelectedObjects();
            // With no selection the whole document is processed and the fallback prompt is never
            // offered; a non-empty selection enables it.
            if (selection is null || selection.Count==0)
            {
                selection = canvas.Document?.Objects.ToList();
                if (selection is null || selection.Count == 0)
                {
                    return;
                }
            }
            else
            {
                tryAgain = true;
            }
            var result = Internalize(keepCache,selection);
            if (!result.HasValue)
            {
                return;
            }
            var sucDocList = result.Value.SuccessfulDocumentObjects;
            var faiDocList = result.Value.FailedDocumentObjects;
            var sucCnt = sucDocList.Count;
            var failCnt = faiDocList.Count;
            // The fallback is offered only when the selection produced neither a success nor a
            // failure, meaning no selected object had an independent param holding a filtered
            // reference.
            if (sucCnt==0&&failCnt==0&& tryAgain)
            {
                if (UiHelper.AskYesNo("Do you want to remove sources of the selected parameters and internalize them?"))
                {
                    result = InternalizeAndRemoveSources(selection);
                    if (!result.HasValue)
                    {
                        return;
                    }

                    sucDocList = result.Value.SuccessfulDocumentObjects;
                    faiDocList = result.Value.FailedDocumentObjects;
                    sucCnt = sucDocList.Count;
                    failCnt = faiDocList.Count;
                }
            }
            // Successful objects are highlighted under the "Internalize" tag; failed ones are
            // selected and brought into view so the user can inspect them.
            HighlightManager.AddHighlight(sucDocList, "Internalize");
            if (faiDocList.Count>0)
            {
                GhGui.SelectObjects(faiDocList);
                GhGui.ZoomToObjects(faiDocList);
            }
            UiHelper.Information(string.Format(Strings.Downgrade_DowngradeComponents__0__successful___1__failed_, sucCnt, failCnt));
        }
        /// <summary>
        /// Internalize geometry from param has attached geometric data.
        /// </summary>
        public static OperationResult? Internalize(bool keepCache,IEnumerable<IGH_DocumentObject> objs,bool alsoDestroyInbound=false)
        {
            #region Commit fields
            // Undo actions are gathered for every object about to be changed and recorded together
            // as one undo event after the loop.
            var undoActions = new List<IGH_UndoAction>();
            var failedDocumentObjects = new List<IGH_DocumentObject>();
            var succDocumentObjects = new List<IGH_DocumentObject>();
            #endregion
            // Without an active canvas there is no document to work on, so no result is returned.
            var canvas = Instances.ActiveCanvas;
            if(canvas is null)
            {
                return null;
            }
            var document = canvas.Document;
            var succCounter = 0;
            var failureCounter = 0;
            var succGeo = new List<Guid>();
            var failGeo = new List<Guid>();
            List<IGH_DocumentObject> docList;
            // A null collection means the whole document; an empty one returns null and makes no
            // changes.
            if (objs is null)
            {
                docList = canvas.Document?.Objects.ToList();
                if (docList is null|| docList.Count==0)
                {
                    return null;
                }
            }
            else
            {
                docList = objs.ToList();
                if (docList.Count==0)
                {
                    return null;
                }
            }
            // The document stays locked for the whole pass and is unlocked only after the undo
            // event is recorded.
            GhAction.LockDocument(document, true);

            //Begin internalization.
            foreach (var obj in docList)
            {
                if (obj is IGH_Param param)
                {

                    if (IsIndependentParam(param))
                    {
                        if (ContainGeometryReference(param))
                        {
                            // The undo action is captured before the param changes, so undo
                            // restores its referenced state.
                            undoActions.Add(new GH_GenericObjectAction(param));
                            if (InternalizeReferencedGeometry(param,out _,out _,succGeo,failGeo))
                            {
                                succCounter++;
                                succDocumentObjects.Add(param);
                                // With keepCache the param is counted but gets no change event or
                                // expiry, and no new solution is started for it.
                                if (keepCache)
                                {
                                    continue;
                                }
                                param.OnObjectChanged(GH_ObjectEventType.PersistentData);
                                param.ExpireSolution(false);
                            }
                            else
                            {
                                failedDocumentObjects.Add(param);
                                failureCounter++;
                            }
                        }
                    }
                }
                else if (obj is IGH_Component component)
                {
                    // Only unwired inputs that hold a filtered reference are considered; a
                    // component without any is skipped and not counted.
                    var filter = component.Params.Input
                        .Where(p => IsIndependentParam(p) && ContainGeometryReference(p)).ToList();
                    if (filter.Count != 0)
                    {
                        var subFail = false;
                        undoActions.Add(new GH_GenericObjectAction(component));
                        foreach (var paramX in filter)
                        {
                            // Geometry IDs from every input, and from every object in the pass,
                            // build up in the shared succGeo and failGeo lists.
                            if (InternalizeReferencedGeometry(paramX,out _,out _,succGeo,failGeo))
                            {
                                if (!keepCache)
                                {
                                    paramX.OnObjectChanged(GH_ObjectEventType.PersistentData);
                                }
                            }
                            else
                            {
                                subFail = true;
                            }
                        }
                        // The component is expired even when some of its inputs failed, since the
                        // others may already have been changed.
                        if (!keepCache)
                        {
                            component.ExpireSolution(false);
                        }
                        // Each component counts once: any failing input makes the whole component
                        // a failure, even if other inputs were internalized.
                        if (subFail)
                        {
                            failureCounter++;
                            failedDocumentObjects.Add(component);
                        }
                        else
                        {
                            succCounter++;
                            succDocumentObjects.Add(component);
                        }
                    }
                }
            }
            // No undo event is recorded when nothing was touched.
            if (undoActions.Count != 0)
            {
                document.UndoUtil.RecordEvent("Pancake.Core.InternalizeGeo", undoActions);
            }
            GhAction.UnlockDocument(document);
            // A new solution runs only if something succeeded and caching was not requested, so
            // those expired objects recompute.
            if (!keepCache)
            {
                if (succCounter > 0)
                {
                    document.NewSolution(false);
                }
            }
            return new OperationResult()
            {
                SuccessfulDocumentObjects=succDocumentObjects,
                FailedDocumentObjects=failedDocumentObjects,
                SuccessfulGeometry=succGeo,
                FailedGeometry=failGeo
            };
        }

        /// <summary>
        /// Result of an internalize pass. Objects and geometry IDs are listed separately, so one
        /// component can count as failed while some of its geometry IDs appear in
        /// SuccessfulGeometry.
        /// </summary>
        public struct OperationResult
        {
            public List<IGH_DocumentObject> SuccessfulDocumentObjects;
            public List<IGH_DocumentObject> FailedDocumentObjects;
            public List<Guid> SuccessfulGeometry;
            public List<Guid> FailedGeometry;
        }
    }
}
