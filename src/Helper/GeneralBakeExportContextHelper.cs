/*
 * A single shared export context that reports the active Rhino document. Its target document, 3dm
 * file and error host are all null, and its conflict strategy is the default one from
 * ExportContextUtility. InstanceOfDocument rebinds the shared instance to the given document
 * through CheckAndSet before returning it, so every caller gets the same object. The document is
 * held only weakly.
 */
using System;
using Eto.Forms;
using Rhino;

namespace Pancake.Helper
{
    internal sealed class GeneralBakeExportContextHelper : Pancake.Interfaces.IExportContext
    {
        private Utility.VolatileStateHelper _volatileState;
        /// <summary>
        /// The private constructor makes this the only instance, and InstanceOfDocument always
        /// returns it.
        /// </summary>
        public static readonly GeneralBakeExportContextHelper Instance = new GeneralBakeExportContextHelper();
        private readonly System.WeakReference<Rhino.RhinoDoc> _internalDoc = new System.WeakReference<RhinoDoc>(null);
        private GeneralBakeExportContextHelper() { }
        public static GeneralBakeExportContextHelper InstanceOfDocument(Rhino.RhinoDoc doc)
        {
            Instance.CheckAndSet(doc);
            return Instance;
        }
        public ExportContextType Type => ExportContextType.ActiveRhinoDoc;
        public Rhino.RhinoDoc ActiveRhinoDoc
        {
            // Returns null if no document was set or the document has since been collected.
            get => _internalDoc.TryGetTarget(out var result) ? result : null;
            set => _internalDoc.SetTarget(value);
        }

        /// <summary>
        /// A new UniqueRuntimeId is generated only when _volatileState reports IsForwarded. MarkAsCurrent
        /// runs afterwards in every case.
        /// </summary>
        public void CheckAndSet(Rhino.RhinoDoc newDoc)
        {
            // The document is stored before the id check, so it is updated even when no new id is
            // generated.
            ActiveRhinoDoc = newDoc;
            if (_volatileState.IsForwarded)
            {
                UniqueRuntimeId = Utility.RandomNameGenerator.GenerateUniqueRuntimeId();
            }
            _volatileState.MarkAsCurrent();
        }
        public Rhino.RhinoDoc TargetRhinoDoc => null;
        public Rhino.FileIO.File3dm ActiveFile3dm => null;
        public ConflictResolvingStrategy ConflictStrategy => ExportContextUtility.DefaultConflictStrategy;
        /// <summary>
        /// UniqueRuntimeId stays 0 until CheckAndSet first sees IsForwarded.
        /// </summary>
        public ulong UniqueRuntimeId { get; private set; }
        public Pancake.Interfaces.IExportErrorHost ErrorHost => null;
    }
}
