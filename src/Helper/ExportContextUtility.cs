/*
 * Holds a process-wide current export context through a weak reference, so holding it does not
 * keep the context alive. TrySet always replaces the current context and reports whether a
 * different live context was displaced. ClearIfEqualTo clears only when the given instance is
 * still current, so one scope cannot clear another's context. GeneralBakeTemporaryContext pairs
 * these two calls around a using-style lifetime.
 */
using System;
using Grasshopper.Kernel;
using Pancake.Interfaces;
using Rhino;
using Rhino.FileIO;

namespace Pancake.Helper
{
    public class ExportContextUtility
    {
        public static ConflictResolvingStrategy DefaultConflictStrategy { get; set; } = ConflictResolvingStrategy.UseExisting;
        private static System.WeakReference<IExportContext> _wkref = new System.WeakReference<IExportContext>(null);

        public static IExportContext CurrentContext
        {
            get
            {
                // The target may already have been collected, in which case the getter returns
                // null, just as when nothing was set.
                if (_wkref.TryGetTarget(out var c) && c != null)
                {
                    return c;
                }
                return null;
            }
            set => _wkref.SetTarget(value);
        }

        public static bool TrySet(IExportContext context)
        {
            var previousContext = CurrentContext;
            CurrentContext = context;
            // For example, if A is current and B is set, B replaces A and the result is false.
            // Setting A again over A returns true.
            return previousContext == null || ReferenceEquals(previousContext, context);
        }

        public static void ClearIfEqualTo(IExportContext context)
        {
            var current = CurrentContext;
            if (current == null)
            {
                return;
            }
            if (ReferenceEquals(current, context))
                CurrentContext = null;
        }

        /// <summary>
        /// This is true whenever no context is set or the context has been collected.
        /// </summary>
        public static bool IsInitiatedByNonPancake => CurrentContext == null;
    }


    /// <summary>
    /// The constructor ignores TrySet's result, so it overwrites any existing context. Dispose
    /// clears the context only if this scope's helper is still the current one.
    /// </summary>
    internal sealed class GeneralBakeTemporaryContext : IDisposable
    {
        public GeneralBakeTemporaryContext(RhinoDoc doc)
        {
            _helper = GeneralBakeExportContextHelper.InstanceOfDocument(doc);
            ExportContextUtility.TrySet(_helper);
        }

        private GeneralBakeExportContextHelper _helper;

        public void Dispose()
        {
            ExportContextUtility.ClearIfEqualTo(_helper);
            _helper = null;
        }
    }
}
