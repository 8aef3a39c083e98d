/*
 * Tracks whether a Grasshopper solution is running and when the last one started, as whole seconds
 * since this class was initialized. RegisterIdlingEvent hooks document add and remove on the
 * document server; each added document then gets SolutionStart and SolutionEnd handlers that set
 * and clear the flag. A mouse move on the canvas also clears the flag unless the active document
 * is processing. Every subscription removes the handler before adding it, so repeated calls leave
 * a single subscription.
 */
using System;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Pancake.Helper
{
    internal static class GhIdlingMonitor
    {
        /// <summary>
        /// Captured once when the class initializes and used as the zero point for every stored
        /// time.
        /// </summary>
        private static readonly DateTime InternalEpochTime = DateTime.UtcNow;
        private static readonly Pancake.Utility.AtomicLong LastSolutionStart = new Pancake.Utility.AtomicLong(0);
        private static readonly Pancake.Utility.AtomicBool InSolution = new Pancake.Utility.AtomicBool(false);

        public static void RegisterIdlingEvent()
        {
            Instances.DocumentServer.DocumentAdded -= EventDocAdded;
            Instances.DocumentServer.DocumentRemoved -= EventDocRemoved;
            Instances.DocumentServer.DocumentAdded += EventDocAdded;
            Instances.DocumentServer.DocumentRemoved += EventDocRemoved;
            // With no active canvas, the mouse hook is skipped but the document events stay
            // registered.
            if (Instances.ActiveCanvas == null) return;
            Instances.ActiveCanvas.MouseMove -= ClearState;
            Instances.ActiveCanvas.MouseMove += ClearState;
        }

        private static void ClearState(object sender, MouseEventArgs e)
        {
            var solutionState = Instances.ActiveCanvas?.Document?.SolutionState;
            // A mouse move keeps the flag only while the active document is in the Process step.
            // Otherwise it resets the flag, so a SolutionEnd that never arrived is cleared by the
            // next mouse move.
            if (solutionState == GH_ProcessStep.Process && InSolution.Value)
                return;
            InSolution.Value = false;
        }

        private static void EventDocAdded(GH_DocumentServer sender, GH_Document doc)
        {
            // Removing the handlers first keeps a document that is added twice from getting
            // duplicate handlers.
            UnregisterEventOnDocument(doc);
            RegisterEventOnDocument(doc);
        }

        private static void EventDocRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            UnregisterEventOnDocument(doc);
        }

        private static void UnregisterEventOnDocument(GH_Document doc)
        {
            doc.SolutionStart -= EventSolutionStarted;
            doc.SolutionEnd -= EventSolutionEnded;
        }

        private static void RegisterEventOnDocument(GH_Document doc)
        {
            doc.SolutionStart += EventSolutionStarted;
            doc.SolutionEnd += EventSolutionEnded;
        }

        private static void EventSolutionStarted(object sender, GH_SolutionEventArgs e)
        {
            InSolution.Value = true;
            LastSolutionStart.Value = GetUtcNowTimeOffset();
        }

        /// <summary>
        /// Resets the start time without touching InSolution.
        /// </summary>
        public static void RefreshTimer()
        {
            LastSolutionStart.Value = GetUtcNowTimeOffset();
        }

        private static void EventSolutionEnded(object sender, GH_SolutionEventArgs e)
        {
            InSolution.Value = false;
        }

        private static long GetUtcNowTimeOffset()
        {
            try
            {
                var span = DateTime.UtcNow - InternalEpochTime;
                // Convert.ToInt64 rounds the seconds to the nearest whole number; for example, 2.6
                // s becomes 3. A failed conversion returns 0.
                return Convert.ToInt64(span.TotalSeconds);
            }
            catch
            {
                return 0;
            }
        }

        public static bool IsInSolution => InSolution.Value;
        /// <summary>
        /// A start at 100 with now at 130 gives 30. Before any solution starts or a refresh
        /// happens, LastSolutionStart is 0, so this equals the seconds since the epoch.
        /// </summary>
        public static long SecondsToLastSolutionStart => GetUtcNowTimeOffset() - LastSolutionStart.Value;
    }
}
