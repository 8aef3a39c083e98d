using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;

namespace Pancake.Utility
{
    /// <summary>
    /// Counts how often the state that cached values depend on moved on: every Grasshopper
    /// solution start and every Rhino document opened or created starts a new state.
    /// </summary>
    internal static class VolatileState
    {
        private static long _generation;

        /// <summary>
        /// True once the events are registered; before that no state change can be seen.
        /// </summary>
        public static bool Enabled { get; private set; }

        public static long Generation => Interlocked.Read(ref _generation);

        public static void RegisterEvents()
        {
            if (Enabled) return;

            RhinoDoc.NewDocument += (sender, e) => MoveForward();
            RhinoDoc.EndOpenDocument += (sender, e) => MoveForward();
            Instances.DocumentServer.DocumentAdded += DocumentAdded;
            Instances.DocumentServer.DocumentRemoved += DocumentRemoved;
            Enabled = true;
        }

        private static void DocumentAdded(GH_DocumentServer sender, GH_Document doc)
        {
            doc.SolutionStart -= SolutionStart;
            doc.SolutionStart += SolutionStart;
        }

        private static void DocumentRemoved(GH_DocumentServer sender, GH_Document doc)
        {
            doc.SolutionStart -= SolutionStart;
        }

        private static void SolutionStart(object sender, GH_SolutionEventArgs e) => MoveForward();

        private static void MoveForward() => Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// A value that is dropped once the volatile state moves on.
    /// </summary>
    internal struct VolatileCache<T> where T : struct
    {
        private T? _value;
        private long _generation;

        public T? Value
        {
            get => _generation == VolatileState.Generation ? _value : null;
            set
            {
                _value = value;
                _generation = VolatileState.Generation;
            }
        }
    }

    /// <summary>
    /// Tells whether the volatile state moved on since the last mark. Without the state events every
    /// check counts as moved on.
    /// </summary>
    internal struct VolatileStateHelper
    {
        private bool _marked;
        private long _generation;

        public bool IsForwarded => !_marked || !VolatileState.Enabled || _generation != VolatileState.Generation;

        public void MarkAsCurrent()
        {
            _marked = true;
            _generation = VolatileState.Generation;
        }
    }
}
